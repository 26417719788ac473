/*
 * Single-line text dialog: shows a title and initial text, then exposes the edited text through
 * Content.
 */
using System;
using System.Windows.Forms;

namespace Alledor {
    partial class TextLineForm: Form {
        public string Content => this.contentText.Text;

        public TextLineForm(string title, string content) {
            InitializeComponent();
            this.Text = title;
            this.contentText.Text = content;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // Takes the owner's font on load, so the dialog must be shown with an owner.
            this.Font = this.Owner.Font;
        }
    }
}
