/*
 * Shows log messages in a read-only text box inside a dockable pane, one line per message, and
 * moves calls made on other threads onto the UI thread.
 */
using System;
using System.IO;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace Alledor
{
    internal partial class LogForm : CmdKeyDockContent
    {
        #region コンストラクタ

        public LogForm()
        {
            this.InitializeComponent();
        }
        #endregion コンストラクタ
        #region 関数

        /// <summary>
        /// Has an event handler's signature, so it can be subscribed to a message event; the
        /// message's Path becomes the line prefix.
        /// </summary>
        public void AppendText(object sender, MessageEventArgs e)
        {
            this.AppendText(e.Path, e.Text);
        }
        private void AppendText(string id, string text)
        {
            if (this.IsDisposed)
            {
                return;
            }

            // Trailing line breaks are cut so that exactly one newline ends each entry: id "a"
            // with text "done\r\n" gives "a: done" followed by one newline.
            string trimmedText = text.TrimEnd('\r', '\n');
            string comment = string.Format("{0}: {1}{2}", id, trimmedText, Environment.NewLine);

            MethodInvoker method = () =>
            {
                this.logText.AppendText(comment);
            };

            if (this.InvokeRequired)
            {
                try
                {
                    // BeginInvoke queues the append and returns without waiting for it.
                    this.BeginInvoke(method);
                }
                catch (InvalidOperationException)
                {
                    // The pane was closed after the check above.
                }
            }
            else
            {
                method();
            }
        }

        #endregion 関数
    }
}
