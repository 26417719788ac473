// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the splitter of a dock window or
// of the auto-hide window. SplitterBase alone has no size and starts no drag.
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainSplitter : SplitterBase
	{
		private readonly ISplitterHost host;

		public PlainSplitter(ISplitterHost host)
		{
			this.host = host;
			BackColor = host.DockPanel.Theme.ColorPalette.MainWindowActive.Background;
		}

		protected override int SplitterSize =>
			host.IsDockWindow ? host.DockPanel.Theme.Measures.SplitterSize : host.DockPanel.Theme.Measures.AutoHideSplitterSize;

		protected override void StartDrag()
		{
			host.DockPanel.BeginDrag(host, ((Control)host).RectangleToScreen(Bounds));
		}
	}
}
