/*
 * Copies the DataTable bound to a grid on construction. Restore writes the copied values back,
 * matching rows by position and columns by name, and Dispose releases the copy.
 */
using System;
using System.Data;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// グリッドに結び付けられた<see cref="DataTable"/>の値のスナップショットです。
	/// </summary>
	internal class DataTableState : IDisposable
	{
		private readonly DataTable snapshot;

		public DataTableState(DataGridView target)
		{
			// The grid's DataSource must be a DataTable, otherwise the cast throws.
			snapshot = ((DataTable)target.DataSource).Copy();
		}

		/// <summary>
		/// スナップショットの値をグリッドのテーブルに戻します。行や列が変わっていて戻せない値があれば<c>false</c>を返します。
		/// </summary>
		public bool Restore(DataGridView target)
		{
			var table = (DataTable)target.DataSource;
			if (table.Rows.Count != snapshot.Rows.Count)
			{
				return false;
			}

			var restored = true;
			for (var i = 0; i < snapshot.Rows.Count; i++)
			{
				foreach (DataColumn column in snapshot.Columns)
				{
					var targetColumn = table.Columns[column.ColumnName];
					if (targetColumn == null)
					{
						// A missing column makes the result false, but the other cells are still
						// restored.
						restored = false;
					}
					else if (!targetColumn.ReadOnly && !Equals(table.Rows[i][targetColumn], snapshot.Rows[i][column]))
					{
						table.Rows[i][targetColumn] = snapshot.Rows[i][column];
					}
				}
			}
			return restored;
		}

		public void Dispose()
		{
			snapshot.Dispose();
		}
	}
}
