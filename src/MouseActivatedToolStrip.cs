/*
 * Tool strip that swallows WM_MOUSEACTIVATE, skipping default activation handling when a mouse
 * button is pressed on it.
 */
using System.Windows.Forms;

namespace Alledor
{
	class MouseActivatedToolStrip : ToolStrip
	{
		/// <summary>
		/// フォーカスを失わないようにしています。
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			const int WM_MOUSEACTIVATE = 0x0021;// マウスのボタンを押した時
			if (m.Msg != WM_MOUSEACTIVATE)
			{
				base.WndProc(ref m);
			}
		}
	}
}
