/*
 * Status strip that handles Shift+Tab itself, moving focus backward within the strip first and
 * then to the preceding control in its parent.
 */
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>The status strip that can't be focused.</summary>
	class UnfocusedStatusStrip : StatusStrip
	{
		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData == (Keys.Shift | Keys.Tab))
			{
				var containerControl = GetContainerControl();
				var activeControl = containerControl.ActiveControl;
				// If no earlier control inside the strip accepts focus, the parent moves focus
				// backward from the strip, wrapping around if needed.
				return SelectNextControl(activeControl, false, true, true, false)
					|| Parent.SelectNextControl(this, false, true, true, true);
			}

			return base.ProcessDialogKey(keyData);
		}
	}
}
