/*
 * Error and message dialogs are built from exceptions, string builders or line lists, and every
 * overload funnels into the five-argument Show, which runs MessageBox on the owner's UI thread
 * when needed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace Alledor
{
    static class MessageBoxEx
    {
        public static void Show(Control owner, ExternalException e, string caption)
        {
            string message;
            // When the error code matches a named COMErrorCode member, that name is appended;
            // -2147467259 formats as "0x80004005", since X prints the negative value's
            // two's-complement bits.
            if (Enum.IsDefined(typeof(COMErrorCode), e.ErrorCode))
            {
                message = string.Format("{0} (code: 0x{1:X} / {2})", e.Message, e.ErrorCode, (COMErrorCode)e.ErrorCode);
            }
            else
            {
                message = string.Format("{0} (code: 0x{1:X})", e.Message, e.ErrorCode);
            }

            Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Show(Control owner, Exception e)
        {
            // Walks up the Parent links to the nearest enclosing Form, whose Text is inserted into
            // the caption.
            Control c = owner;
            while (!(c is Form))
            {
                c = c.Parent;
            }
            string caption = string.Format(Properties.Resources.problemWith, c.Text);
            Show(owner, e.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public static void Show(Control owner, Exception e, string caption) => Show(owner, e.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);

        public static void Show(Control owner, StringBuilder sb, string caption, MessageBoxIcon icon) => Show(owner, sb.ToString(), caption, MessageBoxButtons.OK, icon);

        public static void Show(Control owner, IEnumerable<string> lines, string caption, MessageBoxIcon icon) => Show(owner, string.Join(Environment.NewLine, lines), caption, MessageBoxButtons.OK, icon);

        public static void Show(Control owner, string text, string caption, MessageBoxIcon icon) => Show(owner, text, caption, MessageBoxButtons.OK, icon);

        public static DialogResult Show(Control owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Func<DialogResult> f = () =>
                MessageBox.Show(text, caption, buttons, icon, MessageBoxDefaultButton.Button1, 0);

            // Called from another thread, Invoke marshals the dialog onto the owner's thread and
            // blocks until it closes; a null or disposed owner shows it directly on the calling
            // thread.
            return (owner is null || owner.IsDisposed || !owner.InvokeRequired) ?
                f() :
                    (DialogResult)owner.Invoke(f);
        }
    }
}
