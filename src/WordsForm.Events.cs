/*
 * Wires up the words panel's events and computes its word list off the UI thread. New source rows,
 * filter edits, column edits and becoming visible all lead to UpdateList. UpdateList snapshots the
 * rows, scans them on a task with GetWords, counts each distinct word, and posts the sorted result
 * back through BeginInvoke. Each new update cancels the one before it, so only the latest result
 * is shown. Activating a word raises FilterActivate, with the word optionally wrapped in a
 * stricter pattern.
 */
using System;
using System.Collections.Generic;
using Linq = System.Linq;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using Regex = System.Text.RegularExpressions.Regex;
using RegexOptions = System.Text.RegularExpressions.RegexOptions;
using Match = System.Text.RegularExpressions.Match;
using System.ComponentModel;
using System.Web;
using System.Collections.Specialized;
using System.Threading.Tasks;
using CancellationTokenSource = System.Threading.CancellationTokenSource;
using CancellationToken = System.Threading.CancellationToken;
using System.Threading;
using System.Globalization;
using Path = System.IO.Path;
using System.Text;
using Encoding = System.Text.Encoding;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Linq;

namespace Alledor
{
	partial class WordsForm
	{
		/// <summary>
		/// リストアイテムが選択された時に発生する<see cref="TextEventArgs"/>を使用する<see cref="EventHandler{TEventArgs}"/>
		/// </summary>
		public event EventHandler<TextEventArgs>? FilterActivate;

