/*
 * A tool strip combo box that stretches across the free width of a horizontal tool strip and moves
 * focus out of the strip on Ctrl+Tab.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alledor
{
	#region Элементы панели инструментов
	internal class StretchComboBox : ToolStripComboBox
	{
		private const int MIN_WIDTH = 30;

		public override Size GetPreferredSize(Size constrainingSize)
		{
			// On the overflow menu or in a vertical strip, the box keeps its default size.
			if (IsOnOverflow || Owner.Orientation == Orientation.Vertical)
				return DefaultSize;

			int width = Owner.DisplayRectangle.Width;
			if (Owner.OverflowButton.Visible)
				width = width - Owner.OverflowButton.Width - Owner.OverflowButton.Margin.Horizontal;

			// Hidden items take no space.
			foreach (ToolStripItem item in Owner.Items)
				if (item.Available && !item.IsOnOverflow)
				{
					// Every shown item's margins, this box's included, come off the width, but of
					// the item widths only the other items' widths are taken.
					width -= item.Margin.Horizontal;
					if (item != this)
						width -= item.Width;
				}

			Size size = base.GetPreferredSize(constrainingSize);
			// For example, a 400 pixel strip with one other item 80 wide and all margins 2 leaves
			// 400 - 4 - 80 = 316, and anything below 30 becomes 30.
			size.Width = width < MIN_WIDTH ? MIN_WIDTH : width;
			return size;
		}

		protected override void OnBoundsChanged()
		{
			// Mono does not resize the hosted combo box with the item, which leaves its text area a
			// few pixels wide.
			Control.Width = Width;
			base.OnBoundsChanged();
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			// Ctrl+Tab moves forward and Ctrl+Shift+Tab moves backward, starting from the tool
			// strip within its parent window.
			if (keyData.HasFlag(Keys.Control) && (keyData & Keys.KeyCode) == Keys.Tab)
			{
				ToolStrip toolStrip = Parent;
				Control mainWindow = toolStrip.Parent;

				bool forward = !keyData.HasFlag(Keys.Shift);
				// из неопределённого выбирает первый(!) элемент в выбранном порядке
				bool success = mainWindow.SelectNextControl(toolStrip, forward, true, true, true);

				// If focus stayed here, the neighbour in the chosen direction is selected, or
				// failing that, the one in the other direction.
				if (Focused)
				{
					Control next = mainWindow.GetNextControl(toolStrip, forward);
					if (next == null)
						next = mainWindow.GetNextControl(toolStrip, !forward);
					if (next != null)
					{
						next.Select();
						return true;
					}
				}

				return success;
			}
			return base.ProcessDialogKey(keyData);
		}
	}
	#endregion
}
