using System;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// バックグラウンドの処理の進み具合を表示するダイアログです。
	/// <see cref="Increment"/>、<see cref="Canceled"/>、<see cref="Close"/>はどのスレッドからも呼べます。
	/// キャンセルしてもダイアログは閉じず、処理が<see cref="Close"/>を呼ぶまで開いたままです。
	/// </summary>
	internal partial class ProgressForm : Form
	{
		private readonly int steps;
		private int count;
		private bool closeOnFinish = true;
		private bool finished;
		private volatile bool canceled;

		/// <param name="steps">処理の段階の数(0でも構いません)</param>
		public ProgressForm(int steps)
		{
			InitializeComponent();
			this.steps = steps;
			progressBar.Maximum = steps;
		}

		/// <summary>
		/// 利用者がキャンセルしたら<c>true</c>。
		/// </summary>
		public bool Canceled
		{
			get { return canceled; }
		}

		/// <summary>
		/// 1段階進めます。閉じる設定なら、最後の段階でダイアログを閉じます。
		/// </summary>
		public void Increment()
		{
			Post(() =>
			{
				count++;
				progressBar.Value = Math.Min(count, steps);
				if (closeOnFinish && steps <= count)
				{
					Finish();
				}
			});
		}

		/// <summary>
		/// ダイアログを閉じます。閉じた後や破棄した後に呼んでも何もしません。
		/// </summary>
		public new void Close()
		{
			Post(Finish);
		}

		/// <param name="closeOnFinish"><c>false</c>なら、最後の段階の後も<see cref="Close"/>まで開いたままです</param>
		public DialogResult ShowDialog(IWin32Window owner, bool closeOnFinish)
		{
			this.closeOnFinish = closeOnFinish;
			return ShowDialog(owner);
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Closing by the user only asks the worker to stop: callers read its results as soon
			// as ShowDialog returns.
			if (!finished)
			{
				e.Cancel = true;
				Cancel(this, EventArgs.Empty);
			}
			base.OnFormClosing(e);
		}

		private void Cancel(object sender, EventArgs e)
		{
			canceled = true;
			cancelButton.Enabled = false;
		}

		private void Finish()
		{
			if (!finished)
			{
				finished = true;
				// The dialog is always modal, and a result ends it even while another dialog has
				// disabled it: Mono drops a Close sent then, and the dialog would stay up for good.
				DialogResult = DialogResult.OK;
			}
		}

		/// <summary>
		/// UIスレッドで実行します。ハンドルがなくなった後の呼び出しは捨てます。
		/// </summary>
		private void Post(MethodInvoker method)
		{
			try
			{
				if (IsHandleCreated)
				{
					BeginInvoke(method);
				}
			}
			catch (InvalidOperationException)
			{
				// The handle was destroyed between the check and the call.
			}
		}
	}
}
