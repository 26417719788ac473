using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// クリップボードのテキストを UI スレッドのタイマーで調べ、変わった時に知らせます。
	/// </summary>
	internal sealed class ClipboardWatcher : IDisposable
	{
		/// <summary>
		/// 調べる間隔 (ミリ秒)。
		/// </summary>
		private const int Interval = 500;

		private readonly Control owner;
		private readonly Timer timer;

		/// <summary>
		/// 前回調べた時のテキスト。
		/// </summary>
		private string text;

		/// <summary>
		/// クリップボードのテキストが空でない別のテキストに変わった時に、UI スレッドで発生します。
		/// </summary>
		public event EventHandler<TextEventArgs> ClipboardChanged;

		/// <summary>
		/// 作成時のテキストは変更とみなしません。<paramref name="owner"/> の UI スレッドで作成してください。
		/// </summary>
		/// <param name="owner">イベントの送信元になるコントロール。</param>
		public ClipboardWatcher(Control owner)
		{
			this.owner = owner;
			text = GetText();
			timer = new Timer { Interval = Interval };
			timer.Tick += Timer_Tick;
			timer.Start();
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			string newText = GetText();
			if (newText == text)
			{
				return;
			}
			text = newText;
			if (!string.IsNullOrEmpty(newText))
			{
				ClipboardChanged?.Invoke(owner, new TextEventArgs(newText));
			}
		}

		/// <summary>
		/// 他のアプリケーションがクリップボードを開いている時は、前回のテキストを返して次の回に調べ直します。
		/// </summary>
		private string GetText()
		{
			try
			{
				return Clipboard.GetText();
			}
			// Mono throws other exceptions for an owner whose data it can't read.
			catch (Exception e) when (e is ExternalException || NativeMethods.IsMono)
			{
				return text;
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}
}
