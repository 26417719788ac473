/*
 * Carries a list of path strings as event data, built from a single path or an existing list, and
 * exposes them by enumeration, index and count.
 */
using System;
using System.Collections.Generic;

namespace Alledor
{
	internal class PathsEventArgs : EventArgs
	{
		#region Fields

		readonly IReadOnlyList<string> paths;

		#endregion


		#region Properties

		public IEnumerable<string> Paths => paths;
		public string this[int index] => paths[index];
		public int Count => paths.Count;

		#endregion


		#region Constructors

		public PathsEventArgs(string path) : this(new[] { path })
		{
		}

		public PathsEventArgs(IReadOnlyList<string> paths)
		{
			// Keeps the caller's list reference rather than a copy.
			this.paths = paths;
		}

		#endregion
	}
}
