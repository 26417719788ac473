using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Alledor.Properties;

namespace Alledor
{
	/// <summary>
	/// カタログの表ごとに、行を持つファイル数とエラーのある行数、列ごとに値のある行数と空の行数を表示します。
	/// </summary>
	internal partial class SummaryForm : CmdKeyDockContent
	{
		private DataTableCollection tables;
		private int queued;

		public event EventHandler<TextEventArgs> FilterActivate;

		public SummaryForm()
		{
			InitializeComponent();
			summaryTree.NodeMouseClick += (sender, e) => ActivateFilter(e.Node);
			summaryTree.KeyDown += (sender, e) =>
			{
				if (e.KeyData == Keys.Return && summaryTree.SelectedNode is TreeNode node)
				{
					ActivateFilter(node);
					e.SuppressKeyPress = true;
				}
			};
		}

		/// <summary>
		/// 集計するカタログの表を設定し、確定された行の変更を監視します。
		/// </summary>
		public void Init(DataTableCollection tables)
		{
			this.tables = tables;
			foreach (DataTable table in tables)
			{
				// Rows are committed on worker threads, often several per file, so one recount
				// is queued on the UI thread at a time.
				table.RowChanged += (sender, e) =>
				{
					if (e.Action.HasFlag(DataRowAction.Commit) && Visible && Interlocked.Exchange(ref queued, 1) == 0)
					{
						BeginInvoke((MethodInvoker)UpdateList);
					}
				};
			}
			if (Visible)
			{
				UpdateList();
			}
		}

		protected override void OnVisibleChanged(EventArgs e)
		{
			base.OnVisibleChanged(e);
			// Commits are not counted while hidden, so count again on becoming visible.
			if (Visible && tables != null)
			{
				UpdateList();
			}
		}

		protected override void OnParentFontChanged(EventArgs e)
		{
			base.OnParentFontChanged(e);
			summaryTree.Font = Font;
			statusLabel.Font = Font;
		}

		private void ActivateFilter(TreeNode node)
		{
			// Table nodes only group their entries; an entry's Name is its search text.
			if (node.Parent != null)
			{
				FilterActivate?.Invoke(this, new TextEventArgs(node.Name));
			}
		}

		private void UpdateList()
		{
			Interlocked.Exchange(ref queued, 0);
			List<(string Table, string Text, int Count)> counts = null;
			string status = null;
			try
			{
				counts = ConcurrentDataSet.Read(CountEntries);
				// The first entry is "file PRESENT", the number of files.
				if (counts[0].Count == 0)
				{
					status = Resources.noItems;
				}
			}
			catch (TimeoutException ex)
			{
				status = ex.Message;
			}

			statusLabel.Text = status;
			summaryTree.Visible = status == null;
			if (status != null)
			{
				return;
			}
			// Nodes are updated in place, so expanded tables and the selection stay as they are.
			summaryTree.BeginUpdate();
			foreach (var (table, text, count) in counts)
			{
				var parent = summaryTree.Nodes[table] ?? summaryTree.Nodes.Add(table, table);
				var node = parent.Nodes[text] ?? parent.Nodes.Add(text, text);
				var nodeText = $"{text} ({count:#,0})";
				if (node.Text != nodeText)
				{
					node.Text = nodeText;
				}
			}
			summaryTree.EndUpdate();
		}

		/// <summary>
		/// 表ごとに、行を持つファイル数とエラーのある行数、列ごとに値のある行数と空の行数を数えます。項目の文字列は検索の文字列です。
		/// </summary>
		private List<(string Table, string Text, int Count)> CountEntries()
		{
			var counts = new List<(string Table, string Text, int Count)>();
			foreach (DataTable table in tables)
			{
				var rows = table.Rows.Cast<DataRow>().Where(row => (row.RowState & (DataRowState.Deleted | DataRowState.Detached)) == 0).ToArray();
				var name = table.TableName;
				counts.Add((name, name + " PRESENT", rows.Select(GetRootRow).Where(row => row != null).Distinct().Count()));
				counts.Add((name, name + " HAS ERRORS", rows.Count(row => row.HasErrors)));
				// Filter reads a plain name as a column of the root table, and "<table>.<column>"
				// as a column of that table.
				var prefix = table.ParentRelations.Count == 0 ? string.Empty : name + ".";
				foreach (DataColumn column in table.Columns)
				{
					// Filter reads EMPTY of a thumbnails column as no thumb/<file_id> folder.
					int empty = column.DataType == typeof(Thumbnails)
						? new Filter(table, false).Apply(prefix + column.ColumnName + "=EMPTY").Count()
						: rows.Count(row => row.IsNull(column));
					counts.Add((name, prefix + column.ColumnName + "!=EMPTY", rows.Length - empty));
					counts.Add((name, prefix + column.ColumnName + "=EMPTY", empty));
				}
			}
			return counts;
		}

		/// <summary>
		/// 最初の親リレーションをたどって、行が属するファイルの行を返します。
		/// </summary>
		private static DataRow GetRootRow(DataRow row)
		{
			while (row != null && row.Table.ParentRelations.Count != 0)
			{
				row = row.GetParentRow(row.Table.ParentRelations[0]);
			}
			return row;
		}
	}
}
