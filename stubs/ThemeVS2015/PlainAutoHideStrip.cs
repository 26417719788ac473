// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the strips along the panel's
// edges that hold the tabs of auto-hide panes, drawn as plain boxes, with the text turned on the
// left and right edges. DockPanelSuite sizes this control to the whole panel and shows only the
// strips through a Region; under Mono the Region does not clip it, so it is kept at the back,
// behind the dock windows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainAutoHideStrip : AutoHideStripBase
	{
		private const int TextPadding = 8;
		private const int PaneGap = 8;

		private static readonly DockState[] States =
			{ DockState.DockTopAutoHide, DockState.DockBottomAutoHide, DockState.DockLeftAutoHide, DockState.DockRightAutoHide };

		private readonly Dictionary<IDockContent, Rectangle> tabBounds = new Dictionary<IDockContent, Rectangle>();

		public PlainAutoHideStrip(DockPanel panel) : base(panel)
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
		}

		private Font TextFont => DockPanel.Theme.Skin.AutoHideStripSkin.TextFont;

		protected override int MeasureHeight()
		{
			return TextFont.Height + TextPadding;
		}

		protected override void OnRefreshChanges()
		{
			SendToBack();
			LayoutTabs();
			Invalidate();
		}

		protected override IDockContent HitTest(Point point)
		{
			foreach (var pair in tabBounds)
			{
				if (pair.Value.Contains(point))
				{
					return pair.Key;
				}
			}
			return null;
		}

		protected override Rectangle GetTabBounds(Tab tab)
		{
			return tabBounds.TryGetValue(tab.Content, out var bounds) ? bounds : Rectangle.Empty;
		}

		// The tabs of each edge follow each other from its start, with a gap after each pane.
		private void LayoutTabs()
		{
			tabBounds.Clear();
			foreach (DockState state in States)
			{
				Rectangle strip = GetTabStripRectangle(state);
				bool vertical = state == DockState.DockLeftAutoHide || state == DockState.DockRightAutoHide;
				int position = 0;
				foreach (Pane pane in GetPanes(state))
				{
					foreach (Tab tab in pane.AutoHideTabs)
					{
						int length = TextRenderer.MeasureText(tab.Content.DockHandler.TabText, TextFont).Width + 2 * TextPadding;
						tabBounds[tab.Content] = vertical
							? new Rectangle(strip.X, strip.Y + position, strip.Width, length)
							: new Rectangle(strip.X + position, strip.Y, length, strip.Height);
						position += length;
					}
					position += PaneGap;
				}
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DockPanelColorPalette palette = DockPanel.Theme.ColorPalette;
			// libgdiplus loses text drawn turned under the clip of the strips' Region, so the
			// clip is dropped; the control is drawn whole anyway.
			e.Graphics.ResetClip();
			e.Graphics.Clear(palette.AutoHideStripDefault.Background);
			using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter })
			using (var border = new Pen(palette.AutoHideStripDefault.Border))
			{
				foreach (var pair in tabBounds)
				{
					Rectangle bounds = pair.Value;
					bool active = pair.Key == DockPanel.ActiveAutoHideContent;
					Color text = active ? palette.AutoHideStripHovered.Text : palette.AutoHideStripDefault.Text;
					using (var back = new SolidBrush(active ? palette.AutoHideStripHovered.Background : palette.AutoHideStripDefault.Background))
					using (var brush = new SolidBrush(text))
					{
						e.Graphics.FillRectangle(back, bounds);
						e.Graphics.DrawRectangle(border, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
						// On the left and right edges the text runs downwards: it is drawn turned a
						// quarter right, in a box with the tab's width and height swapped.
						var state = e.Graphics.Save();
						var box = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height);
						if (bounds.Height > bounds.Width)
						{
							e.Graphics.TranslateTransform(bounds.Right, bounds.Y);
							e.Graphics.RotateTransform(90);
							box = new RectangleF(0, 0, bounds.Height, bounds.Width);
						}
						e.Graphics.DrawString(pair.Key.DockHandler.TabText, TextFont, brush, box, format);
						e.Graphics.Restore(state);
					}
				}
			}
		}
	}
}
