namespace Alledor
{
	/// <summary>
	/// <see cref="System.Windows.Forms.DataGridView"/> の非公開の型を写したもの。
	/// </summary>
	internal static class DataGridViewEx
	{
		/// <summary>
		/// <c>DataGridView.HitTestInfo</c> の非公開フィールド <c>typeInternal</c> の型と同じ並び (値) の列挙型。
		/// 先頭の None, Cell, ColumnHeader, RowHeader は公開の DataGridViewHitTestType と同じ値です。
		/// </summary>
		internal enum DataGridViewHitTestTypeInternal
		{
			None,
			Cell,
			ColumnHeader,
			RowHeader,
			ColumnResizeLeft,
			ColumnResizeRight,
			RowResizeTop,
			RowResizeBottom,
			FirstColumnHeaderLeft,
			TopLeftHeader,
			TopLeftHeaderResizeLeft,
			TopLeftHeaderResizeRight,
			TopLeftHeaderResizeTop,
			TopLeftHeaderResizeBottom,
			ColumnHeadersResizeBottom,
			ColumnHeadersResizeTop,
			RowHeadersResizeRight,
			RowHeadersResizeLeft,
			ColumnHeaderLeft,
			ColumnHeaderRight,
		}
	}
}
