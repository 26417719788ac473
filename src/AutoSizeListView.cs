using System;
using System.Drawing;
using System.Windows.Forms;

namespace Alledor
{
	/// <summary>
	/// 列ヘッダーの右クリックを通知し、列幅をクライアント幅に合わせられるリストビューです。
	/// </summary>
	class AutoSizeListView : ListView
	{
		const int WM_CONTEXTMENU = 0x007B;

		bool autoSizeColumns;

		/// <summary>
		/// 列ヘッダーが右クリックされたときに発生します。位置はスクリーン座標です。
		/// </summary>
		public event EventHandler<HeaderContextMenuStripNeededEventArgs> HeaderContextMenuStripNeeded;

		/// <summary>
		/// true の間、列は今の幅の比でクライアント幅を分け合い、サイズの変更に従います。
		/// </summary>
		public bool AutoSizeColumns
		{
			get { return autoSizeColumns; }
			set
			{
				autoSizeColumns = value;
				FitColumns();
			}
		}

		/// <summary>
		/// グループと項目を置き換えてリストを表示します。
		/// </summary>
		public void Update(ListViewGroup[] groups, ListViewItem[] items)
		{
			BeginUpdate();
			Items.Clear();
			Groups.Clear();
			// Groups go first: the items were made with their group already set.
			Groups.AddRange(groups);
			Items.AddRange(items);
			EndUpdate();

			if (!Visible)
			{
				Visible = true;

				// Under Mono the header of a list shown again can stay unmapped (blank, and a
				// right-click on it reaches the items) until its layout changes: setting the header
				// style again does that.
				if (NativeMethods.IsMono)
				{
					ColumnHeaderStyle headerStyle = HeaderStyle;
					HeaderStyle = ColumnHeaderStyle.None;
					HeaderStyle = headerStyle;
				}
			}

			FitColumns();
		}

		protected override void OnClientSizeChanged(EventArgs e)
		{
			base.OnClientSizeChanged(e);
			FitColumns();
		}

		protected override void WndProc(ref Message m)
		{
			// wParam is the window that was right-clicked; lParam -1 is a keyboard menu, which goes to
			// the item menu. On Windows the header is a native child window (FromHandle gives null);
			// under Mono it is a managed child "HeaderControl", and the items have a child of their own.
			if (m.Msg == WM_CONTEXTMENU && m.WParam != Handle && (int)m.LParam.ToInt64() != -1 &&
				FromHandle(m.WParam)?.GetType().Name is null or "HeaderControl")
			{
				int lParam = (int)m.LParam.ToInt64();
				var location = new Point((short)(lParam & 0xFFFF), (short)(lParam >> 16));

				// base is not called, so the item menu does not open.
				HeaderContextMenuStripNeeded?.Invoke(this, new HeaderContextMenuStripNeededEventArgs(location));
				return;
			}

			base.WndProc(ref m);
		}

		void FitColumns()
		{
			int last = Columns.Count - 1;

			if (!autoSizeColumns || last < 0 || ClientSize.Width <= 0)
			{
				return;
			}

			var widths = new int[last];
			int total = Columns[last].Width;

			for (int i = 0; i < last; i++)
			{
				widths[i] = Columns[i].Width;
				total += widths[i];
				Columns[i].Width = 0;
			}

			// With the other columns at 0, HeaderSize makes the last column as wide as the visible
			// width, which leaves out a vertical scroll bar (ClientSize under Mono does not). Each
			// other column then takes its share of it, and the last one the rest.
			AutoResizeColumn(last, ColumnHeaderAutoResizeStyle.HeaderSize);

			int width = Columns[last].Width;
			int rest = width;

			for (int i = 0; i < last; i++)
			{
				Columns[i].Width = (0 < total) ? width * widths[i] / total : 0;
				rest -= Columns[i].Width;
			}

			Columns[last].Width = rest;
		}
	}
}
