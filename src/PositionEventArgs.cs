/*
 * Passes a single double position value to event handlers.
 */
using System;

namespace Alledor
{
	#region Аргументы событий
	internal class PositionEventArgs : EventArgs
	{
		private readonly double position;

		public double Position
		{
			get { return position; }
		}

		public PositionEventArgs(double position)
		{
			this.position = position;
		}
	}
	#endregion
}
