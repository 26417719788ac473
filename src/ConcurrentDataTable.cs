/*
 * Puts DataTable operations under ConcurrentDataSet. Lookups and Select run under Read, while
 * creating, adding and removing rows and adding columns run under Write, and each passes its
 * result back.
 */
using System;
using System.Data;

namespace Alledor
{
	/// <summary>
	/// カタログのテーブルを<see cref="ConcurrentDataSet"/>のロックの下で操作する拡張メソッドです。
	/// </summary>
	internal static class ConcurrentDataTable
	{
		/// <summary>
		/// 新しい行を作成します。自動採番の値はこの時点で割り当てられます。
		/// </summary>
		public static DataRow NewRowEx(this DataTable table)
		{
			// NewRow is a write because it takes the next auto-increment value; the row stays
			// detached until AddRow.
			return ConcurrentDataSet.Write(() => table.NewRow());
		}

		public static void AddRow(this DataTable table, DataRow row)
		{
			ConcurrentDataSet.Write(() => table.Rows.Add(row));
		}

		/// <summary>
		/// 値から行を作成して追加します。自動採番の列には<c>null</c>を渡します。
		/// </summary>
		/// <exception cref="ConstraintException"/>
		public static DataRow AddRow(this DataTable table, params object[] values)
		{
			return ConcurrentDataSet.Write(() => table.Rows.Add(values));
		}

		/// <summary>
		/// 主キーで行を検索します。見つからなければ<c>null</c>を返します。
		/// </summary>
		public static DataRow FindRow(this DataTable table, object key)
		{
			// Find needs a primary key on the table and throws MissingPrimaryKeyException without
			// one.
			return ConcurrentDataSet.Read(() => table.Rows.Find(key));
		}

		public static bool Contains(this DataTable table, object key)
		{
			return ConcurrentDataSet.Read(() => table.Rows.Contains(key));
		}

		public static DataRow[] SelectEx(this DataTable table, string filterExpression)
		{
			// Select returns an array, so the rows can be used after the lock is released.
			return ConcurrentDataSet.Read(() => table.Select(filterExpression));
		}

		/// <summary>
		/// 行をテーブルから取り除きます(削除して確定します)。
		/// </summary>
		public static void RemoveRow(this DataTable table, DataRow row)
		{
			ConcurrentDataSet.Write(() => table.Rows.Remove(row));
		}

		/// <exception cref="DuplicateNameException"/>
		public static DataColumn AddColumn(this DataTable table, string columnName, Type type)
		{
			return ConcurrentDataSet.Write(() => table.Columns.Add(columnName, type));
		}
	}
}
