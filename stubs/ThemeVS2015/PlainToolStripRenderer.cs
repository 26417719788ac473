// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: draws the menus a theme is
// applied to in the theme's colours.
using System.Drawing;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	/// <summary>
	/// Draws menus in a palette's colours: the colour table sets the strip, drop-down, border and
	/// separator colours, and the overrides colour the text, arrows, image margin and selected or
	/// pressed items.
	/// </summary>
	internal class PlainToolStripRenderer : ToolStripProfessionalRenderer
	{
		private readonly PlainPalette palette;

		public PlainToolStripRenderer(PlainPalette palette) : base(new PlainColorTable(palette))
		{
			this.palette = palette;
		}

		protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
		{
			e.TextColor = e.Item.Enabled ? palette.Text : SystemColors.GrayText;
			base.OnRenderItemText(e);
		}

		protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
		{
			if (e.Item.Selected || e.Item.Pressed)
			{
				using (var brush = new SolidBrush(palette.Selected))
				{
					e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
				}
			}
			else
			{
				base.OnRenderMenuItemBackground(e);
			}
		}

		protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
		{
			using (var brush = new SolidBrush(palette.Background))
			{
				e.Graphics.FillRectangle(brush, e.AffectedBounds);
			}
		}

		protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
		{
			e.ArrowColor = palette.Text;
			base.OnRenderArrow(e);
		}

		private class PlainColorTable(PlainPalette palette) : ProfessionalColorTable
		{
			public override Color MenuStripGradientBegin => palette.Background;
			public override Color MenuStripGradientEnd => palette.Background;
			public override Color ToolStripDropDownBackground => palette.Background;
			public override Color MenuBorder => palette.Border;
			public override Color SeparatorDark => palette.Border;
			public override Color SeparatorLight => palette.Border;
		}
	}
}
