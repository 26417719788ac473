using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// 進捗を値と最大値で表示する<see cref="ProgressBar"/>を載せた<see cref="ToolStripControlHost"/>。
	/// </summary>
	[DebuggerDisplay("{Value}/{Maximum}")]
	class ToolStripTextProgressBar : ToolStripControlHost
	{
		readonly ProgressBar host;

		/// <summary>
		/// 現在の進行状況を示す値を取得します。
		/// </summary>
		public int Value { get { return host.Value; } }

		/// <summary>
		/// 進行状況の最大値を示す値を取得または設定します。
		/// </summary>
		public int Maximum { get { return host.Maximum; } set { host.Maximum = value; } }

		/// <summary>
		/// すべての処理が完了したかどうかを示す値を取得します。
		/// </summary>
		public bool IsCompleted { get { return host.Maximum <= host.Value; } }

		/// <summary>
		/// <see cref="PerformStep"/> メソッド呼び出し時における、<see cref="Value" /> プロパティの増加量を取得または設定します。
		/// </summary>
		public int Step { get { return host.Step; } set { host.Step = value; } }

		/// <summary>
		/// 進行状況バーの動作を示す値を取得または設定します。
		/// </summary>
		public ProgressBarStyle Style { get { return host.Style; } set { host.Style = value; } }

		/// <summary>
		/// 新しいインスタンスを初期化します。
		/// </summary>
		public ToolStripTextProgressBar() : base(new TextProgressBar())
		{
			host = (ProgressBar)Control;
			Margin = new Padding(1, 3, 1, 3);
		}

		/// <summary>
		/// その値を<see cref="Maximum"/>に加算して、<see cref="Visible"/>プロパティを<c>true</c>をセットします。
		/// </summary>
		/// <param name="amount">足す値</param>
		public void AddToMaximum(int amount)
		{
			var owner = Owner;
			if (owner == null || owner.IsDisposed)
			{
				return;
			}
			MethodInvoker lambda = () =>
			{
				// Maximum may shrink, so visibility is based on the new state rather than on the
				// sign of amount.
				host.Maximum += amount;
				// Maximum変更で減る場合も考慮
				if (!IsCompleted)
				{
					Visible = true;
				}
			};
			// Marshals to the UI thread, since it may be called from worker threads.
			if (owner.InvokeRequired)
			{
				owner.BeginInvoke(lambda);
			}
			else
			{
				lambda();
			}
		}

		/// <inheritdoc cref="ProgressBar.PerformStep"/>
		/// <remarks>値が上がって、<see cref="Maximum"/>に足りた場合に<see cref="Visible"/>プロパティが<c>false</c>をセットし、<see cref="Value"/>プロパティを<c>0</c>にセットして、<see cref="Maximum"/>プロパティを<c>0</c>にセットします。</remarks>
		/// <seealso cref="AddToMaximum"/>
		public void PerformStep()
		{
			Control? owner = Owner;
			if (owner == null || owner.IsDisposed)
			{
				return;
			}
			MethodInvoker lambda = () =>
			{
				host.PerformStep();
				// Once Value reaches Maximum, both are reset to 0 so that the next batch starts
				// from an empty bar.
				if (IsCompleted)
				{
					Visible = false;
					host.Value = 0;
					host.Maximum = 0;
				}
			};
			if (owner.InvokeRequired)
			{
				owner.BeginInvoke(lambda);
			}
			else
			{
				lambda();
			}
		}
	}
}
