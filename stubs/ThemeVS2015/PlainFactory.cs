// Part of the stand-in for the DockPanelSuite.ThemeVS2015 package: the Extender factories a theme
// must set before DockPanel accepts it, making the plain controls of this assembly.
using System.Windows.Forms;

namespace WeifenLuo.WinFormsUI.Docking
{
	internal class PlainFactory :
		DockPanelExtender.IDockPaneStripFactory,
		DockPanelExtender.IDockPaneCaptionFactory,
		DockPanelExtender.IAutoHideStripFactory,
		DockPanelExtender.IAutoHideWindowFactory,
		DockPanelExtender.IDockWindowFactory,
		DockPanelExtender.IWindowSplitterControlFactory,
		DockPanelExtender.IDockPaneSplitterControlFactory,
		DockPanelExtender.IDockIndicatorFactory,
		DockPanelExtender.IDockOutlineFactory,
		DockPanelExtender.IPaneIndicatorFactory,
		DockPanelExtender.IPanelIndicatorFactory
	{
		public static void SetTo(DockPanelExtender extender)
		{
			var factory = new PlainFactory();
			extender.DockPaneStripFactory = factory;
			extender.DockPaneCaptionFactory = factory;
			extender.AutoHideStripFactory = factory;
			extender.AutoHideWindowFactory = factory;
			extender.DockWindowFactory = factory;
			extender.WindowSplitterControlFactory = factory;
			extender.DockPaneSplitterControlFactory = factory;
			extender.DockIndicatorFactory = factory;
			extender.DockOutlineFactory = factory;
			extender.PaneIndicatorFactory = factory;
			extender.PanelIndicatorFactory = factory;
		}

		public DockPaneStripBase CreateDockPaneStrip(DockPane pane) => new PlainDockPaneStrip(pane);

		public DockPaneCaptionBase CreateDockPaneCaption(DockPane pane) => new PlainDockPaneCaption(pane);

		public AutoHideStripBase CreateAutoHideStrip(DockPanel panel) => new PlainAutoHideStrip(panel);

		public DockPanel.AutoHideWindowControl CreateAutoHideWindow(DockPanel panel) => new PlainAutoHideWindow(panel);

		public DockWindow CreateDockWindow(DockPanel dockPanel, DockState dockState) =>
			new PlainDockWindow(dockPanel, dockState) { BackColor = dockPanel.Theme.ColorPalette.MainWindowActive.Background };

		public SplitterBase CreateSplitterControl(ISplitterHost host) => new PlainSplitter(host);

		public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) =>
			new DockPane.SplitterControlBase(pane) { BackColor = pane.DockPanel.Theme.ColorPalette.MainWindowActive.Background };

		public DockPanel.DockDragHandler.DockIndicator CreateDockIndicator(DockPanel.DockDragHandler dockDragHandler) =>
			new DockPanel.DockDragHandler.DockIndicator(dockDragHandler);

		public DockOutlineBase CreateDockOutline() => new PlainDockOutline();

		/// <summary>
		/// The theme argument is ignored and a plain indicator is returned. The ThemeVS2015 pane
		/// indicator takes its images from the theme.
		/// </summary>
		public DockPanel.IPaneIndicator CreatePaneIndicator(ThemeBase theme) => new PlainIndicator(DockStyle.Fill);

		public DockPanel.IPanelIndicator CreatePanelIndicator(DockStyle style, ThemeBase theme) => new PlainIndicator(style);
	}
}
