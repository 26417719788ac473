// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the window an auto-hide pane
// slides out in. DockPanelSuite's own control never lays out its splitter and pane, so it would
// open empty; here the splitter lies on the edge toward the document and the pane fills the rest.
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainAutoHideWindow : DockPanel.AutoHideWindowControl
	{
		public PlainAutoHideWindow(DockPanel dockPanel) : base(dockPanel)
		{
			BackColor = dockPanel.Theme.ColorPalette.MainWindowActive.Background;
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			DockStyle dock = DockState switch
			{
				DockState.DockLeftAutoHide => DockStyle.Right,
				DockState.DockRightAutoHide => DockStyle.Left,
				DockState.DockTopAutoHide => DockStyle.Bottom,
				DockState.DockBottomAutoHide => DockStyle.Top,
				_ => DockStyle.None,
			};
			if (m_splitter.Dock != dock)
			{
				m_splitter.Dock = dock;
			}
			base.OnLayout(levent);
			if (ActivePane != null)
			{
				ActivePane.Bounds = DisplayingRectangle;
			}
		}
	}
}
