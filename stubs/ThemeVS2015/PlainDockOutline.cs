// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the outline shown while a pane
// is dragged to a new place. DockPanelSuite turns drag docking off under Mono, so nothing is drawn.
namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainDockOutline : DockOutlineBase
	{
		protected override void OnShow()
		{
		}

		protected override void OnClose()
		{
		}
	}
}
