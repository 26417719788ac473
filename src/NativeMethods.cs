using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Alledor
{
	/// <summary>
	/// プログラムが呼び出すネイティブ関数と定数。
	/// </summary>
	internal static class NativeMethods
	{
		public const int SW_RESTORE = 9;

		/// <summary>
		/// Mono で動いているとき <c>true</c>。
		/// </summary>
		public static readonly bool IsMono = Type.GetType("Mono.Runtime") != null;

		/// <summary>
		/// ファイルやフォルダーを既定のアプリケーションで開く起動情報。Mono はデスクトップのオープナーを
		/// 自分では起動しないので、xdg-open に渡します。
		/// </summary>
		public static ProcessStartInfo ShellOpen(string path) =>
			IsMono ? new ProcessStartInfo("xdg-open", $"\"{path}\"") : new ProcessStartInfo(path);

		/// <summary>
		/// ウィンドウメッセージ。
		/// </summary>
		public static class WM
		{
			// A const, because ThumbnailsListView uses it as a case label.
			public const int PAINT = 0x000F;
		}

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool IsIconic(HandleRef hWnd);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool ShowWindowAsync(HandleRef hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetForegroundWindow(HandleRef hWnd);

		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		public static extern IntPtr SendMessage(HandleRef hWnd, int msg, IntPtr wParam, IntPtr lParam);

		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		public static extern int StrCmpLogicalW(string psz1, string psz2);

		// PreserveSig = false turns a failed HRESULT into an exception.
		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
		[return: MarshalAs(UnmanagedType.Interface)]
		public static extern object SHCreateItemFromParsingName(string pszPath, IBindCtx pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid);

		/// <summary>
		/// 動画から等間隔に count 枚のフレームを幅 width の画像として outputDirectory に書き出し、HRESULT を返します。
		/// </summary>
		[DllImport("ThumbnailReader.dll", CharSet = CharSet.Unicode)]
		public static extern int ThumbnailReader_Read(string path, double duration, int count, int width, int timeout, string outputDirectory);
	}
}
