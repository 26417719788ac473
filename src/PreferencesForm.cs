/*
 * Loads the stored settings into the preference controls, and writes back only the values that
 * differ when OK or Apply is pressed. The constructor sets numeric ranges and hooks one-time Load
 * and Shown handlers; because base.OnLoad raises Load, LoadOnce fills the language list and
 * restores the size before OnLoad centres the dialog and selects values. A category list switches
 * which pane inside the container is visible. Restarting and thumbnail regeneration are left to
 * subscribers of the two public events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace Alledor;

using Properties;

partial class PreferencesForm : Form {
	/// <summary>
	/// Raised through BeginInvoke after the user confirms a restart for a changed language, so it
	/// runs once this dialog has closed.
	/// </summary>
	public event EventHandler<EventArgs> RestartNeeded;
	public event EventHandler<EventArgs> RegenerateThumbnailsNeeded;

	/// <summary>
	/// Value ranges are set in code; OnLoad raises a maximum above 1000 when a stored value exceeds
	/// it, so assigning Value does not throw.
	/// </summary>
	public PreferencesForm() {
		InitializeComponent();
		thumbCountNumber.Minimum = thumbWidthNumber.Minimum = Decimal.One;
		searchHistoryNumber.Minimum = Decimal.Zero;
		thumbCountNumber.Maximum = thumbWidthNumber.Maximum = searchHistoryNumber.Maximum = 1000;
		Load += LoadOnce;
		Shown += ShownOnce;
		categoryList.SelectedIndexChanged += SwitchPane;
	}

	protected override void OnLoad(EventArgs e) {
		base.OnLoad(e);
		// Centres on the owner, so the dialog expects to be shown with one; Width already reflects
		// the size restored by LoadOnce.
		Location = new(Owner.Location.X + (Owner.Width - Width) / 2, Owner.Location.Y + (Owner.Height - Height) / 2);

		Settings settings = Settings.Default;
		// Stored types look like ".mp4, .avi" and are shown as "mp4 avi"; Commit turns them back
		// into the stored form.
		var fileTypesArray = settings.fileTypes.Split(',');
		for (int i = 0; i < fileTypesArray.Length; i++) {
			fileTypesArray[i] = fileTypesArray[i].Trim('.', ' ');
		}
		fileTypesText.Text = string.Join(" ", fileTypesArray);
		appButton.Text = settings.playbackApp;
		appArgsText.Text = settings.playbackAppArgs;
		// The language items exist by now because LoadOnce ran inside base.OnLoad.
		SelectValue(languageList, settings.culture);
		SetFont(fontButton, settings.font);
		decimal thumbCount = settings.thumbCount;
		decimal thumbWidth = settings.thumbWidth;
		if (thumbCountNumber.Maximum < thumbCount) {
			thumbCountNumber.Maximum = thumbCount;
		}
		if (thumbWidthNumber.Maximum < thumbWidth) {
			thumbWidthNumber.Maximum = thumbWidth;
		}
		thumbCountNumber.Value = thumbCount;
		thumbWidthNumber.Value = thumbWidth;
		// The checkbox shows the inverse of thumbTraditional.
		thumbFastCheckBox.Checked = !settings.thumbTraditional;
		decimal searchHistoryLimit = settings.searchHistoryLimit;
		if (searchHistoryNumber.Maximum < searchHistoryLimit) {
			searchHistoryNumber.Maximum = searchHistoryLimit;
		}
		searchHistoryNumber.Value = searchHistoryLimit;
	}

	/// <summary>
	/// Detaches itself so font, size, categories and languages are set up only once, even if Load
	/// is raised again.
	/// </summary>
	void LoadOnce(object sender, EventArgs e) {
		Load -= LoadOnce;
		Font = Owner.Font;
		Settings settings = Settings.Default;
		if (!settings.preferencesSize.IsEmpty) {
			Size = settings.preferencesSize;
		}
		// ShowDialog(owner, category) may already have filled the list; then its selection is
		// kept.
		if (categoryList.Items.Count is 0) {
			categoryList.Items.AddRange(GetNames(container.Controls));
			categoryList.SelectedIndex = 0;
		}
		// The leading empty entry stands for the system default and is the fallback chosen by
		// SelectValue.
		List<string> cultures = new() { string.Empty };
		cultures.AddRange(GetAvailableLanguage());
		languageList.Items.AddRange(cultures.ToArray());
	}
	/// <summary>
	/// Control handlers are attached only after the first show, so the values OnLoad assigns do not
	/// fire them.
	/// </summary>
	void ShownOnce(object sender, EventArgs e) {
		Shown -= ShownOnce;
		appButton.Click += SelectPlaybackApp;
		appButton.Paint += DrawPlaybackApp;
		appButton.TextChanged += (_, _) => {
			appArgsText.Enabled = !string.IsNullOrEmpty(appButton.Text);
		};
		resetAppButton.Click += (_, _) => {
			if (!string.IsNullOrEmpty(appButton.Text)) {
				appButton.Text = string.Empty;
			}
			else {
				Notice.Warn();
			}
		};
		languageList.DrawItem += DrawLanguageName;
		fontButton.Click += SelectFont;
		regenerateAllThumbnailsButton.Click += RegenerateAllThumbnails;
		okButton.Click += Commit;
		// Watches PropertyChanged during Commit; as Commit only assigns settings that differ, no
		// event means nothing changed and the user gets a warning.
		applyButton.Click += (_, args) => {
			bool changed = false;
			PropertyChangedEventHandler changeHandler = (_, _) => changed = true;
			Settings.Default.PropertyChanged += changeHandler;
			Commit(sender, args);
			Settings.Default.PropertyChanged -= changeHandler;
			if (!changed) {
				Notice.Warn();
			}
		};
	}
	protected override void OnFormClosed(FormClosedEventArgs e) {
		base.OnFormClosed(e);
		Settings.Default.preferencesSize = Size;
	}

	public DialogResult ShowDialog(IWin32Window owner, string category) {
		if (categoryList.Items.Count is 0) {
			categoryList.Items.AddRange(GetNames(container.Controls));
		}
		// An unknown category gives -1, which leaves every pane hidden.
		categoryList.SelectedIndex = categoryList.FindStringExact(category);
		return base.ShowDialog(owner);
	}

	void Commit(object sender, EventArgs e) {
		bool cultureChanged = false;
		Settings settings = Settings.Default;
		// Example: "mp4 .avi" splits into two items, gets a dot where missing and is stored as
		// ".mp4, .avi".
		var items = fileTypesText.Text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
		for (int i = 0; i < items.Length; i++) {
			if (items[i][0] != '.') {
				items[i] = '.' + items[i];
			}
		}
		var text = string.Join(", ", items);
		if (settings.fileTypes != text) {
			settings.fileTypes = text;
		}
		if (settings.playbackApp != appButton.Text) {
			settings.playbackApp = appButton.Text;
		}
		if (settings.playbackAppArgs != appArgsText.Text) {
			settings.playbackAppArgs = appArgsText.Text;
		}
		// The empty system-default entry is stored as an empty string.
		if (settings.culture != languageList.SelectedItem as string) {
			settings.culture = (string)languageList.SelectedItem;
			cultureChanged = true;
		}
		if (settings.font != fontButton.Font) {
			settings.font = fontButton.Font;
			Font = fontButton.Font;
		}
		int thumbCount = decimal.ToInt32(thumbCountNumber.Value);
		int thumbWidth = decimal.ToInt32(thumbWidthNumber.Value);
		if (settings.thumbCount != thumbCount) {
			settings.thumbCount = thumbCount;
		}
		if (settings.thumbWidth != thumbWidth) {
			settings.thumbWidth = thumbWidth;
		}
		// Equal values mean the two are out of sync, since the checkbox is the inverse of the
		// setting.
		if (settings.thumbTraditional == thumbFastCheckBox.Checked) {
			settings.thumbTraditional = !thumbFastCheckBox.Checked;
		}
		int searchHistoryLimit = decimal.ToInt32(searchHistoryNumber.Value);
		if (settings.searchHistoryLimit != searchHistoryLimit) {
			settings.searchHistoryLimit = searchHistoryLimit;
		}
		if (cultureChanged) {
			if (MessageBoxEx.Show(this, Resources.restartNow, Resources.confirm, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) is DialogResult.OK) {
				// The dialog ends first and the restart follows it: Mono does not close a window that a
				// modal dialog disables.
				DialogResult = DialogResult.OK;
				BeginInvoke(RestartNeeded, this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Only the pane whose index matches the selection is visible and enabled; SetChildIndex keeps
	/// the collection order, so list positions keep matching panes.
	/// </summary>
	void SwitchPane(object sender, EventArgs e) {
		int selectedIndex = categoryList.SelectedIndex;
		var controls = container.Controls;
		for (int i = 0; i < controls.Count; i++) {
			Control control = controls[i];
			control.Visible = control.Enabled = i == selectedIndex;
			controls.SetChildIndex(control, i);
		}
	}

	/// <summary>
	/// With no application chosen, a placeholder text is painted over the empty button.
	/// </summary>
	void DrawPlaybackApp(object sender, PaintEventArgs e) {
		if (string.IsNullOrEmpty(appButton.Text)) {
			TextRenderer.DrawText(e.Graphics, Resources.defaultApplication, appButton.Font, e.ClipRectangle, appButton.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
		}
	}

	/// <summary>
	/// Starts in the folder of the current application when there is one; Activate brings the
	/// preferences back to the front afterwards.
	/// </summary>
	void SelectPlaybackApp(object sender, EventArgs e) {
		using (var dialog = new CommonOpenFileDialog()) {
			dialog.IsFolderPicker = false;
			dialog.Multiselect = false;
			dialog.DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
			dialog.Filters.Add(new("Executable Files", ".exe"));
			if (!string.IsNullOrEmpty(appButton.Text)) {
				dialog.InitialDirectory = Path.GetDirectoryName(appButton.Text);
			}
			if (dialog.ShowDialog() == CommonFileDialogResult.Ok) {
				appButton.Text = dialog.FileNames.First();
			}
		}
		Activate();
	}

	/// <summary>
	/// Entries are culture names; the empty one is drawn as the system default, others by their
	/// display name.
	/// </summary>
	void DrawLanguageName(object sender, DrawItemEventArgs e) {
		e.DrawBackground();
		var item = languageList.Items[e.Index] as string;
		var text = string.IsNullOrEmpty(item) ? Resources.systemDefault : new CultureInfo(item).DisplayName;
		TextRenderer.DrawText(e.Graphics, text, e.Font, e.Bounds, e.ForeColor, TextFormatFlags.Default);
		e.DrawFocusRectangle();
	}

	void SelectFont(object sender, EventArgs e) {
		using (var dialog = new FontDialog()) {
			dialog.Font = fontButton.Font;
			dialog.FontMustExist = true;
			dialog.AllowVerticalFonts = false;
			dialog.ShowEffects = false;
			if (dialog.ShowDialog() is DialogResult.OK) {
				SetFont(fontButton, dialog.Font);
			}
		}
	}

	/// <summary>
	/// Only raises the event after the user confirms.
	/// </summary>
	void RegenerateAllThumbnails(object sender, EventArgs e) {
		var text = Resources.verifyProceed;
		if (MessageBoxEx.Show(this, text, Resources.confirm, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) is DialogResult.OK) {
			RegenerateThumbnailsNeeded(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Each pane's Name is the resource key for its caption, so captions follow pane order.
	/// </summary>
	static string[] GetNames(Control.ControlCollection controls) {
		string[] names = new string[controls.Count];
		ResourceManager resourceManager = Resources.ResourceManager;
		for (int i = 0; i < names.Length; i++) {
			names[i] = resourceManager.GetString(controls[i].Name);
		}
		return names;
	}

	/// <summary>
	/// A culture is listed only when a resource set for MainForm exists for that exact culture,
	/// without falling back to parents; the invariant culture is skipped.
	/// </summary>
	static List<string> GetAvailableLanguage() {
		List<string> cultures = new List<string>();
		ResourceManager rm = new ResourceManager(typeof(MainForm));
		foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.AllCultures)) {
			if (!culture.Equals(CultureInfo.InvariantCulture) && rm.GetResourceSet(culture, true, false) != null) {
				cultures.Add(culture.Name);
			}
		}
		return cultures;
	}

	static void SelectValue(ComboBox comboBox, string value) {
		int index = comboBox.FindStringExact(value);
		comboBox.SelectedIndex = index == -1 ? 0 : index;
	}

	/// <summary>
	/// A font named X at 9 points shows as "X, 9pt"; the button's own Font carries the chosen font
	/// for Commit.
	/// </summary>
	static void SetFont(Control control, Font font) {
		control.Font = font;
		control.Text = $"{font.Name}, {font.SizeInPoints}pt";
	}
}
