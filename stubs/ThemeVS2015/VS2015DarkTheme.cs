// Stands in for WeifenLuo.WinFormsUI.Docking.VS2015DarkTheme of the DockPanelSuite.ThemeVS2015
// package: the plain theme of this assembly with dark colours.
using System.Drawing;

namespace WeifenLuo.WinFormsUI.Docking
{
	public class VS2015DarkTheme : PlainTheme
	{
		public VS2015DarkTheme()
			: base(new PlainPalette(
				background: Color.FromArgb(0x2D, 0x2D, 0x30),
				text: Color.FromArgb(0xF1, 0xF1, 0xF1),
				accent: Color.FromArgb(0x00, 0x7A, 0xCC),
				selected: Color.FromArgb(0x3F, 0x3F, 0x46),
				border: Color.FromArgb(0x3F, 0x3F, 0x46)))
		{
		}
	}
}