		/// <summary>
		/// 表示された時に各コントロールのイベントハンドラーを登録します。
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1")]
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "2")]
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			editMenuItem.Click += EditColumn;
			copyMenuItem.Click += Copy;
			// Right clicks on the header or on the bare panel both open the header menu for
			// editing columns.
			header.MouseClick += Header_MouseClick;
			panel.MouseClick += (sender, _e) => Header_MouseClick(sender, _e);
			panel.Paint += (sender, _e) =>
			{
				// When the first child is hidden, the panel paints a prompt to choose columns.
				// UpdateColumns hides every child when no column is configured.
				if (!panel.Controls[0].Visible)
				{
					TextRenderer.DrawText(_e.Graphics, Properties.Resources.columnsExpected, Font, panel.ClientRectangle, ForeColor,
						TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
				}
			};
			wordList.ItemActivate += ActivateItem;
			searchText.TextChanged += SetCondition;
		}

		/// <summary>
		/// <see cref="Form.Visible"/>プロパティが変更された時、<see cref="UpdateList"/>を呼び出します。
		/// </summary>
		/// <seealso cref="UpdateList"/>
		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			if (Visible)
			{
				// Becoming visible catches up with rows or filters that changed while the panel
				// was hidden.
				UpdateList();
			}
		}

		/// <summary>
		/// 親<see cref="Control"/>の<see cref="Font"/>プロパティが変更された時、各コントロールのフォントを更新します。
		/// </summary>
		protected override void OnParentFontChanged(EventArgs e)
		{
			base.OnParentFontChanged(e);
			SuspendLayout();
			toolBar.Font = Font;
			toolBar.Width = 0;
			ResumeLayout();
			headerContextMenu.Font = Font;
			contextMenu.Font = Font;
			searchText.Font = Font;
			statusLabel.Font = Font;
		}

		/// <summary>
		/// 選択された行をソースにするために、<see cref="DataRowsEventArgs"/>を使用する<see cref="EventHandler{TEventArgs}"/>を処理します。
		/// </summary>
		/// <param name="sender">使われていない</param>
		public void SetContents(object sender, DataRowsEventArgs e)
		{
			// Incoming rows are ignored while the stop button is checked or this panel has focus,
			// so the list does not change under the user.
			if (!stopUpdateButton.Checked && !ContainsFocus)
			{
				// UpdateList takes a single snapshot of this field, so a running update keeps the
				// rows it started with.
				Interlocked.Exchange(ref rootRows!, e.Rows);
				if (Visible)
				{
					UpdateList();
				}
			}
		}

		/// <summary>
		/// フィルターを更新します。
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		void SetCondition(object? sender, EventArgs e)
		{
			try
			{
				string filter = searchText.Text.Trim();
				Predicate<string> newCondition;
				if (string.IsNullOrEmpty(filter))
				{
					newCondition = str => true;
				}
				else
				{
					// Text that Filter.RegexWord recognises becomes a regex built from the matched
					// part. Any other text becomes a plain substring test. Both ignore case.
					Match match = Filter.RegexWord.Match(filter);
					if (match.Success)
					{
						string pattern = match.Value;
						RegexOptions options = caseSensitivity == StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
						// Reuses the word regex timeout, so a costly filter pattern times out
						// during GetWords.
						Regex regex = new Regex(pattern, options, analysisRegex.MatchTimeout);
						newCondition = str => regex.IsMatch(str);
					}
					else
					{
						newCondition = str => str.IndexOf(filter, caseSensitivity) != -1;
					}
				}
				Interlocked.Exchange(ref condition!, newCondition);
				UpdateList();
			}
			catch (ArgumentException ex)
			{
				// An invalid pattern lands here. The error message replaces the list, and the null
				// condition makes UpdateList return early until a valid filter is entered.
				statusLabel.Text = ex.Message;
				wordList.Visible = false;
				Interlocked.Exchange(ref condition!, null);
			}
		}

		/// <summary>
		/// 単語リストのコンテンツを更新します。
		/// </summary>
		void UpdateList()
		{
			if (condition is null)
			{
				return;
			}
			var rows = rootRows;
			// The token source is also passed as the task state, so a later call can reach it
			// through AsyncState and cancel it.
			CancellationTokenSource tokenSource = new CancellationTokenSource();
			Task task = new Task(_tokenSource =>
			{
				KeyValuePair<string, int>[]? results = null;
				string? status = null;
				CancellationToken token = ((CancellationTokenSource)_tokenSource!).Token;
				if (0 < rows.Count)
				{
					try
					{
						List<string> words = GetWords(rows);
						token.ThrowIfCancellationRequested();// Add()による重い処理のため
						// Counts each distinct word and orders the results by count, highest
						// first. For example, [a, b, a] gives [(a,2), (b,1)].
						var query = words.GroupBy(word => word).ToDictionary(group => group.Key, group => group.Count()).OrderByDescending(item => item.Value);
						results = query.ToArray();
						if (results.Length == 0)
						{
							status = Properties.Resources.noMatch;
						}
					}
					catch (TimeoutException ex)
					{
						// A match that exceeds the regex timeout surfaces as TimeoutException, and
						// its message becomes the status.
						status = ex.Message;
					}
				}
				else
				{
					status = Properties.Resources.selectFiles;
				}
				// The task's own token is thrown here, so a cancelled task ends as Canceled and
				// the OnlyOnFaulted continuation skips it.
				token.ThrowIfCancellationRequested();
				if (!IsDisposed)
				{
					BeginInvoke((MethodInvoker)(() =>
					{
						// Checked again on the UI thread, because a newer update may have
						// cancelled this one after the result was posted.
						if (token.IsCancellationRequested || !Visible)
						{
							return;
						}
						if (status != null)
						{
							statusLabel.Text = status;
							wordList.Visible = false;
						}
						else
						{
							wordList.BeginUpdate();
							wordList.DataSource = results;// items.Add()だと重いため
							wordList.EndUpdate();
							wordList.Visible = true;
						}
					}));
				}
			}, tokenSource, tokenSource.Token);
			task.ContinueWith(CustomException.ShowException, this, TaskContinuationOptions.OnlyOnFaulted);
			// Disposes the source once the task ends in any state. A later Cancel may then hit a
			// disposed source, which the catch below ignores.
			task.ContinueWith((_task) => tokenSource.Dispose());
			task.Start();
			// The new task is published after it starts. The previous task, if still running, is
			// then cancelled through its token source.
			Task? oldTask = Interlocked.Exchange(ref updatingTask, task);
			if (oldTask is not null && !oldTask.IsCompleted)
			{
				var oldTokenSource = (CancellationTokenSource)oldTask.AsyncState!;
				try
				{
					oldTokenSource.Cancel();
				}
				catch (ObjectDisposedException)
				{
					// The task ended meanwhile and its source was disposed.
				}
			}
		}

		/// <summary>
		/// 単語リストのコンテンツを生成します。
		/// </summary>
		/// <param name="rows">対象とする行</param>
		List<string> GetWords(IEnumerable<DataRow> rows)
		{
			DataColumnTracer[] columns = this.columns;
			// Reads columns and condition once, so a concurrent swap cannot mix old and new
			// settings within one scan.
			Predicate<string> condition = this.condition!;
			List<string> words = new();
			foreach (DataRow row in rows)
			{
				try
				{
					foreach (DataColumnTracer trace in columns)
					{
						object? target = ConcurrentDataRow.GetData<object>(row, trace);
						if (target != null)
						{
							// Every regex match in a cell's text is a candidate word. Duplicates
							// are kept so they can be counted.
							for (Match match = analysisRegex!.Match(target.ToString()!); match.Success; match = match.NextMatch())
							{
								string word = match.Value;
								if (condition(word))
								{
									words.Add(word);
								}
							}
						}
					}
				}
				catch (RowNotInTableException)// 行を処理している間にキーワード・情報ビューで行が削除された
				{
				}
				catch (DeletedRowInaccessibleException)// ビジーウェイト中にキーワードビューで値が削除された
				{
				}
			}
			return words;
		}

		/// <summary>
		/// 単語を親マネージャーに渡します。
		/// </summary>
		void ActivateItem(object? sender, TextEventArgs e)
		{
			string filter = e.Text;
			// The key is the category run of the first configured pattern that matches the word.
			// If the pattern has no such run, the whole pattern is used as the key.
			if (strictfilter)
			{
				foreach (string pattern in patterns)
				{
					if (Regex.IsMatch(e.Text, pattern))
					{
						Match match = categoryRegex.Match(pattern);
						string key = match.Success ? match.Value : pattern;
						// Bounds the word by a character outside its category or by the start or end
						// of the value. For a key "\p{L}" and the word "abc", this gives
						// "/(^|[^\p{L}])abc([^\p{L}]|$)/".
						filter = string.Format(System.Globalization.CultureInfo.CurrentCulture, "/(^|[^{0}]){1}([^{2}]|$)/", key, e.Text, key);
						break;
					}
				}
			}
			// Raised without a null check, so a handler must be attached before any word is
			// activated.
			FilterActivate!(this, new TextEventArgs(filter));
		}

		/// <summary>
		/// 選択された文字列をクリップボードにコピーします。
		/// </summary>
		void Copy(object? sender, EventArgs e)
		{
			object? obj = wordList.SelectedItem;
			if (Notice.IsNull(obj))
			{
				return;
			}
			KeyValuePair<string, int> item = (KeyValuePair<string, int>)obj!;
			string target = item.Key;
			try
			{
				// The second argument keeps the text on the clipboard after the application exits.
				// A busy clipboard raises ExternalException.
				Clipboard.SetDataObject(target, true);
			}
			catch (System.Runtime.InteropServices.ExternalException ex)
			{
				MessageBoxEx.Show(this, ex, Properties.Resources.failedToCopyToClipboard);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "sender")]
		void ContextMenu_Opening(object? sender, CancelEventArgs e)
		{
			if (wordList.SelectedItem is null)
			{
				e.Cancel = true;
			}
		}

		/// <summary>
		/// マウスボタンでコンテキストメニューを表示します。
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
		void Header_MouseClick(object? sender, MouseEventArgs e)
		{
			if (e.Button.HasFlag(MouseButtons.Right))
			{
				// The menu opens at the click position relative to the clicked control, either the
				// header or the panel.
				headerContextMenu.Show((Control)sender!, e.Location);
			}
		}

		/// <summary>
		/// リストで表示する列をリクエストします。
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
		[SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
		void EditColumn(object? sender, EventArgs e)
		{
			StringCollection columnNames = Properties.Settings.Default.wordsColumns;
			// The {0} placeholder takes a name, which then matches only as a whole line apart from
			// spaces and a trailing carriage return.
			string columnFormat = @"(?<=^ *){0}(?= *\r?$)";
			using (TextAreaForm form = new TextAreaForm(Properties.Resources.chooseColumns, columnNames, columnFormat))
			{
				if (form.ShowDialog(this) == DialogResult.OK)
				{
					if (form.Modified)
					{
						string[] resultLines = form.Lines;
						columnNames.Clear();
						columnNames.AddRange(resultLines);
						UpdateColumns(resultLines);
						UpdateList();
					}
				}
			}
		}

		/// <summary>
		/// 表示している列を更新します。
		/// </summary>
		/// <param name="columnNames">対象とする列列挙</param>
		/// <seealso cref="Init"/>
		void UpdateColumns(System.Collections.ICollection columnNames)
		{
			List<string> viewNames = new List<string>(columnNames.Count);
			List<DataColumnTracer> traces = new List<DataColumnTracer>(columnNames.Count);
			foreach (var item in columnNames)
			{
				string name = ((string)item).Trim();
				// Blank lines and lines starting with ';' are neither shown nor traced.
				if (name == "" || name[0] == ';')
				{// コメント
					continue;
				}
				if (!Config.Aliases.TryGetValue(name, out var alias))
				{
					alias = name;
				}
				viewNames.Add(alias);
				// A name for which Create returns null still appears in the header but adds no
				// column to scan.
				DataColumnTracer? trace = DataColumnTracer.Create(this.relations, name);
				if (trace != null)
				{
					traces.Add(trace);
				}
			}

			{
				header.Text = string.Join("/", viewNames);
				Interlocked.Exchange(ref columns!, traces.ToArray());
			}
			{
				// Children are shown only if at least one name remains, so a list holding only
				// comments hides them all.
				bool display = 0 < viewNames.Count;
				panel.SuspendLayout();
				foreach (Control control in panel.Controls)
				{
					control.Visible = display;
				}
				panel.ResumeLayout();
			}
		}
	}
}
