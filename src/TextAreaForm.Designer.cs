using System.ComponentModel;
using System.Windows.Forms;

namespace Alledor {
partial class TextAreaForm {
	private IContainer components = null;
	private TextBox contentText;
	private Button okButton;
	private Button cancelButton;
	private Button applyButton;

	private void InitializeComponent() {
		var resources = new ComponentResourceManager(typeof(TextAreaForm));
		this.contentText = new TextBox();
		this.okButton = new Button();
		this.cancelButton = new Button();
		this.applyButton = new Button();
		this.SuspendLayout();
		//
		// contentText
		//
		this.contentText.AcceptsReturn = true;
		resources.ApplyResources(this.contentText, "contentText");
		this.contentText.Name = "contentText";

		//
		// okButton
		//
		resources.ApplyResources(this.okButton, "okButton");
		this.okButton.DialogResult = DialogResult.OK;
		this.okButton.Name = "okButton";
		this.okButton.UseVisualStyleBackColor = true;

		//
		// cancelButton
		//
		resources.ApplyResources(this.cancelButton, "cancelButton");
		this.cancelButton.DialogResult = DialogResult.Cancel;
		this.cancelButton.Name = "cancelButton";
		this.cancelButton.UseVisualStyleBackColor = true;

		//
		// applyButton
		//
		resources.ApplyResources(this.applyButton, "applyButton");
		this.applyButton.Name = "applyButton";
		this.applyButton.UseVisualStyleBackColor = true;

		//
		// TextAreaForm
		//
		this.AcceptButton = this.okButton;
		resources.ApplyResources(this, "$this");
		this.AutoScaleMode = AutoScaleMode.Font;
		this.CancelButton = this.cancelButton;
		this.Controls.Add(this.contentText);
		this.Controls.Add(this.okButton);
		this.Controls.Add(this.cancelButton);
		this.Controls.Add(this.applyButton);
		this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.Name = "TextAreaForm";
		this.ShowInTaskbar = false;
		this.ResumeLayout(false);
		this.PerformLayout();
	}
}
} // namespace Alledor
