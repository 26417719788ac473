// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: DockWindow's constructor is
// protected internal, so a theme's factory makes this subclass.
namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainDockWindow(DockPanel dockPanel, DockState dockState) : DockWindow(dockPanel, dockState)
	{
	}
}
