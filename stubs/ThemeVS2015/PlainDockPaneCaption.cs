// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the caption of a tool window
// pane, a plain bar with the active content's title.
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainDockPaneCaption : DockPaneCaptionBase
	{
		private const int TextPadding = 6;

		public PlainDockPaneCaption(DockPane pane) : base(pane)
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		protected override int MeasureHeight()
		{
			return DockPane.DockPanel.Theme.Skin.DockPaneStripSkin.TextFont.Height + TextPadding;
		}

		protected override void OnRefreshChanges()
		{
			Invalidate();
		}

		/// <summary>
		/// Only the title is drawn here. The ThemeVS2015 caption also draws its close, auto-hide
		/// and options buttons, which this stub lacks.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e)
		{
			ToolWindowCaptionPalette palette = DockPane.IsActivated
				? DockPane.DockPanel.Theme.ColorPalette.ToolWindowCaptionActive
				: DockPane.DockPanel.Theme.ColorPalette.ToolWindowCaptionInactive;
			e.Graphics.Clear(palette.Background);
			var bounds = ClientRectangle;
			bounds.Inflate(-TextPadding, 0);
			TextRenderer.DrawText(e.Graphics, DockPane.CaptionText, DockPane.DockPanel.Theme.Skin.DockPaneStripSkin.TextFont, bounds, palette.Text,
				TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
		}
	}
}
