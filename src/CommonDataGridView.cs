/*
 * Creates text box columns from setting lines of the form fullName;valueType;format;alignment with
 * an optional x,y,w,h rectangle, and saves or restores the row header and column widths as one
 * comma-separated string. InitViewColumns clears the grid and adds a column per line. It then runs
 * FormatViewColumn on each column, rebinds sortedColumn to the new column of the same name, and
 * lets OnColumnsChanged decide whether the header height is fitted here. Derived grids do their
 * sorting and layout through these hooks and the protected sort fields. The drawing helpers put a
 * dotted focus frame inside a cell and map cell alignment to TextRenderer flags.
 */
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// 設定の列定義 (1 行 1 列、<c>fullName;valueType;format;alignment[;x,y,w,h]</c>) から列を作る
	/// <see cref="DataGridView"/>。並べ替えは派生クラスが行い、その列と向きをここに持ちます。
	/// </summary>
	internal class CommonDataGridView : DataGridView
	{
		/// <summary>
		/// 並べ替えに使っている列。未整列なら <c>null</c>。
		/// </summary>
		protected DataGridViewColumn sortedColumn;

		/// <summary>
		/// 並べ替えの向き。<see cref="sortedColumn"/> があるときは昇順か降順。
		/// </summary>
		protected SortOrder sortOrder;

		/// <summary>
		/// 幅の一覧。先頭が行ヘッダーの幅で、続いて列の順に各列の幅を ", " で区切ります。
		/// 数値でない項目、範囲外の値、余った項目は無視します。
		/// </summary>
		protected string ViewColumnsWidth
		{
			get
			{
				// The row header width comes first, then each column in index order: row headers
				// 41 and columns 100 and 80 give "41, 100, 80", the same order the setter reads.
				return string.Join(", ", new[] { RowHeadersWidth }.Concat(Columns.Cast<DataGridViewColumn>().Select(column => column.Width)));
			}
			set
			{
				// Splitting on ',' leaves a leading space on each item; int.TryParse accepts
				// surrounding whitespace, so " 100" still parses.
				string[] widths = value.Split(',');
				// Item 0 is the row header, so with 2 columns items 0 to 2 are read and any
				// further items are ignored.
				for (int i = 0; i < widths.Length && i <= ColumnCount; i++)
				{
					// RowHeadersWidth rejects values below 4, a column width below its MinimumWidth.
					if (!int.TryParse(widths[i], out int width) || width < (i == 0 ? 4 : Columns[i - 1].MinimumWidth))
					{
						continue;
					}
					if (i == 0)
					{
						RowHeadersWidth = width;
					}
					else
					{
						// Item i maps to column i - 1 because the row header width comes first.
						Columns[i - 1].Width = width;
					}
				}
			}
		}

		/// <summary>
		/// <c>true</c> の時、列の幅を表示領域に合わせて伸縮します。
		/// </summary>
		public bool AutoSizeColumns
		{
			get
			{
				return AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill;
			}
			set
			{
				// Turning this off sets None, not whatever mode was set before Fill.
				AutoSizeColumnsMode = value ? DataGridViewAutoSizeColumnsMode.Fill : DataGridViewAutoSizeColumnsMode.None;
			}
		}

		/// <summary>
		/// 列定義から列を作り直します。名前とデータ プロパティ名はどちらも完全名で、見出しは別名があれば別名です。
		/// 矩形は列を追加する前に Tag に入れるので、OnColumnAdded で変換できます。
		/// </summary>
		/// <param name="columns">1 行 1 列の列定義。</param>
		protected void InitViewColumns(StringCollection columns)
		{
			// Without this, binding a data source would add generated columns beside the defined
			// ones.
			AutoGenerateColumns = false;
			// After this, sortedColumn still points at a removed column until it is matched by
			// name below.
			Columns.Clear();
			foreach (string line in columns)
			{
				// fullName;valueType;format;alignment[;x,y,w,h]
				string[] fields = line.Split(';');
				// Each line needs at least four fields; a shorter line throws when fields[3] is
				// read.
				string name = fields[0];
				// Type.GetType gives null for a type name it cannot resolve, which leaves the
				// column without a value type.
				var viewColumn = new DataGridViewTextBoxColumn
				{
					Name = name,
					DataPropertyName = name,
					HeaderText = Config.Aliases.TryGetValue(name, out string alias) ? alias : name,
					ValueType = Type.GetType(fields[1]),
				};
				viewColumn.DefaultCellStyle.Format = fields[2];
				// Enum.Parse takes the member name, such as MiddleRight, and throws on an unknown
				// name.
				viewColumn.DefaultCellStyle.Alignment = (DataGridViewContentAlignment)Enum.Parse(typeof(DataGridViewContentAlignment), fields[3]);
				if (4 < fields.Length)
				{
					// For "0,0,120,20" the Tag becomes a Rectangle at (0, 0) of size 120 by 20; a
					// part that is not an integer, or fewer than four parts, throws.
					int[] r = fields[4].Split(',').Select(int.Parse).ToArray();
					viewColumn.Tag = new Rectangle(r[0], r[1], r[2], r[3]);
				}
				Columns.Add(viewColumn);
			}

			// This runs only after every column is added, so an override can look at the whole
			// column set.
			foreach (DataGridViewColumn viewColumn in Columns)
			{
				FormatViewColumn(viewColumn);
			}

			// The sort moves from the removed column to the new column of the same name, together
			// with its glyph.
			if (sortedColumn != null)
			{
				// The indexer gives null when no new column has that name, so a vanished sort
				// column leaves the grid unsorted.
				sortedColumn = Columns[sortedColumn.Name];
				if (sortedColumn != null)
				{
					sortedColumn.HeaderCell.SortGlyphDirection = sortOrder;
				}
			}

			if (!OnColumnsChanged())
			{
				AutoResizeColumnHeadersHeight();
			}
		}

		/// <summary>
		/// 作り直した列ごとに呼ばれます。
		/// </summary>
		/// <param name="viewColumn">追加された列。</param>
		protected virtual void FormatViewColumn(DataGridViewColumn viewColumn)
		{
		}

		/// <summary>
		/// 列を作り直した後に呼ばれます。
		/// </summary>
		/// <returns>派生クラスが列を配置した場合は <c>true</c>。<c>false</c> なら見出しの高さをここで合わせます。</returns>
		protected virtual bool OnColumnsChanged()
		{
			return false;
		}

		/// <summary>
		/// フォーカスがある時だけ、現在のセルの枠の内側にフォーカス枠を描きます。
		/// </summary>
		protected void DrawFocusRectangle(DataGridViewCellPaintingEventArgs e)
		{
			if (!Focused)
			{
				return;
			}
			DataGridViewCellStyle cellStyle = e.CellStyle;
			// Selected cells use the selection fore color so the dots stand out against the
			// selection background.
			Color foreColor = e.State.HasFlag(DataGridViewElementStates.Selected) ? cellStyle.SelectionForeColor : cellStyle.ForeColor;
			Rectangle bounds = e.CellBounds;
			// The cell's own border takes its right and bottom pixel.
			bounds.Width--;
			bounds.Height--;
			// For a 100 by 20 cell, bounds becomes 99 by 19 here, and the drawn frame spans
			// exactly those 99 by 19 pixels.
			DrawFocusRectangle(e.Graphics, bounds, foreColor);
		}

		/// <summary>
		/// 指定の範囲の内側に点線のフォーカス枠を描きます。
		/// </summary>
		protected void DrawFocusRectangle(Graphics graphics, Rectangle bounds, Color foreColor)
		{
			using (var pen = new Pen(foreColor) { DashStyle = DashStyle.Dot })
			{
				// DrawRectangle covers width + 1 by height + 1 pixels, so 1 is subtracted to keep
				// the frame inside bounds.
				graphics.DrawRectangle(pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
			}
		}

		/// <summary>
		/// セルの配置を <see cref="TextRenderer"/> の書式に変えます。NotSet は左寄せ、上下中央です。
		/// </summary>
		protected static TextFormatFlags Convert(DataGridViewContentAlignment alignment)
		{
			switch (alignment)
			{
				case DataGridViewContentAlignment.TopLeft:
					return TextFormatFlags.Top | TextFormatFlags.Left;
				case DataGridViewContentAlignment.TopCenter:
					return TextFormatFlags.Top | TextFormatFlags.HorizontalCenter;
				case DataGridViewContentAlignment.TopRight:
					return TextFormatFlags.Top | TextFormatFlags.Right;
				case DataGridViewContentAlignment.MiddleCenter:
					return TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
				case DataGridViewContentAlignment.MiddleRight:
					return TextFormatFlags.VerticalCenter | TextFormatFlags.Right;
				case DataGridViewContentAlignment.BottomLeft:
					return TextFormatFlags.Bottom | TextFormatFlags.Left;
				case DataGridViewContentAlignment.BottomCenter:
					return TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter;
				case DataGridViewContentAlignment.BottomRight:
					return TextFormatFlags.Bottom | TextFormatFlags.Right;
				default:
					// MiddleLeft, NotSet and any other value end here.
					return TextFormatFlags.VerticalCenter | TextFormatFlags.Left;
			}
		}
	}
}
