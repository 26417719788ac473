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
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (base.ProcessCmdKey(ref msg, keyData))
			{
				return true;
			}
			return DockPanel?.FindForm() is MainForm mainForm && mainForm.ProcessCmdKeyFromChildForm(msg, keyData);
		}
	}
}
