using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alledor.Properties;

namespace Alledor
{
	/// <summary>
	/// 編集するファイルを1行ずつ並べ、ファイル名とタグを編集して書き込むペインです。
	/// 書き込んだファイルは読み直して照合し、違いをセルのエラーとログに出します。
	/// </summary>
	internal partial class TagsForm : CmdKeyDockContent
	{
		private readonly DataTableHistory history;
		private DataTable table;
		private object editingValue;

		/// <summary>
		/// タグを書き込んだファイルのパスを通知します。
		/// </summary>
		public event EventHandler<PathsEventArgs> Changed;

		/// <summary>
		/// ファイル名を変えたファイルの新旧のパスを通知します。
		/// </summary>
		public event EventHandler<MovedEventArgs> Moved;

		/// <summary>
		/// ファイルごとの書き込みと照合の結果(ツールのエラー出力、照合で見つかった違い)を通知します。
		/// </summary>
		public event EventHandler<MessageEventArgs> Logged;

		public TagsForm()
		{
			InitializeComponent();
			// Columns are made in AddColumn, so the hidden path and format columns get none.
			dataGridView.AutoGenerateColumns = false;
			history = new DataTableHistory(dataGridView);
			Clear(this, EventArgs.Empty);

			writeButton.Click += Write;
			undoButton.Click += Undo;
			redoButton.Click += Redo;
			clearButton.Click += Clear;
			dataGridView.CellValueChanged += (sender, e) =>
			{
				// The row's edit is ended at once instead of when the row is left, so each changed
				// cell is one undo step. Mono also reports an edit that changed nothing.
				if (0 <= e.RowIndex && dataGridView.Rows[e.RowIndex].DataBoundItem is DataRowView view)
				{
					// Mono stores a cell left blank as "" where .NET stores DBNull, so passing
					// through a blank tag would count as a change; it is made DBNull again.
					var columnName = dataGridView.Columns[e.ColumnIndex].DataPropertyName;
					if (Equals(view[columnName], string.Empty))
					{
						view[columnName] = DBNull.Value;
					}
					if (!Equals(view[columnName], editingValue))
					{
						view.EndEdit();
						history.Snapshot();
					}
				}
			};
			dataGridView.CellBeginEdit += (sender, e) =>
			{
				// Mono begins an edit on any letter key, even with Ctrl held.
				e.Cancel = ModifierKeys.HasFlag(Keys.Control);
				editingValue = dataGridView[e.ColumnIndex, e.RowIndex].Value;
			};
			dataGridView.CellFormatting += (sender, e) =>
			{
				// Mono does not show the bound row's column errors on the cells, so they are copied.
				if (dataGridView.Rows[e.RowIndex].DataBoundItem is DataRowView view)
				{
					var columnName = dataGridView.Columns[e.ColumnIndex].DataPropertyName;
					dataGridView[e.ColumnIndex, e.RowIndex].ErrorText = view.Row.GetColumnError(columnName);
				}
			};
		}

