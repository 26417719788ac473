/*
 * Sizes a toolstrip text box to fill the width left by its owner's other non-overflowed items, at
 * least 30 pixels, and lets Ctrl+Tab leave the toolstrip.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alledor
{
	class StretchTextBox : ToolStripTextBox
	{
		// Constants

		const int MIN_WIDTH = 30;


		// Methods

		public override Size GetPreferredSize(Size constrainingSize)
		{
			// On the overflow menu or a vertical strip there is no row width to fill.
			if (IsOnOverflow || Owner.Orientation == Orientation.Vertical)
			{
				return DefaultSize;
			}

			int remainingWidth = Owner.DisplayRectangle.Width;

			var overflowButton = Owner.OverflowButton;
			if (overflowButton.Visible)
			{
				remainingWidth -= (overflowButton.Width + overflowButton.Margin.Horizontal);
			}

			foreach (ToolStripItem item in Owner.Items)
			{
				if (!item.IsOnOverflow)
				{
					// Only this box's own width is left out; e.g. 400 wide, two other 100-wide
					// items, all margins 6: 400-212-6=182.
					remainingWidth -= item.Margin.Horizontal;
					if (item != this)
					{
						remainingWidth -= item.Width;
					}
				}
			}

			var size = base.GetPreferredSize(constrainingSize);
			size.Width = remainingWidth < MIN_WIDTH ? MIN_WIDTH : remainingWidth;

			return size;
		}

		protected override void OnBoundsChanged()
		{
			// Mono does not resize the hosted text box with the item.
			Control.Width = Width;
			base.OnBoundsChanged();
		}

		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData.HasFlag(Keys.Control) && (keyData & Keys.KeyCode) == Keys.Tab)
			{
				var parent = Parent; // ToolStrip
				var owner = parent.Parent;

				bool forward = !keyData.HasFlag(Keys.Shift);

				bool selected = owner.SelectNextControl(parent, forward, true, true, true);

				// If focus is still here, the control after the toolstrip, else the one before it,
				// is selected directly.
				if (Focused)
				{
					var control = owner.GetNextControl(parent, forward);
					if (control == null) control = owner.GetNextControl(parent, !forward);
					if (control != null)
					{
						control.Select();
						return true;
					}
				}

				return selected;
			}

			return base.ProcessDialogKey(keyData);
		}
	}
}
