// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the tab strip of a pane, at the
// top of a document pane and at the bottom of a tool window pane, drawn as plain boxes. Tabs that
// do not fit are scrolled out at the left; the active tab is always scrolled into view.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainDockPaneStrip : DockPaneStripBase
	{
		private const int TextPadding = 8;

		// The index of the leftmost tab shown.
		private int firstTab;

		public PlainDockPaneStrip(DockPane pane) : base(pane)
		{
			SetStyle(ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint, true);
		}

		private Font TextFont => DockPane.DockPanel.Theme.Skin.DockPaneStripSkin.TextFont;

		protected override int MeasureHeight()
		{
			return TextFont.Height + TextPadding;
		}

		protected override void EnsureTabVisible(IDockContent content)
		{
			int index = Tabs.IndexOf(content);
			if (index < 0)
			{
				return;
			}
			if (index < firstTab)
			{
				firstTab = index;
			}
			LayoutTabs();
			while (firstTab < index && GetTabBounds(Tabs[index]).Right > ClientSize.Width)
			{
				firstTab++;
				LayoutTabs();
			}
			Invalidate();
		}

		protected override int HitTest(Point point)
		{
			LayoutTabs();
			for (int i = 0; i < Tabs.Count; i++)
			{
				if (GetTabBounds(Tabs[i]).Contains(point))
				{
					return i;
				}
			}
			return -1;
		}

		public override GraphicsPath GetOutline(int index)
		{
			LayoutTabs();
			var path = new GraphicsPath();
			path.AddRectangle(RectangleToScreen(GetTabBounds(Tabs[index])));
			return path;
		}

		protected override Rectangle GetTabBounds(Tab tab)
		{
			return tab.Rectangle ?? Rectangle.Empty;
		}

		protected override void OnRefreshChanges()
		{
			if (DockPane.ActiveContent != null)
			{
				EnsureTabVisible(DockPane.ActiveContent);
			}
			Invalidate();
		}

		// Tabs before firstTab get an empty rectangle; the others follow each other from the left.
		private void LayoutTabs()
		{
			firstTab = Math.Max(0, Math.Min(firstTab, Tabs.Count - 1));
			int x = 0;
			for (int i = 0; i < Tabs.Count; i++)
			{
				Tab tab = Tabs[i];
				if (i < firstTab)
				{
					tab.Rectangle = Rectangle.Empty;
					continue;
				}
				int width = TextRenderer.MeasureText(tab.Content.DockHandler.TabText, TextFont).Width + 2 * TextPadding;
				tab.Rectangle = new Rectangle(x, 0, width, ClientSize.Height);
				x += width;
			}
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			DockPanelColorPalette palette = DockPane.DockPanel.Theme.ColorPalette;
			bool document = Appearance == DockPane.AppearanceStyle.Document;
			bool active = document ? DockPane.IsActiveDocumentPane : DockPane.IsActivated;
			e.Graphics.Clear(document ? palette.TabUnselected.Background : palette.ToolWindowTabUnselected.Background);

			LayoutTabs();
			for (int i = firstTab; i < Tabs.Count; i++)
			{
				Tab tab = Tabs[i];
				Rectangle bounds = GetTabBounds(tab);
				Color back, text;
				if (tab.Content == DockPane.ActiveContent)
				{
					back = active ? palette.TabSelectedActive.Background : palette.TabSelectedInactive.Background;
					text = active ? palette.TabSelectedActive.Text : palette.TabSelectedInactive.Text;
				}
				else
				{
					back = document ? palette.TabUnselected.Background : palette.ToolWindowTabUnselected.Background;
					text = document ? palette.TabUnselected.Text : palette.ToolWindowTabUnselected.Text;
				}
				using (var brush = new SolidBrush(back))
				{
					e.Graphics.FillRectangle(brush, bounds);
				}
				TextRenderer.DrawText(e.Graphics, tab.Content.DockHandler.TabText, TextFont, bounds, text,
					TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
			}
		}
	}
}
