/*
 * Carries one read-only Point, set in the constructor, for placing the column header menu.
 */
using System;
using System.Drawing;

namespace Alledor
{
	/// <summary>
	/// 列ヘッダーのメニューを出す位置をスクリーン座標で伝えます。
	/// </summary>
	internal class HeaderContextMenuStripNeededEventArgs : EventArgs
	{
		public Point Location { get; }

		public HeaderContextMenuStripNeededEventArgs(Point location)
		{
			Location = location;
		}
	}
}
