// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the colour set of a plain theme,
// filled into DockPanelSuite's colour palette, which the painting classes of this assembly read.
using System.Drawing;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainPalette : IPaletteFactory
	{
		public readonly Color Background;
		public readonly Color Text;
		public readonly Color Accent;
		public readonly Color Selected;
		public readonly Color Border;

		public PlainPalette(Color background, Color text, Color accent, Color selected, Color border)
		{
			Background = background;
			Text = text;
			Accent = accent;
			Selected = selected;
			Border = border;
		}

		/// <summary>
		/// Only these palette entries are set, and every other entry keeps its default. The
		/// ThemeVS2015 palette factory fills every entry from its theme file.
		/// </summary>
		public void Initialize(DockPanelColorPalette palette)
		{
			palette.MainWindowActive.Background = Background;
			palette.TabSelectedActive.Background = Accent;
			palette.TabSelectedActive.Text = Color.White;
			palette.TabSelectedInactive.Background = Selected;
			palette.TabSelectedInactive.Text = Text;
			palette.TabUnselected.Background = Background;
			palette.TabUnselected.Text = Text;
			palette.ToolWindowCaptionActive.Background = Accent;
			palette.ToolWindowCaptionActive.Text = Color.White;
			palette.ToolWindowCaptionInactive.Background = Selected;
			palette.ToolWindowCaptionInactive.Text = Text;
			palette.ToolWindowTabSelectedInactive.Background = Selected;
			palette.ToolWindowTabSelectedInactive.Text = Text;
			palette.ToolWindowTabUnselected.Background = Background;
			palette.ToolWindowTabUnselected.Text = Text;
			palette.AutoHideStripDefault.Background = Background;
			palette.AutoHideStripDefault.Border = Border;
			palette.AutoHideStripDefault.Text = Text;
			palette.AutoHideStripHovered.Background = Accent;
			palette.AutoHideStripHovered.Text = Color.White;
		}
	}
}
