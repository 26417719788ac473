using System.Linq;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace Alledor
{
	/// <summary>
	/// 処理しなかったキーを <see cref="MainForm"/> に渡すペイン。フローティング中のペインでも
	/// メニューのショートカット、Ctrl+Tab、Ctrl+F が使えます。
	/// </summary>
	internal class CmdKeyDockContent : DockContent
	{
		private bool created;

		/// <summary>
		/// Mono はペインが別の親へ移るたび（レイアウトのリセットなど）にハンドルを作り直しますが、
		/// 子ウィンドウの重なり順は逆になる（一覧の上に状態表示のラベルが来る）ので、Controls の順に戻します。
		/// </summary>
		protected override void OnCreateControl()
		{
			base.OnCreateControl();
			if (created && NativeMethods.IsMono)
			{
				RestoreZOrder(this);
			}
			created = true;
		}

		private static void RestoreZOrder(Control control)
		{
			var children = new Control[control.Controls.Count];
			control.Controls.CopyTo(children, 0);
			for (int index = children.Length - 1; 0 <= index; --index)
			{
				children[index].BringToFront();
				RestoreZOrder(children[index]);
			}
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (base.ProcessCmdKey(ref msg, keyData))
			{
				return true;
			}
			// Mono registers a menu item's shortcut keys only if they are set before the item joins
			// its menu, which the designer code does the other way round, so the context menus of
			// the focused control and its parents are searched here; Windows has run them already.
			for (var control = NativeMethods.IsMono ? FromChildHandle(msg.HWnd) : null; control != null && control != this; control = control.Parent)
			{
				if (control.ContextMenuStrip?.Items.OfType<ToolStripMenuItem>().FirstOrDefault(item => item.ShortcutKeys == keyData && item.Enabled) is ToolStripMenuItem menuItem)
				{
					menuItem.PerformClick();
					return true;
				}
			}
			return DockPanel?.FindForm() is MainForm mainForm && mainForm.ProcessCmdKeyFromChildForm(msg, keyData);
		}
	}
}
