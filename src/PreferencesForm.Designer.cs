using System.ComponentModel;
using System.Windows.Forms;

namespace Alledor;

partial class PreferencesForm {
	IContainer components;
	ListBox categoryList;
	Button okButton;
	Button cancelButton;
	Button applyButton;
	Panel container;
	Panel general;
	Panel view;
	Panel thumbnails;
	GroupBox libraryGroup;
	Label fileTypesLabel;
	TextBox fileTypesText;
	GroupBox playbackGroup;
	Label appLabel;
	Button appButton;
	Button resetAppButton;
	Label appArgsLabel;
	TextBox appArgsText;
	Label languageLabel;
	ComboBox languageList;
	Label fontLabel;
	Button fontButton;
	GroupBox creationGroup;
	Label thumbCountLabel;
	NumericUpDown thumbCountNumber;
	Label thumbWidthLabel;
	NumericUpDown thumbWidthNumber;
	Label thumbWidthUnitLabel;
	CheckBox thumbFastCheckBox;
	Button regenerateAllThumbnailsButton;
	Panel privacy;
	Label searchHistoryLabel;
	NumericUpDown searchHistoryNumber;

	protected override void Dispose(bool disposing) {
		if (disposing && components != null) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	void InitializeComponent() {
		ComponentResourceManager resources = new ComponentResourceManager(typeof(PreferencesForm));
		categoryList = new ListBox();
		container = new Panel();
		general = new Panel();
		libraryGroup = new GroupBox();
		fileTypesText = new TextBox();
		fileTypesLabel = new Label();
		playbackGroup = new GroupBox();
		appButton = new Button();
		resetAppButton = new Button();
		appLabel = new Label();
		appArgsText = new TextBox();
		appArgsLabel = new Label();
		view = new Panel();
		languageList = new ComboBox();
		languageLabel = new Label();
		fontButton = new Button();
		fontLabel = new Label();
		thumbnails = new Panel();
		creationGroup = new GroupBox();
		thumbCountNumber = new NumericUpDown();
		thumbCountLabel = new Label();
		thumbWidthNumber = new NumericUpDown();
		thumbWidthLabel = new Label();
		thumbFastCheckBox = new CheckBox();
		thumbWidthUnitLabel = new Label();
		regenerateAllThumbnailsButton = new Button();
		privacy = new Panel();
		searchHistoryNumber = new NumericUpDown();
		searchHistoryLabel = new Label();
		okButton = new Button();
		cancelButton = new Button();
		applyButton = new Button();
		container.SuspendLayout();
		general.SuspendLayout();
		libraryGroup.SuspendLayout();
		playbackGroup.SuspendLayout();
		view.SuspendLayout();
		thumbnails.SuspendLayout();
		creationGroup.SuspendLayout();
		((ISupportInitialize)thumbCountNumber).BeginInit();
		((ISupportInitialize)thumbWidthNumber).BeginInit();
		privacy.SuspendLayout();
		((ISupportInitialize)searchHistoryNumber).BeginInit();
		SuspendLayout();
		// 
		// categoryList
		// 
		resources.ApplyResources(categoryList, "categoryList");
		categoryList.Name = "categoryList";
		// 
		// container
		// 
		resources.ApplyResources(container, "container");
		container.Controls.Add(general);
		container.Controls.Add(view);
		container.Controls.Add(thumbnails);
		container.Controls.Add(privacy);
		container.Name = "container";
		// 
		// general
		// 
		general.Controls.Add(libraryGroup);
		general.Controls.Add(playbackGroup);
		resources.ApplyResources(general, "general");
		general.Name = "general";
		// 
		// libraryGroup
		// 
		resources.ApplyResources(libraryGroup, "libraryGroup");
		libraryGroup.Controls.Add(fileTypesText);
		libraryGroup.Controls.Add(fileTypesLabel);
		libraryGroup.Name = "libraryGroup";
		libraryGroup.TabStop = false;
		// 
		// fileTypesText
		// 
		resources.ApplyResources(fileTypesText, "fileTypesText");
		fileTypesText.Name = "fileTypesText";
		// 
		// fileTypesLabel
		// 
		resources.ApplyResources(fileTypesLabel, "fileTypesLabel");
		fileTypesLabel.Name = "fileTypesLabel";
		// 
		// playbackGroup
		// 
		resources.ApplyResources(playbackGroup, "playbackGroup");
		playbackGroup.Controls.Add(appButton);
		playbackGroup.Controls.Add(resetAppButton);
		playbackGroup.Controls.Add(appLabel);
		playbackGroup.Controls.Add(appArgsText);
		playbackGroup.Controls.Add(appArgsLabel);
		playbackGroup.Name = "playbackGroup";
		playbackGroup.TabStop = false;
		// 
		// appButton
		// 
		resources.ApplyResources(appButton, "appButton");
		appButton.AutoEllipsis = true;
		appButton.Name = "appButton";
		appButton.UseVisualStyleBackColor = true;
		// 
		// resetAppButton
		// 
		resources.ApplyResources(resetAppButton, "resetAppButton");
		resetAppButton.Name = "resetAppButton";
		resetAppButton.UseVisualStyleBackColor = true;
		// 
		// appLabel
		// 
		resources.ApplyResources(appLabel, "appLabel");
		appLabel.Name = "appLabel";
		// 
		// appArgsText
		// 
		resources.ApplyResources(appArgsText, "appArgsText");
		appArgsText.Name = "appArgsText";
		// 
		// appArgsLabel
		// 
		resources.ApplyResources(appArgsLabel, "appArgsLabel");
		appArgsLabel.Name = "appArgsLabel";
		// 
		// view
		// 
		view.Controls.Add(languageList);
		view.Controls.Add(languageLabel);
		view.Controls.Add(fontButton);
		view.Controls.Add(fontLabel);
		resources.ApplyResources(view, "view");
		view.Name = "view";
		// 
		// languageList
		// 
		languageList.DrawMode = DrawMode.OwnerDrawFixed;
		languageList.DropDownStyle = ComboBoxStyle.DropDownList;
		resources.ApplyResources(languageList, "languageList");
		languageList.Name = "languageList";
		// 
		// languageLabel
		// 
		resources.ApplyResources(languageLabel, "languageLabel");
		languageLabel.Name = "languageLabel";
		// 
		// fontButton
		// 
		resources.ApplyResources(fontButton, "fontButton");
		fontButton.AutoEllipsis = true;
		fontButton.Name = "fontButton";
		fontButton.UseVisualStyleBackColor = true;
		// 
		// fontLabel
		// 
		resources.ApplyResources(fontLabel, "fontLabel");
		fontLabel.Name = "fontLabel";
		// 
		// thumbnails
		// 
		thumbnails.Controls.Add(creationGroup);
		thumbnails.Controls.Add(regenerateAllThumbnailsButton);
		resources.ApplyResources(thumbnails, "thumbnails");
		thumbnails.Name = "thumbnails";
		// 
		// creationGroup
		// 
		resources.ApplyResources(creationGroup, "creationGroup");
		creationGroup.Controls.Add(thumbCountNumber);
		creationGroup.Controls.Add(thumbCountLabel);
		creationGroup.Controls.Add(thumbWidthNumber);
		creationGroup.Controls.Add(thumbWidthLabel);
		creationGroup.Controls.Add(thumbFastCheckBox);
		creationGroup.Controls.Add(thumbWidthUnitLabel);
		creationGroup.Name = "creationGroup";
		creationGroup.TabStop = false;
		// 
		// thumbCountNumber
		// 
		resources.ApplyResources(thumbCountNumber, "thumbCountNumber");
		thumbCountNumber.Name = "thumbCountNumber";
		// 
		// thumbCountLabel
		// 
		resources.ApplyResources(thumbCountLabel, "thumbCountLabel");
		thumbCountLabel.Name = "thumbCountLabel";
		// 
		// thumbWidthNumber
		// 
		resources.ApplyResources(thumbWidthNumber, "thumbWidthNumber");
		thumbWidthNumber.Name = "thumbWidthNumber";
		// 
		// thumbWidthLabel
		// 
		resources.ApplyResources(thumbWidthLabel, "thumbWidthLabel");
		thumbWidthLabel.Name = "thumbWidthLabel";
		// 
		// thumbFastCheckBox
		// 
		resources.ApplyResources(thumbFastCheckBox, "thumbFastCheckBox");
		thumbFastCheckBox.Name = "thumbFastCheckBox";
		thumbFastCheckBox.UseVisualStyleBackColor = true;
		// 
		// thumbWidthUnitLabel
		// 
		resources.ApplyResources(thumbWidthUnitLabel, "thumbWidthUnitLabel");
		thumbWidthUnitLabel.Name = "thumbWidthUnitLabel";
		// 
		// regenerateAllThumbnailsButton
		// 
		resources.ApplyResources(regenerateAllThumbnailsButton, "regenerateAllThumbnailsButton");
		regenerateAllThumbnailsButton.Name = "regenerateAllThumbnailsButton";
		regenerateAllThumbnailsButton.UseVisualStyleBackColor = true;
		// 
		// privacy
		// 
		privacy.Controls.Add(searchHistoryNumber);
		privacy.Controls.Add(searchHistoryLabel);
		resources.ApplyResources(privacy, "privacy");
		privacy.Name = "privacy";
		// 
		// searchHistoryNumber
		// 
		resources.ApplyResources(searchHistoryNumber, "searchHistoryNumber");
		searchHistoryNumber.Name = "searchHistoryNumber";
		// 
		// searchHistoryLabel
		// 
		resources.ApplyResources(searchHistoryLabel, "searchHistoryLabel");
		searchHistoryLabel.Name = "searchHistoryLabel";
		// 
		// okButton
		// 
		resources.ApplyResources(okButton, "okButton");
		okButton.DialogResult = DialogResult.OK;
		okButton.Name = "okButton";
		okButton.UseVisualStyleBackColor = true;
		// 
		// cancelButton
		// 
		resources.ApplyResources(cancelButton, "cancelButton");
		cancelButton.DialogResult = DialogResult.Cancel;
		cancelButton.Name = "cancelButton";
		cancelButton.UseVisualStyleBackColor = true;
		// 
		// applyButton
		// 
		resources.ApplyResources(applyButton, "applyButton");
		applyButton.Name = "applyButton";
		applyButton.UseVisualStyleBackColor = true;
		// 
		// PreferencesForm
		// 
		AcceptButton = okButton;
		resources.ApplyResources(this, "$this");
		AutoScaleMode = AutoScaleMode.Font;
		CancelButton = cancelButton;
		Controls.Add(categoryList);
		Controls.Add(container);
		Controls.Add(okButton);
		Controls.Add(cancelButton);
		Controls.Add(applyButton);
		MaximizeBox = false;
		MinimizeBox = false;
		Name = "PreferencesForm";
		ShowIcon = false;
		ShowInTaskbar = false;
		container.ResumeLayout(false);
		general.ResumeLayout(false);
		libraryGroup.ResumeLayout(false);
		libraryGroup.PerformLayout();
		playbackGroup.ResumeLayout(false);
		playbackGroup.PerformLayout();
		view.ResumeLayout(false);
		view.PerformLayout();
		thumbnails.ResumeLayout(false);
		thumbnails.PerformLayout();
		creationGroup.ResumeLayout(false);
		creationGroup.PerformLayout();
		((ISupportInitialize)thumbCountNumber).EndInit();
		((ISupportInitialize)thumbWidthNumber).EndInit();
		privacy.ResumeLayout(false);
		privacy.PerformLayout();
		((ISupportInitialize)searchHistoryNumber).EndInit();
		ResumeLayout(false);
		PerformLayout();
	}
}
