/*
 * Hosts the application's main window: a dock panel carrying eleven dockable tool windows, the
 * menus that show and arrange them, and the catalogue database they share. The constructor applies
 * the saved UI culture and checks the runtime and the docking library before building controls.
 * OnLoad restores font and bounds, and OnShown does the rest in a fixed order: theme, the tool
 * windows, their layout, the menus, the event wiring between windows, then the database that feeds
 * them. OnFormClosing reverses this: it saves the database (staying open on failure), writes the
 * dock layout, closes every pane and stores the window bounds. The form fields are filled by
 * CreateForms and read by nearly every other method, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using WeifenLuo.WinFormsUI.Docking;

namespace Alledor
{
	internal class MainForm : Form
	{
		/// <summary>
		/// Created near the end of OnShown, saved on close and from the Save menu, and disposed in
		/// Dispose; it stays null until OnShown reaches that point, which is why Dispose checks it.
		/// </summary>
		private Database database;

		/// <summary>
		/// Each window field is assigned inside CreateForms and stays null before that, so menu
		/// setup, event wiring and layout code all depend on CreateForms having run.
		/// </summary>
		private LibraryForm libraryForm;
		private DirectoryFiltersForm directoryFiltersForm;
		private SearchFiltersForm searchFiltersForm;
		private MediaForm mediaForm;
		private TagsForm tagsForm;
		private PropertiesForm propertiesForm;
		private SummaryForm summaryForm;
		private AggregationForm aggregationForm;
		private ThumbnailsForm thumbnailsForm;
		private WordsForm wordsForm;
		private LogForm logForm;

		/// <summary>
		/// Not docked in the panel but shown as a modal dialog, so OnFormClosing disposes it
		/// explicitly.
		/// </summary>
		private PreferencesForm preferencesForm;

		/// <summary>
		/// Set by InitFormLayout and rewritten on every completed close; the next start reads it
		/// back.
		/// </summary>
		private FileInfo layoutFile;

		//===============================================================

		public MainForm()
		{
			// Set before InitializeComponent, whose ApplyResources calls read localized text for
			// the current UI culture.
			if (!String.IsNullOrEmpty(Properties.Settings.Default.culture))
			{
				CultureInfo.CurrentUICulture = new CultureInfo(Properties.Settings.Default.culture);
			}

			// The check runs on each start until it passes once; the flag is then stored by the
			// settings Save in OnFormClosing. A failure only shows a message, and startup
			// continues.
			if (!Properties.Settings.Default.systemSupported)
			{
				string message;
				if (IsSystemSupported(out message))
				{
					Properties.Settings.Default.systemSupported = true;
				}
				else
				{
					MessageBoxEx.Show(this, message, Properties.Resources.systemUpdateRequired, MessageBoxIcon.Error);
				}
			}

			try
			{
				// Probes that the docking assembly can be located before InitializeComponent
				// creates the DockPanel; a missing file is reported by its name.
				Assembly.ReflectionOnlyLoad("WeifenLuo.WinFormsUI.Docking");
			}
			catch (FileNotFoundException fx)
			{
				string message = string.Format(Properties.Resources.notFound, fx.FileName);
				MessageBoxEx.Show(this, message, Properties.Resources.failedToLoadAssembly, MessageBoxIcon.Error);
			}

			InitializeComponent();

			var assemblyName = typeof(Program).Assembly.GetName();
			var version = assemblyName.Version;
			Text = string.Format("{0} {1}.{2}", assemblyName.Name, version.Major, version.Minor);
		}

		//===============================================================

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			var font = Properties.Settings.Default.font;
			// Name differs from OriginalFontName when the requested font was replaced by a
			// substitute, for example because it is not installed; the default system font is then
			// used and stored back.
			if (!string.Equals(font.Name, font.OriginalFontName, StringComparison.Ordinal))
			{
				font = SystemFonts.DefaultFont;
				Properties.Settings.Default.font = font;
			}
			SuspendLayout();
			Font = font;
			ResumeLayout();

			// An empty saved size, as on first run, falls back to the size set by
			// InitializeComponent.
			var size = Properties.Settings.Default.formSize;
			if (size.IsEmpty) size = this.Size;

			var bounds = new Rectangle(Properties.Settings.Default.formLocation, size);
			if (Properties.Settings.Default.formSizeAdjustment) bounds = AdjustFormBounds(bounds);
			SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
		}

		protected override async void OnShown(EventArgs e)
		{
			base.OnShown(e);

			Assembly.ReflectionOnlyLoad("Microsoft.WindowsAPICodePack");
			Assembly.ReflectionOnlyLoad("Microsoft.WindowsAPICodePack.Shell");

			// The setting picks the dark or light theme, applied to the menu strip and the dock
			// panel alike.
			using (var theme = Properties.Settings.Default.darkMode ? (ThemeBase)new VS2015DarkTheme() : new VS2015LightTheme())
			{
				theme.ApplyTo(menu);
				dockPanel.Theme = theme;
			}

			dockPanel.Theme.Extender.FloatWindowFactory = new StandardFloatWindowFactory();

			// CreateForms fills the window fields, InitFormLayout docks them, and the list order
			// later decides view menu order and shortcut numbers.
			var forms = CreateForms();
			InitFormLayout(forms);
			// Run again so the menu and the skin of the theme set above take the form's current
			// font.
			OnFontChanged(EventArgs.Empty);

			/* preferences */
			preferencesForm = new PreferencesForm();

			/* file menu */
			InitFileMenu();

			/* view menu */
			InitViewMenu(forms);

			/* window menu */
			InitWindowMenu();

			/* events */
			libraryForm.Added += mediaForm.AddFiles;
			// Deleted has two subscribers: the media list drops the files and the directory
			// filters drop the directories.
			libraryForm.Deleted += mediaForm.RemoveFiles;
			libraryForm.Changed += mediaForm.UpdateFiles;
			libraryForm.Sync += mediaForm.SyncFiles;
			libraryForm.Moved += mediaForm.MoveFile;
			libraryForm.DirectoriesAdded += directoryFiltersForm.AddDirectories;
			libraryForm.Deleted += directoryFiltersForm.RemoveDirectories;

			tagsForm.Changed += mediaForm.UpdateMetadata;
			tagsForm.Moved += mediaForm.MoveFile;
			tagsForm.Logged += logForm.AppendText;

			// A single selection fans out to the properties, thumbnails and words windows.
			mediaForm.ItemSelected += propertiesForm.SetContent;
			mediaForm.ItemSelected += thumbnailsForm.SetContent;
			mediaForm.ItemSelected += wordsForm.SetContents;
			// The tags window is brought forward before AddItems so the edited items land in a
			// visible pane.
			mediaForm.ItemEdit += (sender, _e) =>
			{
				ActivateForm(tagsForm);
				tagsForm.AddItems(sender, _e);
			};

			thumbnailsForm.ReadingNeeded += mediaForm.RequestReading;
			thumbnailsForm.PreferenceNeeded += (sender, _e) =>
			{
				preferencesForm.ShowDialog(this, _e.Text);
			};

			// Shared by the six filter windows below; the media window is activated only when
			// hidden, then receives the search text.
			EventHandler<TextEventArgs> setFilterHandler = (sender, _e) =>
			{
				if (!mediaForm.Visible) { ActivateForm(mediaForm); }
				mediaForm.SetSearchText(sender, _e);
			};

			directoryFiltersForm.FilterActivate += setFilterHandler;
			searchFiltersForm.FilterActivate += setFilterHandler;
			propertiesForm.FilterActivate += setFilterHandler;
			summaryForm.FilterActivate += setFilterHandler;
			aggregationForm.FilterActivate += setFilterHandler;
			wordsForm.FilterActivate += setFilterHandler;

			// Restart closes this form before starting the new process, and starts none if the
			// close is cancelled.
			preferencesForm.RestartNeeded += Restart;
			// The lambda reads the database field when invoked, so it works although the database
			// is created later in this method.
			preferencesForm.RegenerateThumbnailsNeeded += (_, __) => database.DeleteThumbnails(this);
			// Removed again in OnFormClosing before the panes are closed.
			Properties.Settings.Default.PropertyChanged += ApplyApplicationSettings;

			/* load database */
			database = Database.Create(this);
			// Created after all handlers are wired, so events raised during initialization reach
			// their targets. mediaForm is awaited before libraryForm, so it already has its table
			// when the library starts.
			var table = database.RootTable;
			summaryForm.Init(table.DataSet.Tables);
			aggregationForm.Init(table.DataSet.Tables);
			wordsForm.Init(table.DataSet.Relations);
			await mediaForm.Init(table);
			await libraryForm.Init();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Only a user close asks the tags window whether to stay open; an Application.Exit
			// call skips saving and layout altogether; any other reason goes straight to saving.
			switch (e.CloseReason)
			{
				case CloseReason.UserClosing:
					if (tagsForm.IsCancel())
					{
						e.Cancel = true;
						base.OnFormClosing(e);
						return;
					}
					break; // OnClosingがCloseReason.UserClosingの時だけ呼ばれると仮定している

				case CloseReason.ApplicationExitCall:
					base.OnFormClosing(e);
					return;
			}

			try
			{
				// A timeout or a write error from Save cancels the close, so the user can retry
				// instead of losing the catalogue.
				database.Save(this);
			}
			catch (Exception ex) when (Database.IsSaveFailure(ex))
			{
				MessageBoxEx.Show(this, ex, Properties.Resources.failedToSaveDatabase);
				e.Cancel = true;
				base.OnFormClosing(e);
				return;
			}

			// From here on the close proceeds; nothing below is reached when the save failed.
			base.OnFormClosing(e);

			// The layout is written as UTF-8 XML and read back by InitFormLayout on the next
			// start; Refresh updates the cached FileInfo state.
			using (var stream = layoutFile.Create())
			{
				dockPanel.SaveAsXml(stream, Encoding.UTF8);
			}
			layoutFile.Refresh();

			Properties.Settings.Default.PropertyChanged -= ApplyApplicationSettings;
			var forms = dockPanel.Contents;
			// Contents are closed from the last index down, since closing can remove entries from
			// the collection being walked. The focus moves to the panel before each close: Mono
			// selects the main form's active control again after each close and throws if it was
			// in that pane, and closing a pane can move the focus into another one.
			for (int index = forms.Count - 1; 0 <= index; --index)
			{
				ActiveControl = dockPanel;
				((DockContent)forms[index]).Close();
			}
			// Disposed here because it never joins the dock panel's contents.
			preferencesForm.Dispose();

			// When maximized or minimized, RestoreBounds gives the normal-state size and position,
			// so the saved bounds are not those of the maximized window.
			if (WindowState != FormWindowState.Normal)
			{
				Properties.Settings.Default.formSize = RestoreBounds.Size;
				Properties.Settings.Default.formLocation = RestoreBounds.Location;
			}
			else
			{
				Properties.Settings.Default.formSize = Size;
				Properties.Settings.Default.formLocation = Location;
			}
			// Also persists the systemSupported flag and any font substitution made in OnLoad.
			Properties.Settings.Default.Save();
		}

		protected override void OnFontChanged(EventArgs e)
		{
			base.OnFontChanged(e);
			menu.Font = Font;

			// Skin can be null; when present, both tab strips take the form font.
			var skin = dockPanel.Theme.Skin;
			if (skin != null)
			{
				skin.DockPaneStripSkin.TextFont = Font;
				skin.AutoHideStripSkin.TextFont = Font;
			}
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);

			// KeyPreview is on, so these shortcuts reach the form before the focused child
			// control.
			switch (e.KeyData)
			{
				case Keys.Control | Keys.Tab:
					SwitchForm(true);
					e.Handled = true;
					return;

				case Keys.Control | Keys.Shift | Keys.Tab:
					SwitchForm(false);
					e.Handled = true;
					return;

				case Keys.Control | Keys.F:
					ActivateForm(mediaForm);
					mediaForm.FocusOnSearchText();
					e.Handled = true;
					return;
			}
		}

		/// <summary>
		/// Lets a floating child window forward keys: the message is retargeted to this form's
		/// handle so menu shortcuts such as Alt+1 apply, and otherwise the key goes through
		/// OnKeyDown, whose Handled result is returned.
		/// </summary>
		public bool ProcessCmdKeyFromChildForm(Message msg, Keys keyData)
		{
			msg.HWnd = Handle;
			if (ProcessCmdKey(ref msg, keyData))
			{
				return true;
			}

			var e = new KeyEventArgs(keyData);
			OnKeyDown(e);
			return e.Handled;
		}

		protected override void OnDragEnter(DragEventArgs drgevent)
		{
			base.OnDragEnter(drgevent);

			// The drag is accepted as soon as one dropped path is a directory; a drop of files
			// only is refused.
			if (drgevent.Data.GetDataPresent(DataFormats.FileDrop))
			{
				foreach (string path in (string[])drgevent.Data.GetData(DataFormats.FileDrop))
				{
					try
					{
						var attributes = File.GetAttributes(path);
						if (attributes.HasFlag(FileAttributes.Directory))
						{
							drgevent.Effect = DragDropEffects.Copy;
							return;
						}
					}
					catch (FileNotFoundException)
					{
						// FileAttributesが取得できなかったファイルは無視する
					}
				}
			}

			drgevent.Effect = DragDropEffects.None;
		}

		protected override async void OnDragDrop(DragEventArgs drgevent)
		{
			base.OnDragDrop(drgevent);

			if (drgevent.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// All dropped paths, including any plain files, go to AddDirectories; null data is
				// reported as an invalid action.
				var paths = (string[])drgevent.Data.GetData(DataFormats.FileDrop);
				if (paths != null)
				{
					await libraryForm.AddDirectories(paths);
				}
				else
				{
					var message = Properties.Resources.invalidAction;
					MessageBoxEx.Show(this, message, string.Empty, MessageBoxIcon.Error);
				}
			}
		}

		//===============================================================

		private void InitFileMenu()
		{
			addMenuItem.Click += libraryForm.SelectDirectory;
			// Same failure filter as closing, but here the error is only shown.
			saveMenuItem.Click += (sender, e) =>
			{
				try
				{
					database.Save(this);
				}
				catch (Exception ex) when (Database.IsSaveFailure(ex))
				{
					MessageBoxEx.Show(this, ex, Properties.Resources.failedToSaveDatabase);
				}
			};
			preferencesMenuItem.Click += (sender, e) =>
			{
				preferencesForm.ShowDialog(this);
			};
			exitMenuItem.Click += (sender, e) => { this.Close(); };
		}

		/// <summary>
		/// Builds one entry per window in list order; the first nine get Alt+1 to Alt+9, so with
		/// eleven windows the last two get no shortcut.
		/// </summary>
		private void InitViewMenu(IEnumerable<Control> controls)
		{
			viewMenuItem.Owner.SuspendLayout();
			Keys shortcutKey = Keys.D1;
			var resources = Properties.Resources.ResourceManager;
			foreach (var control in controls)
			{
				// Name must end in "Form": for "LibraryForm" this gives "l" + "ibrary" + "Menu" =
				// "libraryMenu", the resource key of the menu text.
				var name = control.Name[0].ToString().ToLowerInvariant() + control.Name.Substring(1, control.Name.Length - "Form".Length - 1) + "Menu";
				var menuItem = new ToolStripMenuItem(resources.GetString(name))
				{
					Name = control.Name,
					Tag = control,
				};
				menuItem.Click += ActivateForm;
				// Keys.D1 to Keys.D9 are consecutive values, so incrementing walks the digits.
				if (shortcutKey <= Keys.D9)
				{
					menuItem.ShortcutKeys = Keys.Alt | shortcutKey;
					++shortcutKey;
				}
				viewMenuItem.DropDownItems.Add(menuItem);
			}
			viewMenuItem.Owner.ResumeLayout(false);
		}

		private void InitWindowMenu()
		{
			// Enabled states are recomputed from the active pane each time the menu opens.
			windowMenuItem.DropDownOpening += (sender, e) =>
			{
				bool isAutoHidden = false;
				bool isPinned = false;
				var content = dockPanel.ActiveContent as DockContent;
				if (!(content is null))
				{
					isAutoHidden = DockHelper.IsDockStateAutoHide(content.DockState);
					// Relies on the enum order placing the four pinned sides between DockTop and
					// DockRight; documents and auto-hidden panes are outside that range.
					isPinned = content.DockState >= DockState.DockTop && content.DockState <= DockState.DockRight; // DockState.Floatは未想定扱い
				}
				dockMenuItem.Enabled = isAutoHidden;
				autoHideMenuItem.Enabled = isPinned;
				floatMenuItem.Enabled = !(content is null);
				closeMenuItem.Enabled = !(content is null);
			};
			floatMenuItem.Click += (sender, e) =>
			{
				var content = (DockContent)dockPanel.ActiveContent;
				content.IsFloat = true;
			};
			// Dock and auto-hide share the same toggle; their enabled states ensure only the
			// applicable one is clickable.
			dockMenuItem.Click += (sender, e) =>
			{
				var content = (DockContent)dockPanel.ActiveContent;
				content.DockState = DockHelper.ToggleAutoHideState(content.DockState);
			};
			autoHideMenuItem.Click += (sender, e) =>
			{
				var content = (DockContent)dockPanel.ActiveContent;
				content.DockState = DockHelper.ToggleAutoHideState(content.DockState);
			};
			// Hides rather than closes, keeping the instance for later reuse.
			closeMenuItem.Click += (sender, e) =>
			{
				var content = (DockContent)dockPanel.ActiveContent;
				content.IsHidden = true;
			};
			closeAllMenuItem.Click += (sender, e) =>
			{
				dockPanel.SuspendLayout(false);
				foreach (var content in dockPanel.Contents)
				{
					((DockContent)content).IsHidden = true;
				}
				dockPanel.ResumeLayout(true, false);
			};
			resetLayoutMenuItem.Click += (sender, e) =>
			{
				// 現在アクティブなフォーム（あれば）を取得しておく
				var activeDocument = (DockContent)dockPanel.ActiveContent;

				dockPanel.SuspendLayout(false);
				// Panelの参照をクリアすることでHiddenアイテムも消す
				var forms = dockPanel.Contents;
				// Walked from the end because clearing DockPanel removes the entry from Contents.
				for (int index = forms.Count - 1; 0 <= index; --index)
				{
					((DockContent)forms[index]).DockPanel = null;
				}

				// 各アイテムを再表示
				ResetFormLayout();

				// 各アイテムを表示後にactivateしないと画面が更新されないかもしれない
				if (!(activeDocument is null) && !activeDocument.IsHidden)
				{
					activeDocument.Activate();
				}
				else
				{
					// ここへ来る想定はないが、念のため
					((DockContent)dockPanel.Contents[0]).Activate();
				}
				dockPanel.ResumeLayout(false, false);

				// SuspendLayoutし過ぎらしく、DockPanelの再描画が必要だった
				dockPanel.PerformLayout();
			};
		}

		/// <summary>
		/// List order defines the view menu order, the Alt+digit shortcuts and the Ctrl+Tab cycling
		/// order. HideOnClose makes the close button hide a pane instead of disposing it.
		/// </summary>
		private List<DockContent> CreateForms()
		{
			var forms = new List<DockContent>(new DockContent[] {
				libraryForm = new LibraryForm(),
				directoryFiltersForm = new DirectoryFiltersForm(),
				searchFiltersForm = new SearchFiltersForm(),
				mediaForm = new MediaForm(),
				tagsForm = new TagsForm(),
				propertiesForm = new PropertiesForm(),
				summaryForm = new SummaryForm(),
				aggregationForm = new AggregationForm(),
				thumbnailsForm = new ThumbnailsForm(),
				wordsForm = new WordsForm(),
				logForm = new LogForm(),
			});

			foreach (var form in forms)
			{
				form.HideOnClose = true;
			}

			return forms;
		}

		private void InitFormLayout(List<DockContent> forms)
		{
			// Resolved against the current working directory, not the executable's folder.
			layoutFile = new FileInfo(Path.Combine(Environment.CurrentDirectory, "layout.config"));
			if (layoutFile.Exists)
			{
				using (var stream = layoutFile.OpenRead())
				{
					try
					{
						// Each persisted string is matched against a window's full type name; an
						// unmatched entry yields null. A malformed file is reported and startup
						// continues.
						dockPanel.LoadFromXml(stream, p => forms.Find(form => form.GetType().FullName == p));
					}
					catch (XmlException xe)
					{
						var message = string.Format("{0}\n\nfile: {1}", xe.Message, layoutFile.Name);
						MessageBoxEx.Show(this, message, Properties.Resources.failedToLoadConfigFile, MessageBoxIcon.Error);
					}
				}
				Activate();
			}
			else
			{
				dockPanel.SuspendLayout(false);
				ResetFormLayout();
				((DockContent)dockPanel.Contents[0]).Activate();
				dockPanel.ResumeLayout(false, false);
				dockPanel.PerformLayout();
			}
		}

		private void ResetFormLayout()
		{
			// Each docked edge takes a quarter of the panel.
			dockPanel.DockLeftPortion = dockPanel.DockRightPortion = 0.25;
			dockPanel.DockTopPortion = dockPanel.DockBottomPortion = 0.25;

			mediaForm.Show(dockPanel, DockState.Document);
			searchFiltersForm.Show(dockPanel, DockState.DockLeft);
			// Library takes the top 0.2 of the search filters pane, then directory filters split
			// the top 0.3 of the same pane.
			libraryForm.Show(searchFiltersForm.Pane, DockAlignment.Top, 0.2);
			directoryFiltersForm.Show(searchFiltersForm.Pane, DockAlignment.Top, 0.3);
			propertiesForm.Show(dockPanel, DockState.DockRight);
			thumbnailsForm.Show(propertiesForm.Pane, DockAlignment.Bottom, 0.5);
			tagsForm.Show(dockPanel, DockState.DockBottomAutoHide);
			tagsForm.DockPanel.DockBottomPortion = 0.5;
			tagsForm.AutoHidePortion = 0.5;
			// Tags, summary, aggregation, words and log are shown once and then hidden. This registers
			// them with the panel so that later ActivateForm calls do not need to dock them from
			// scratch.
			tagsForm.IsHidden = true;
			summaryForm.Show(dockPanel, DockState.DockLeft);
			summaryForm.IsHidden = true;
			aggregationForm.Show(dockPanel, DockState.DockLeft);
			aggregationForm.IsHidden = true;
			wordsForm.Show(dockPanel, DockState.DockRight);
			wordsForm.IsHidden = true;
			logForm.Show(dockPanel, DockState.DockBottomAutoHide);
			logForm.IsHidden = true;
		}

		private void ActivateForm(object sender, EventArgs e)
		{
			var menuItem = (ToolStripItem)sender;
			var form = (DockContent)menuItem.Tag;
			ActivateForm(form);
		}

		/// <summary>
		/// A window never docked, as when the saved layout omitted it, is shown at its own bounds;
		/// a docked inactive one is shown, and an auto-hidden one must also become
		/// ActiveAutoHideContent to slide out. An active window is left alone.
		/// </summary>
		private void ActivateForm(DockContent form)
		{
			if (form.DockPanel is null)
			{
				form.Show(dockPanel, form.Bounds);
			}
			else if (!form.IsActivated)
			{
				form.Show();
				if (DockHelper.IsDockStateAutoHide(form.DockState))
				{
					form.DockPanel.ActiveAutoHideContent = form;
					form.Activate();
				}
			}
		}

		/// <summary>
		/// Candidates follow view menu order, skipping unregistered and hidden panes. With four
		/// candidates, ascending from index 3 wraps to 0 and descending from 0 wraps to 3; if the
		/// active pane is not a candidate, the first one is chosen.
		/// </summary>
		private void SwitchForm(bool ascending)
		{
			var items = viewMenuItem.DropDownItems;
			var forms = new List<DockContent>(items.Count);
			foreach (var item in items)
			{
				var form = (DockContent)((ToolStripItem)item).Tag;
				if (form.DockState == DockState.Unknown || form.DockState == DockState.Hidden)
				{
					continue;
				}
				forms.Add(form);
			}
			if (forms.Count <= 1) { return; }

			int index = forms.IndexOf((DockContent)dockPanel.ActiveContent);
			if (index == -1)
			{
				index = 0;
			}
			else if (ascending)
			{
				index += 1;
				if (forms.Count <= index)
				{
					index = 0;
				}
			}
			else
			{
				index -= 1;
				if (index < 0)
				{
					index = forms.Count - 1;
				}
			}

			var target = forms[index];
			target.Show();
			if (DockHelper.IsDockStateAutoHide(target.DockState))
			{
				target.DockPanel.ActiveAutoHideContent = target;
				target.Activate();
			}
		}

		private void ApplyApplicationSettings(object sender, PropertyChangedEventArgs e)
		{
			// Only the font setting is applied live; other settings are ignored here.
			switch (e.PropertyName)
			{
				case "font":
					SuspendLayout();
					Font = Properties.Settings.Default.font;
					ResumeLayout();
					break;
			}
		}

		private void Restart(object sender, EventArgs e)
		{
			// Reuses the current process's start info with the executable path filled in.
			var info = Process.GetCurrentProcess().StartInfo;
			info.FileName = Application.ExecutablePath;
			Close();
			if (IsDisposed)
			{
				Process.Start(info);
			}
		}

		/// <summary>
		/// Example: a display name ".NET Framework 4.8" gives framework ".NET Framework" and
		/// required 4.8; a description ".NET Framework 4.8.4300.0" yields 4.8 after that prefix,
		/// and 4.8 &lt;= 4.8 passes. Values not determined stay as the unknown text in the message.
		/// </summary>
		private static bool IsSystemSupported(out string message)
		{
			string framework = Properties.Resources.unknown;
			string actual = Properties.Resources.unknown;
			string required = Properties.Resources.unknown;

			var attribute = typeof(Program).Assembly.GetCustomAttributes(typeof(TargetFrameworkAttribute), false)[0] as TargetFrameworkAttribute;
			if (attribute != null)
			{
				required = attribute.FrameworkDisplayName;

				// FrameworkDisplayNameから「.NET」以降の文言を除いたものを必要フレームワーク名、浮動小数点表記の数値を必要ランタイムバージョンとして取得
				double requiredVersion;
				var match = Regex.Match(required, @"^(\.NET ?[a-zA-Z]*) ([0-9]+(?:\.[0-9]+)?)");
				if (match.Success && double.TryParse(match.Groups[2].Value, out requiredVersion))
				{
					framework = match.Groups[1].Value;

					// 以下の検証に使っているSystem.Runtime.InteropServices.RuntimeInformationは.NET Framework 4.7.1から導入されたため、導入対象になる可能性は低いが念のためフォールバックを用意する
					try
					{
						// FrameworkDescriptionから「必要フレームワーク名+半角空白」より後の数字を実行環境のランタイムバージョンとして取得
						actual = RuntimeInformation.FrameworkDescription;
						var actualMatch = Regex.Match(actual, string.Format(@"(?<=^{0} )[0-9]+(?:\.[0-9]+)?", framework));
						double actualVersion;
						if (actualMatch.Success && double.TryParse(actualMatch.Value, out actualVersion) && requiredVersion <= actualVersion)
						{
							message = string.Empty;
							return true;
						}
					}
					catch (TypeLoadException)
					{
					}
				}
			}

			message = string.Format(Properties.Resources.thisApplicationRequires, framework, actual, required);
			return false;
		}

		/// <summary>
		/// Clamps the bounds into the bounding box of all working areas, first shrinking to fit,
		/// then moving in from the left/top or pulling back from the right/bottom. Example: union
		/// width 1920, X 1800, width 800 gives right edge 1120, so X becomes 1120.
		/// </summary>
		private static Rectangle AdjustFormBounds(Rectangle bound)
		{
			var screens = Screen.AllScreens;
			if (screens.Length == 0) { return bound; }

			// The union is a bounding rectangle, so gaps between monitors count as inside.
			var adjusted = screens[0].WorkingArea;
			for (int index = 1; index < Screen.AllScreens.Length; ++index)
			{
				adjusted = Rectangle.Union(adjusted, Screen.AllScreens[index].WorkingArea);
			}
			if (adjusted.Width < bound.Width) { bound.Width = adjusted.Width; }
			if (adjusted.Height < bound.Height) { bound.Height = adjusted.Height; }
			if (bound.X < adjusted.X)
			{
				bound.X = adjusted.X;
			}
			else
			{
				var rightEdge = adjusted.Right - bound.Width;
				if (rightEdge < bound.X)
				{
					bound.X = rightEdge;
				}
			}
			if (bound.Y < adjusted.Y)
			{
				bound.Y = adjusted.Y;
			}
			else
			{
				var bottomEdge = adjusted.Bottom - bound.Height;
				if (bottomEdge < bound.Y)
				{
					bound.Y = bottomEdge;
				}
			}

			return bound;
		}

		//===============================================================

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
				// Null when OnShown never got far enough to create the database.
				if (database != null)
				{
					database.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the menu strip and dock panel and applies localized resources. AllowDrop enables
		/// the drag handlers, and KeyPreview routes keys to OnKeyDown first.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.dockPanel = new WeifenLuo.WinFormsUI.Docking.DockPanel();
			this.menu = new System.Windows.Forms.MenuStrip();
			this.fileMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.addMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.saveMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.preferencesMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.fileSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.exitMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.editMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.viewMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.windowMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.floatMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.dockMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.autoHideMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.closeMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.windowSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			this.closeAllMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.resetLayoutMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.menu.SuspendLayout();
			this.SuspendLayout();
			// 
			// dockPanel
			// 
			resources.ApplyResources(this.dockPanel, "dockPanel");
			this.dockPanel.Name = "dockPanel";
			// 
			// menu
			// 
			this.menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.fileMenuItem,
			this.editMenuItem,
			this.viewMenuItem,
			this.windowMenuItem});
			resources.ApplyResources(this.menu, "menu");
			this.menu.Name = "menu";
			// 
			// fileMenuItem
			// 
			this.fileMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.addMenuItem,
			this.saveMenuItem,
			this.preferencesMenuItem,
			this.fileSeparator1,
			this.exitMenuItem});
			this.fileMenuItem.Name = "fileMenuItem";
			resources.ApplyResources(this.fileMenuItem, "fileMenuItem");
			// 
			// addMenuItem
			// 
			this.addMenuItem.Name = "addMenuItem";
			resources.ApplyResources(this.addMenuItem, "addMenuItem");
			// 
			// saveMenuItem
			// 
			this.saveMenuItem.Name = "saveMenuItem";
			resources.ApplyResources(this.saveMenuItem, "saveMenuItem");
			// 
			// preferencesMenuItem
			// 
			this.preferencesMenuItem.Name = "preferencesMenuItem";
			resources.ApplyResources(this.preferencesMenuItem, "preferencesMenuItem");
			// 
			// fileSeparator1
			// 
			this.fileSeparator1.Name = "fileSeparator1";
			resources.ApplyResources(this.fileSeparator1, "fileSeparator1");
			// 
			// exitMenuItem
			// 
			this.exitMenuItem.Name = "exitMenuItem";
			resources.ApplyResources(this.exitMenuItem, "exitMenuItem");
			// 
			// editMenuItem
			// 
			this.editMenuItem.Name = "editMenuItem";
			resources.ApplyResources(this.editMenuItem, "editMenuItem");
			// 
			// viewMenuItem
			// 
			this.viewMenuItem.Name = "viewMenuItem";
			resources.ApplyResources(this.viewMenuItem, "viewMenuItem");
			// 
			// windowMenuItem
			// 
			this.windowMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this.floatMenuItem,
			this.dockMenuItem,
			this.autoHideMenuItem,
			this.closeMenuItem,
			this.windowSeparator1,
			this.closeAllMenuItem,
			this.resetLayoutMenuItem});
			this.windowMenuItem.Name = "windowMenuItem";
			resources.ApplyResources(this.windowMenuItem, "windowMenuItem");
			// 
			// floatMenuItem
			// 
			this.floatMenuItem.Name = "floatMenuItem";
			resources.ApplyResources(this.floatMenuItem, "floatMenuItem");
			// 
			// dockMenuItem
			// 
			this.dockMenuItem.Name = "dockMenuItem";
			resources.ApplyResources(this.dockMenuItem, "dockMenuItem");
			// 
			// autoHideMenuItem
			// 
			this.autoHideMenuItem.Name = "autoHideMenuItem";
			resources.ApplyResources(this.autoHideMenuItem, "autoHideMenuItem");
			// 
			// closeMenuItem
			// 
			this.closeMenuItem.Name = "closeMenuItem";
			resources.ApplyResources(this.closeMenuItem, "closeMenuItem");
			// 
			// windowSeparator1
			// 
			this.windowSeparator1.Name = "windowSeparator1";
			resources.ApplyResources(this.windowSeparator1, "windowSeparator1");
			// 
			// closeAllMenuItem
			// 
			this.closeAllMenuItem.Name = "closeAllMenuItem";
			resources.ApplyResources(this.closeAllMenuItem, "closeAllMenuItem");
			// 
			// resetLayoutMenuItem
			// 
			this.resetLayoutMenuItem.Name = "resetLayoutMenuItem";
			resources.ApplyResources(this.resetLayoutMenuItem, "resetLayoutMenuItem");
			// 
			// MainForm
			//
			this.AllowDrop = true;
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.dockPanel);
			this.Controls.Add(this.menu);
			this.KeyPreview = true;
			this.MainMenuStrip = this.menu;
			this.Name = "MainForm";
			this.menu.ResumeLayout(false);
			this.menu.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}


		/// <summary>
		/// Hosts every tool window; its Contents collection is walked on close and on layout reset.
		/// </summary>
		private WeifenLuo.WinFormsUI.Docking.DockPanel dockPanel;
		private MenuStrip menu;
		private ToolStripMenuItem fileMenuItem;
		private System.Windows.Forms.ToolStripMenuItem addMenuItem;
		private System.Windows.Forms.ToolStripMenuItem saveMenuItem;
		private System.Windows.Forms.ToolStripMenuItem preferencesMenuItem;
		private System.Windows.Forms.ToolStripSeparator fileSeparator1;
		private System.Windows.Forms.ToolStripMenuItem exitMenuItem;
		private ToolStripMenuItem editMenuItem;
		/// <summary>
		/// Filled at run time by InitViewMenu; its items also serve as the window list for
		/// SwitchForm.
		/// </summary>
		private ToolStripMenuItem viewMenuItem;
		private ToolStripMenuItem windowMenuItem;
		private System.Windows.Forms.ToolStripMenuItem floatMenuItem;
		private System.Windows.Forms.ToolStripMenuItem dockMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoHideMenuItem;
		private System.Windows.Forms.ToolStripMenuItem closeMenuItem;
		private ToolStripSeparator windowSeparator1;
		private ToolStripMenuItem closeAllMenuItem;
		private ToolStripMenuItem resetLayoutMenuItem;

		private System.ComponentModel.IContainer components = null;
	}
}
