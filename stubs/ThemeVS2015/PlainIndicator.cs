// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: a drop target shown while a
// pane is dragged, a plain square that answers its dock style when the pointer is over it.
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainIndicator : Control, DockPanel.IPaneIndicator, DockPanel.IPanelIndicator
	{
		private readonly DockStyle dockStyle;

		public PlainIndicator(DockStyle dockStyle)
		{
			this.dockStyle = dockStyle;
			Size = new Size(32, 32);
			BackColor = SystemColors.Highlight;
		}

		public DockStyle Status { get; set; }

		public GraphicsPath DisplayingGraphicsPath
		{
			get
			{
				var path = new GraphicsPath();
				path.AddRectangle(ClientRectangle);
				return path;
			}
		}

		public DockStyle HitTest(Point pt)
		{
			return Visible && ClientRectangle.Contains(PointToClient(pt)) ? dockStyle : DockStyle.None;
		}
	}
}
