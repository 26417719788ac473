/*
 * Creates DockPanelSuite float windows that have a normal resizable border instead of the
 * tool-window frame. Each CreateFloatWindow overload, with or without starting bounds, builds the
 * nested StandardFloatWindow. Its constructors let the base window set itself up first and then
 * replace the border style.
 */
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace Alledor
{
	/// <summary>
	/// ツールウィンドウ枠ではなく、通常のサイズ変更可能な枠を持つフロートウィンドウを作成します。
	/// </summary>
	internal class StandardFloatWindowFactory : DockPanelExtender.IFloatWindowFactory
	{
		public FloatWindow CreateFloatWindow(DockPanel dockPanel, DockPane pane)
		{
			return new StandardFloatWindow(dockPanel, pane);
		}

		public FloatWindow CreateFloatWindow(DockPanel dockPanel, DockPane pane, Rectangle bounds)
		{
			return new StandardFloatWindow(dockPanel, pane, bounds);
		}

		// FloatWindow's constructors are protected internal, so the factory needs a subclass.
		private class StandardFloatWindow : FloatWindow
		{
			public StandardFloatWindow(DockPanel dockPanel, DockPane pane) : base(dockPanel, pane)
			{
				FormBorderStyle = FormBorderStyle.Sizable;
			}

			public StandardFloatWindow(DockPanel dockPanel, DockPane pane, Rectangle bounds) : base(dockPanel, pane, bounds)
			{
				FormBorderStyle = FormBorderStyle.Sizable;
			}
		}
	}
}
