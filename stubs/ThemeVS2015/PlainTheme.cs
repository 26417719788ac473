// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: what the light and the dark theme
// share, a plain theme drawn in the colours of its palette.
namespace WeifenLuo.WinFormsUI.Docking
{
	public abstract class PlainTheme : ThemeBase
	{
		internal PlainTheme(PlainPalette palette)
		{
			Skin = new DockPanelSkin();
			ColorPalette = new DockPanelColorPalette(palette);
			ToolStripRenderer = new PlainToolStripRenderer(palette);
			PlainFactory.SetTo(Extender);
		}
	}
}
