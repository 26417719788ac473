/*
 * Edits text in a dialog, optionally as lines whose alias keys the constructor replaces with their
 * values through a format pattern, which Content reverses. Modified compares the text to the last
 * accepted baseline. If an Applied handler is attached, the Apply button raises it and resets the
 * baseline unless cancelled. Closing with OK also raises it with the closing args, so cancelling
 * keeps the form open.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Alledor {

internal partial class TextAreaForm : Form {

	private readonly string format;

	private string originalText;

	public event EventHandler<CancelEventArgs> Applied;

	public bool Modified {
		get { return !string.Equals(originalText, contentText.Text); }
	}

	public string Content {
		get {
			string content = contentText.Text;
			if (format != null) {
				foreach (var alias in Config.Aliases) {
					// The format's {0} receives the escaped alias value, so a format of "^{0}$"
					// with value "x.y" matches only whole lines equal to x.y; Multiline makes ^
					// and $ work per line.
					string pattern = string.Format(format, Regex.Escape(alias.Value));
					string replacement = alias.Key;
					content = Regex.Replace(content, pattern, replacement, RegexOptions.Multiline);
				}
			}
			return content;
		}
	}

	public string[] Lines {
		get {
			string content = Content;
			if (string.IsNullOrEmpty(content)) {
				return new string[0];
			} else {
				// CRLF is normalized to LF before splitting, so "a\r\nb" yields two lines; empty
				// content gives no lines rather than one empty line.
				return content.Replace("\r\n", "\n").Split('\n');
			}
		}
	}

	public TextAreaForm(string title, string content) {
		InitializeComponent();

		Text = title;
		contentText.Text = originalText = content;
	}

	public TextAreaForm(string title, IEnumerable lines, string format) {
		InitializeComponent();

		string content = string.Join(Environment.NewLine, lines.Cast<string>());
		foreach (var alias in Config.Aliases) {
			string pattern = string.Format(format, Regex.Escape(alias.Key));
			string replacement = alias.Value;
			content = Regex.Replace(content, pattern, replacement, RegexOptions.Multiline);
		}

		Text = title;
		contentText.Text = originalText = content;
		this.format = format;
	}

	protected override void OnLoad(EventArgs e) {
		base.OnLoad(e);
		Font = Owner.Font;
		contentText.SelectionStart = 0;
		// Owner must be set before showing, since its Font is read here.
		applyButton.Visible = Applied != null;
	}

	protected override void OnShown(EventArgs e) {
		base.OnShown(e);
		if (Applied == null) {
			return;
		}

		applyButton.Click += (_, __) => {
			var ce = new CancelEventArgs();
			Applied.Invoke(this, ce);
			if (!ce.Cancel) {
				originalText = contentText.Text;
			}
		};
	}

	protected override void OnFormClosing(FormClosingEventArgs e) {
		base.OnFormClosing(e);
		if (Applied != null && DialogResult == DialogResult.OK) {
			Applied(this, e);
		}
	}

	protected override void Dispose(bool disposing) {
		if (disposing && components != null) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}
}
} // namespace Alledor