		protected override bool ProcessKeyPreview(ref Message m)
		{
			// Mono's grid also begins an edit on the key-up of a letter, when Ctrl may already be
			// let go of, so releasing Ctrl+Z could open the cell. Key-ups never begin an edit on .NET.
			const int WM_KEYUP = 0x0101;
			if (m.Msg == WM_KEYUP && m.HWnd == dataGridView.Handle && NativeMethods.IsMono)
			{
				return true;
			}
			return base.ProcessKeyPreview(ref m);
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// A cell being typed in keeps Ctrl+Z and Ctrl+Y for its own text.
			if (!dataGridView.IsCurrentCellInEditMode)
			{
				switch (keyData)
				{
					case Keys.Control | Keys.Z:
						Undo(this, EventArgs.Empty);
						return true;
					case Keys.Control | Keys.Y:
						Redo(this, EventArgs.Empty);
						return true;
					case Keys.Control | Keys.C when NativeMethods.IsMono:
						// Mono's DataGridView has no Ctrl+C, so the cells' clipboard formats are put
						// on the clipboard here; .NET's grid does this by itself.
						if (dataGridView.GetClipboardContent() is DataObject data)
						{
							Clipboard.SetDataObject(data);
						}
						return true;
				}
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void OnParentFontChanged(EventArgs e)
		{
			base.OnParentFontChanged(e);
			toolBar.Font = Font;
			dataGridView.Font = Font;
		}

		/// <summary>
		/// カタログのルート行のファイルを編集対象に加えます。すでにあるファイルは加えません。
		/// </summary>
		public void AddItems(object sender, DataRowsEventArgs e)
		{
			dataGridView.EndEdit();
			var dataSet = e.First.Table.DataSet;
			ConcurrentDataSet.EnterRead(dataSet);
			try
			{
				foreach (var rootRow in e.Rows)
				{
					var path = rootRow.GetData<string>("path");
					if (table.Rows.Find(path) != null)
					{
						continue;
					}

					var row = table.NewRow();
					row["path"] = path;
					row["format.format_name"] = rootRow.GetData<string>("format.format_name");
					row["filename"] = Path.GetFileNameWithoutExtension(path);
					if (rootRow.GetChildRow("format") is DataRow formatRow)
					{
						AddTags(row, formatRow, "format.tags", "format.tags.");
					}
					foreach (var streamName in new[] { "video", "audio" })
					{
						var streamRows = rootRow.GetChildRowsEx(streamName);
						for (int index = 0; index < streamRows.Length; index++)
						{
							AddTags(row, streamRows[index], streamName + ".tags", $"{streamName}.{index}.tags.");
						}
					}
					table.Rows.Add(row);
					// Accepted, so Metadata.Create compares the edits with the loaded values.
					row.AcceptChanges();
				}
			}
			finally
			{
				ConcurrentDataSet.ExitRead(dataSet);
			}

			// A snapshot cannot be restored into a table with more rows, so the history starts over.
			history.Refresh();
			history.Snapshot();
		}

		/// <summary>
		/// 書き込んでいない変更があれば、書き込むか、捨てるか、閉じるのをやめるかを尋ねます。やめるときだけ<c>true</c>を返します。
		/// </summary>
		public bool IsCancel()
		{
			dataGridView.EndEdit();
			if (!table.Rows.Cast<DataRow>().Any(row => row.RowState == DataRowState.Modified && 0 < Metadata.Create(row).Count))
			{
				return false;
			}

			switch (MessageBoxEx.Show(this, Resources.writeTagChanges, Resources.confirm, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
			{
				case DialogResult.Yes:
					Write(this, EventArgs.Empty);
					return false;
				case DialogResult.No:
					return false;
				default:
					return true;
			}
		}

		private void AddTags(DataRow row, DataRow parentRow, string tableName, string prefix)
		{
			var tagsRow = parentRow.GetChildRow(tableName);
			foreach (DataColumn column in parentRow.Table.DataSet.Tables[tableName].Columns)
			{
				// The read-only parent_id is no tag.
				if (column.ReadOnly)
				{
					continue;
				}

				var name = prefix + column.ColumnName;
				if (!table.Columns.Contains(name))
				{
					AddColumn(name, column.DataType);
				}
				if (tagsRow != null)
				{
					row[name] = tagsRow[column];
				}
			}
		}

		private void AddColumn(string name, Type type)
		{
			table.Columns.Add(name, type);
			Config.Aliases.TryGetValue(name, out var alias);
			dataGridView.Columns.Add(new DataGridViewTextBoxColumn
			{
				Name = name,
				DataPropertyName = name,
				HeaderText = alias ?? name,
				CellTemplate = new ClipboardCell(),
			});
		}

		private void Write(object sender, EventArgs e)
		{
			dataGridView.EndEdit();
			Cursor.Current = Cursors.WaitCursor;
			var paths = new List<string>();
			foreach (DataRow row in table.Rows)
			{
				if (row.RowState != DataRowState.Modified)
				{
					continue;
				}

				var path = row.Field<string>("path");
				try
				{
					if (Write(row))
					{
						paths.Add(row.Field<string>("path"));
					}
				}
				catch (Exception ex) when (ex is IOException || ex is TimeoutException || ex is UnauthorizedAccessException || ex is CustomException)
				{
					Logged?.Invoke(this, new MessageEventArgs(path, ex.Message));
				}
			}

			if (0 < paths.Count)
			{
				Changed?.Invoke(this, new PathsEventArgs(paths));
			}
		}

		/// <summary>
		/// 行の変更を書き込み、ファイルを読み直して照合します。タグを書き込んだら<c>true</c>を返します。
		/// </summary>
		private bool Write(DataRow row)
		{
			var path = row.Field<string>("path");
			var data = Metadata.Create(row);
			string error;

			if (data.TryGetValue("filename", out var filename))
			{
				// The name is no tag: the file is renamed instead, keeping its extension.
				data.Remove("filename");
				if (!MediaFile.Rename(new FileInfo(path), filename, out error))
				{
					row.SetColumnError("filename", error);
					Logged?.Invoke(this, new MessageEventArgs(path, error));
					return false;
				}

				var oldPath = path;
				path = Path.Combine(Path.GetDirectoryName(path), filename + Path.GetExtension(path));
				Moved?.Invoke(this, new MovedEventArgs(WatcherChangeTypes.Renamed, path, oldPath));
				// path is read-only so that Metadata, Verify and undo pass it by; it is opened only
				// to follow the rename.
				var pathColumn = table.Columns["path"];
				pathColumn.ReadOnly = false;
				row[pathColumn] = path;
				pathColumn.ReadOnly = true;
			}

			if (data.Count == 0)
			{
				row.AcceptChanges();
				return false;
			}

			long size = new FileInfo(path).Length;
			if (data.Keys.All(Config.ShellkeyMap.ContainsKey))
			{
				MediaFile.WriteWithShell(path, size, data, out error);
			}
			else
			{
				// ffprobe names the format by its muxers, e.g. "mov,mp4,m4a,3gp,3g2,mj2": the one
				// named like the extension is taken, otherwise the first.
				var extension = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
				var names = (row.Field<string>("format.format_name") ?? extension).Split(',');
				MediaFile.WriteWithFFmpeg(path, size, names.Contains(extension) ? extension : names[0], data, out var outPath, out error);
				if (error.Length == 0)
				{
					File.Replace(outPath, path, null);
				}
				else
				{
					File.Delete(outPath);
				}
			}
			if (error.Length != 0)
			{
				Logged?.Invoke(this, new MessageEventArgs(path, error));
			}
			row.AcceptChanges();

			row.Verify(MediaFile.Read(path, out _));
			if (row.HasErrors)
			{
				var differences = row.GetColumnsInError().Select(column => column.ColumnName + ": " + row.GetColumnError(column));
				Logged?.Invoke(this, new MessageEventArgs(path, string.Join(Environment.NewLine, differences)));
			}
			return true;
		}

		private void Undo(object sender, EventArgs e)
		{
			dataGridView.EndEdit();
			if (history.Undo() != Progress.Complete)
			{
				Notice.Warn();
			}
		}

		private void Redo(object sender, EventArgs e)
		{
			dataGridView.EndEdit();
			if (history.Redo() != Progress.Complete)
			{
				Notice.Warn();
			}
		}

		/// <summary>
		/// 編集対象のファイルをすべて外します。
		/// </summary>
		private void Clear(object sender, EventArgs e)
		{
			// Mono throws when the columns are cleared under a cell being typed in.
			dataGridView.EndEdit();
			table = new DataTable("tags");
			// The path identifies the file; it and the format name are read-only, so neither is
			// metadata nor compared by Verify.
			var pathColumn = table.Columns.Add("path", typeof(string));
			table.PrimaryKey = new[] { pathColumn };
			pathColumn.ReadOnly = true;
			table.Columns.Add("format.format_name", typeof(string)).ReadOnly = true;

			dataGridView.Columns.Clear();
			dataGridView.DataSource = table;
			AddColumn("filename", typeof(string));
			history.Refresh();
		}
	}
}
