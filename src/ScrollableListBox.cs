using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// 水平方向のマウスホイール操作を、向きを反転した垂直方向の操作として親コントロールに転送する<see cref="CountListBox"/>。
	/// </summary>
	class ScrollableListBox : CountListBox
	{
		/// <summary>
		/// 新しいインスタンスを初期化します。
		/// </summary>
		public ScrollableListBox()
		{
		}

		[SuppressMessage("Microsoft.MSInternal", "CA908:AvoidTypesThatRequireJitCompilationInPrecompiledAssemblies")]
		protected override void WndProc(ref Message m)
		{
			const int WM_MOUSEWHEEL = 0x020A;
			const int WM_MOUSEHWHEEL = 0x020E;
			if (m.Msg == WM_MOUSEHWHEEL)
			{
				int wParam = (int)(long)m.WParam;
				// The high word of WParam holds the wheel delta, and the low word holds the key
				// state flags.
				int delta = wParam >> 16;
				int keyState = wParam & 0xFFFF;
				// Negates the delta, so a right tilt scrolls the parent as the wheel rotated
				// toward the user.
				int reversedWParam = ((~delta + 1) << 16) | (keyState);
				// The message goes to the parent, so Parent must be set before any horizontal
				// wheel message arrives.
				NativeMethods.SendMessage(new System.Runtime.InteropServices.HandleRef(this, Parent!.Handle), WM_MOUSEWHEEL, new IntPtr(reversedWParam), m.LParam);
				m.Result = IntPtr.Zero;
				// Handled here: the default procedure would pass the tilt on to the parent as well.
				return;
			}
			base.WndProc(ref m);
		}
	}
}
