/*
 * Event data for handlers that act on several rows at once, through Rows or, when only one
 * matters, through First.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace Alledor
{
	/// <summary>
	/// 複数の<see cref="DataRow"/>を渡すイベントデータです。一覧は複製せずに保持します。
	/// </summary>
	internal class DataRowsEventArgs : EventArgs
	{
		private readonly IReadOnlyList<DataRow> rows;

		public DataRowsEventArgs(IReadOnlyList<DataRow> rows)
		{
			this.rows = rows;
		}

		public IReadOnlyList<DataRow> Rows
		{
			get { return rows; }
		}

		/// <summary>
		/// 最初の行。空なら<c>null</c>です。
		/// </summary>
		public DataRow First
		{
			get { return 0 < rows.Count ? rows[0] : null; }
		}
	}
}
