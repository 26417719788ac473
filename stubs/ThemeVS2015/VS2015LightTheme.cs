// Stands in for WeifenLuo.WinFormsUI.Docking.VS2015LightTheme of the DockPanelSuite.ThemeVS2015
// package: the plain theme of this assembly with light colours.
using System.Drawing;

namespace WeifenLuo.WinFormsUI.Docking
{
	public class VS2015LightTheme : PlainTheme
	{
		public VS2015LightTheme()
			: base(new PlainPalette(
				background: Color.FromArgb(0xEE, 0xEE, 0xF2),
				text: Color.FromArgb(0x1E, 0x1E, 0x1E),
				accent: Color.FromArgb(0x00, 0x7A, 0xCC),
				selected: Color.FromArgb(0xCC, 0xCE, 0xDB),
				border: Color.FromArgb(0xCC, 0xCE, 0xDB)))
		{
		}
	}
}
