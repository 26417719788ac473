/*
 * Shows media rows from a DataSet in a grid that has two layouts: ordinary single-line columns,
 * and a multiline layout where each column's cell is drawn at a rectangle kept in the column's
 * Tag, inside one tall row. ChangeView switches between the layouts, and IsMultiline reads the
 * layout back from AllowUserToResizeColumns. In multiline mode the base grid paints only
 * backgrounds, and OnPaint and OnRowPostPaint draw the headers and cell contents themselves; the
 * mouse handlers map points back to columns through HitTestInRow. The bound list is a BindingList
 * of DataRow that SetDataSource and UpdateDataSource replace or change under dataSourceLock, then
 * rebind on the UI thread. Sorting, clipboard copy and file commands all act on the rows behind
 * the current cell or the selected rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using Alledor.Properties;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace Alledor
{
    internal class MediaDataGridView : CommonDataGridView
    {
        /// <summary>
        /// Width in pixels of the grid's outer border; it is added when turning the Tag rectangles
        /// of the multiline layout into client coordinates.
        /// </summary>
        private const int BORDER_WIDTH = 1;

        private readonly ImageList sortIcons;
        /// <summary>
        /// Background used to fill the header of the column under the mouse in multiline mode, made
        /// from the hot-track colour and the cell background.
        /// </summary>
        private readonly Color hotTrackColor;
        /// <summary>
        /// Shows a column's full header text in multiline mode, but only while the header rectangle
        /// under the mouse is too narrow for that text.
        /// </summary>
        private readonly ToolTip columnName;

        /// <summary>
        /// Row height and column widths of the single-line layout, saved by ChangeView on entering
        /// multiline mode so they can be restored later and persisted by OnHandleDestroyed;
        /// singlelineWidths stays null until multiline mode has been entered once.
        /// </summary>
        private int singlelineHeight;
        private int[] singlelineWidths;
        /// <summary>
        /// Column whose Tag rectangle is under the mouse in multiline mode; OnPaint fills its
        /// header with hotTrackColor, and OnMouseMove and OnMouseLeave repaint it when it changes.
        /// </summary>
        private DataGridViewColumn hotViewColumn;
        /// <summary>
        /// Ratio of the grid columns' real total width to the layout width from GetViewSize;
        /// GetCellBounds stretches Tag rectangles by it in Fill mode. It is 0 outside Fill mode,
        /// and there it is not read.
        /// </summary>
        private double widthScale;

        /// <summary>
        /// Nesting count of BeginBindUpdating calls; while it is above zero, RowEnter and
        /// SelectionChanged are held back so that rebinding fires them once, in EndBindUpdating.
        /// </summary>
        private int bindUpdating;

        public event EventHandler<DataRowEventArgs> ReadingNeeded;
        public event EventHandler<DataRowsEventArgs> Deleted;

        public string SortedColumnName
        {
            get
            {
                return sortedColumn != null ? sortedColumn.Name : string.Empty;
            }
        }

        public SortOrder SortOrder
        {
            get
            {
                return sortOrder;
            }
        }

        private bool IsMultiline
        {
            get
            {
                return !AllowUserToResizeColumns;
            }
        }

        /// <summary>
        /// Guards the bound BindingList: Sort takes a read lock to snapshot it, and
        /// UpdateDataSource and Dispose take the write lock to change it. Each waits at most
        /// lockTimeout milliseconds, and a failed wait in Sort or UpdateDataSource becomes a
        /// TimeoutException.
        /// </summary>
        private readonly ReaderWriterLockSlim dataSourceLock =
            new ReaderWriterLockSlim();
        private readonly int lockTimeout = Settings.Default.lockTimeout;
        /// <summary>
        /// Number of thumbnails drawn per cell; DrawThumbnails treats a value below 1 as "as many
        /// as fit the cell".
        /// </summary>
        private readonly int thumbCount = Settings.Default.mediaThumbCount;

        /// <summary>
        /// Client rectangle where OnRowPostPaint last drew the focus frame in multiline mode, so
        /// OnCurrentCellChanged can repaint it away; prevRowIndex is the current row seen by the
        /// previous OnCurrentCellChanged call.
        /// </summary>
        private Rectangle prevFocus = Rectangle.Empty;
        private int prevRowIndex = -1;

        public MediaDataGridView()
        {
            // The sort arrows are keyed by the SortOrder names, so DrawSortState can look them up
            // by sortOrder.ToString().
            sortIcons = new ImageList();
            sortIcons.ImageSize = Resources.arrow_up.Size;
            sortIcons.Images.Add(SortOrder.Ascending.ToString(), Resources.arrow_up);
            sortIcons.Images.Add(SortOrder.Descending.ToString(), Resources.arrow_down);
            hotTrackColor = ColorMixture.Mix(SystemColors.HotTrack, DefaultCellStyle.BackColor, 0.25);

            columnName = new ToolTip();
            columnName.UseFading = false;
            columnName.UseAnimation = false;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            // The saved settings are applied once the handle exists, because the font heights and
            // graphics measurements used here need it.
            RowTemplate.MinimumHeight = DefaultCellStyle.Font.Height;
            RowTemplate.Height = Settings.Default.mediaRowHeight;
            InitViewColumns(Settings.Default.mediaColumns);
            ViewColumnsWidth = Settings.Default.mediaColumnWidths;

            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            using (Graphics graphics = CreateGraphics())
            {
                // The row header shows a checked checkbox for selected rows (see OnCellPainting),
                // so its width is the glyph width plus 6 pixels of margin, and users can't resize
                // it.
                Size glyphSize = CheckBoxRenderer.GetGlyphSize(graphics, CheckBoxState.CheckedNormal);
                RowHeadersWidth = glyphSize.Width + 6;
            }

            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            AutoResizeColumnHeadersHeight();

            AutoSizeColumns = Settings.Default.mediaAutoSizeColumns;
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            base.OnHandleDestroyed(e);

            // In multiline mode the grid's live widths are the evenly split multiline ones, so the
            // single-line values saved by ChangeView are persisted instead. The row-header width
            // comes first, then one value per column, joined by ", ".
            if (IsMultiline)
            {
                var widths = new string[singlelineWidths.Length + 1];
                widths[0] = RowHeadersWidth.ToString();
                for (int i = 1; i < widths.Length; i++)
                {
                    widths[i] = singlelineWidths[i - 1].ToString();
                }
                Settings.Default.mediaColumnWidths = string.Join(", ", widths);
                Settings.Default.mediaRowHeight = singlelineHeight;
            }
            else
            {
                Settings.Default.mediaColumnWidths = ViewColumnsWidth;
                Settings.Default.mediaRowHeight = RowTemplate.Height;
            }
            Settings.Default.mediaAutoSizeColumns = AutoSizeColumns;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The bound list is emptied under the write lock so no reader sees it
                // half-cleared; if the lock can't be taken within lockTimeout, the list is left as
                // it is.
                if (DataSource != null)
                {
                    if (dataSourceLock.TryEnterWriteLock(lockTimeout))
                    {
                        try
                        {
                            ((IList)DataSource).Clear();
                        }
                        finally
                        {
                            dataSourceLock.ExitWriteLock();
                        }
                    }
                    dataSourceLock.Dispose();
                }
                sortIcons.Dispose();
                columnName.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            base.OnColumnAdded(e);

            // A column with a Tag takes part in the multiline layout. Its Tag starts in font
            // units: X and Width are multiplied by the font's em size, and Y and Height by the
            // font's line height. For example, with size 9 and height 15, a Tag of (2, 1, 5, 1)
            // becomes (18, 15, 45, 15) pixels.
            if (e.Column.Tag != null)
            {
                Font font = DefaultCellStyle.Font;
                int rowHeight = font.Height;
                var rect = (Rectangle)e.Column.Tag;
                var newRect = new Rectangle((int)(rect.X * font.Size), rect.Y * rowHeight,
                                            (int)(rect.Width * font.Size), rect.Height * rowHeight);
                e.Column.Tag = newRect;
            }
        }

        protected override bool OnColumnsChanged()
        {
            // Returning true tells the caller the change was handled here. The one row and the
            // header are both as tall as the whole layout, and the layout width is split over the
            // grid columns. ColumnHeadersHeight is set only from 4 up, because WinForms rejects
            // heights below 4.
            if (IsMultiline)
            {
                Size viewSize = GetViewSize();
                SetRowHeight(viewSize.Height);
                if (4 <= viewSize.Height)
                {
                    ColumnHeadersHeight = viewSize.Height;
                }
                SetAllColumnWidths(viewSize.Width);

                var targetBounds = new Rectangle(RowHeadersWidth + BORDER_WIDTH, BORDER_WIDTH, viewSize.Width, viewSize.Height);
                Invalidate(targetBounds);
                return true;
            }
            return false;
        }

        protected override void FormatViewColumn(DataGridViewColumn viewColumn)
        {
            // Programmatic sorting means the grid never sorts by itself; header clicks go through
            // Sort(int), which reorders and rebinds the list.
            viewColumn.SortMode = DataGridViewColumnSortMode.Programmatic;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            try
            {
                // Enter plays the current row's file, Ctrl+C copies the current cell and F3 sorts
                // by the current column. Each handled key returns true so the grid's own action
                // for it doesn't run; other keys go to the base class.
                switch (keyData)
                {
                    case Keys.Enter:
                        Play(this, EventArgs.Empty);
                        break;

                    case Keys.Control | Keys.C:
                        Copy(this, EventArgs.Empty);
                        break;

                    case Keys.Control | Keys.A:
                        SelectAll();
                        break;

                    case Keys.F3:
                        Point p = CurrentCellAddress;
                        // With no current cell there is no column to sort by.
                        if (p.X != -1)
                        {
                            Sort(p.X);
                        }
                        break;

                    default:
                        return base.ProcessCmdKey(ref msg, keyData);
                }
            }
            catch (TimeoutException e)
            {
                MessageBoxEx.Show(this, e);
            }
            return true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Mono's grid moves the current cell and the selection on any button, so a right click
            // would drop the selection the context menu acts on; Windows does so on the left only.
            if (e.Button == MouseButtons.Right && NativeMethods.IsMono)
            {
                return;
            }
            // In multiline mode a click inside the tall row is mapped to the column whose Tag
            // rectangle holds the point. X is then moved to the centre of that grid column, so the
            // base handler makes that column's cell current. A click on no Tag rectangle is
            // dropped.
            if (IsMultiline && (e.Button & (MouseButtons.Left | MouseButtons.Right)) != 0)
            {
                HitTestInfo hitTestInfo = HitTest(e.X, e.Y);
                // Reads the non-public field typeInternal of HitTestInfo. Mono has no such field; its
                // public Type has the same values from None to RowHeader.
                FieldInfo typeInfoField = typeof(HitTestInfo).GetField("typeInternal", BindingFlags.NonPublic | BindingFlags.Instance);
                // When the field is missing, the public Type is cast to the same enumeration,
                // which is only valid for the shared values the comment above names.
                var hitTestTypeInternal = (DataGridViewEx.DataGridViewHitTestTypeInternal)(typeInfoField?.GetValue(hitTestInfo) ?? (int)hitTestInfo.Type);
                if (hitTestTypeInternal == DataGridViewEx.DataGridViewHitTestTypeInternal.Cell)
                {
                    // The row's top is read from its rectangle, because Mono's RowY is the mouse Y.
                    DataGridViewColumn viewColumn = HitTestInRow(e.X, e.Y - GetRowDisplayRectangle(hitTestInfo.RowIndex, false).Y);
                    if (viewColumn == null)
                    {
                        return;
                    }

                    Rectangle columnRect = GetColumnDisplayRectangle(viewColumn.Index, false);
                    e = new MouseEventArgs(e.Button, e.Clicks, (columnRect.Left + columnRect.Right) / 2, e.Y, e.Delta);
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            // In multiline mode the header strip holds every column's Tag rectangle, so the column
            // is found from the mouse position rather than from e.ColumnIndex, and the base
            // handler is not called. A click on no rectangle does nothing.
            int columnIndex;
            if (IsMultiline)
            {
                Point mousePos = PointToClient(MousePosition);
                DataGridViewColumn viewColumn = HitTestInRow(mousePos.X, mousePos.Y);
                if (Notice.IsNull(viewColumn))
                {
                    return;
                }
                columnIndex = viewColumn.Index;
            }
            else
            {
                base.OnColumnHeaderMouseClick(e);
                columnIndex = e.ColumnIndex;
            }

            // Only a left click sorts; a TimeoutException from the read lock in Sort is shown in a
            // message box.
            if (e.Button.HasFlag(MouseButtons.Left))
            {
                try
                {
                    Sort(columnIndex);
                }
                catch (TimeoutException ex)
                {
                    MessageBoxEx.Show(this, ex);
                }
            }
        }

        protected override void OnCellMouseDown(DataGridViewCellMouseEventArgs e)
        {
            // A left click on the row header toggles that row's selection without touching the
            // other rows or the current cell, so the header works as the checkbox drawn in
            // OnCellPainting.
            if (e.ColumnIndex == -1 && e.Button.HasFlag(MouseButtons.Left))
            {
                Point mousePos = PointToClient(MousePosition);
                HitTestInfo hitTestInfo = HitTest(mousePos.X, mousePos.Y);
                FieldInfo typeInfoField = typeof(HitTestInfo).GetField("typeInternal", BindingFlags.NonPublic | BindingFlags.Instance);
                var hitTestTypeInternal = (DataGridViewEx.DataGridViewHitTestTypeInternal)(typeInfoField?.GetValue(hitTestInfo) ?? (int)hitTestInfo.Type);
                if (hitTestTypeInternal == DataGridViewEx.DataGridViewHitTestTypeInternal.RowHeader)
                {
                    DataGridViewRow row = Rows[e.RowIndex];
                    row.Selected = !row.Selected;
                    return;
                }
            }
            base.OnCellMouseDown(e);
        }

        protected override void OnCellDoubleClick(DataGridViewCellEventArgs e)
        {
            base.OnCellDoubleClick(e);

            // The file is played only when the double-clicked row is already the current row, and
            // not for header double clicks.
            if (e.RowIndex != -1 && e.ColumnIndex != -1 && e.RowIndex == CurrentCellAddress.Y)
            {
                try
                {
                    Play(this, EventArgs.Empty);
                }
                catch (TimeoutException ex)
                {
                    MessageBoxEx.Show(this, ex);
                }
            }
        }

        /// <summary>
        /// Takes x in client coordinates and y relative to the top of the row or header. x is moved
        /// into layout coordinates by taking off the row header, the border and the horizontal
        /// scroll. The first column whose scaled Tag rectangle holds the point wins, and null means
        /// no rectangle does.
        /// </summary>
        private DataGridViewColumn HitTestInRow(int x, int y)
        {
            x -= RowHeadersWidth + BORDER_WIDTH - HorizontalScrollingOffset;
            foreach (DataGridViewColumn viewColumn in Columns)
            {
                Rectangle bounds = GetCellBounds(viewColumn);
                if (bounds.Contains(x, y))
                {
                    return viewColumn;
                }
            }
            return null;
        }

        protected override void OnCellMouseEnter(DataGridViewCellEventArgs e)
        {
            // In multiline mode the base handler is skipped for column header cells, because the
            // base grid's header cells don't line up with the drawn headers; hover there is
            // tracked by OnMouseMove.
            if (!IsMultiline || e.RowIndex != -1 || e.ColumnIndex == -1)
            {
                base.OnCellMouseEnter(e);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            try
            {
                // An ArgumentOutOfRangeException from the base handler ends this call, and the
                // multiline hover update is skipped.
                base.OnMouseMove(e);
            }
            catch (ArgumentOutOfRangeException)
            {
                return;
            }

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            DataGridViewColumn viewColumn = HitTestInRow(e.X, e.Y);
            // Only a change of hovered column repaints anything. The old and new Tag rectangles
            // are moved into client coordinates and invalidated, so OnPaint redraws both with the
            // right fill. The tooltip turns on only when the header text, measured in the header
            // font, is wider than the new rectangle.
            if (viewColumn != hotViewColumn)
            {
                if (hotViewColumn != null)
                {
                    var prevInvalidRect = GetCellBounds(hotViewColumn);
                    prevInvalidRect.Offset(RowHeadersWidth + BORDER_WIDTH - HorizontalScrollingOffset, BORDER_WIDTH);
                    Invalidate(prevInvalidRect);
                    columnName.Active = false;
                }
                if (viewColumn != null)
                {
                    Rectangle invalidRect = GetCellBounds(viewColumn);
                    invalidRect.Offset(RowHeadersWidth + BORDER_WIDTH - HorizontalScrollingOffset, BORDER_WIDTH);
                    Invalidate(invalidRect);

                    Size requiredSize = TextRenderer.MeasureText(viewColumn.HeaderText, viewColumn.HeaderCell.InheritedStyle.Font);
                    if (invalidRect.Width < requiredSize.Width)
                    {
                        columnName.SetToolTip(this, viewColumn.HeaderText);
                        columnName.Active = true;
                    }
                }
                hotViewColumn = viewColumn;
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            if (hotViewColumn != null)
            {
                // Clearing hotViewColumn before the invalidate makes the next OnPaint draw this
                // header in its normal colour.
                Rectangle invalidRect = GetCellBounds(hotViewColumn);
                invalidRect.Offset(RowHeadersWidth + BORDER_WIDTH - HorizontalScrollingOffset, BORDER_WIDTH);
                hotViewColumn = null;
                Invalidate(invalidRect);
                columnName.Active = false;
            }
        }

        protected override void OnDataError(bool displayErrorDialogIfNoHandler,
                                            DataGridViewDataErrorEventArgs e)
        {
            // Errors outside any column get no dialog. Errors with an exception are shown in this
            // grid's own message box and then stop the default dialog. Any other error keeps the
            // caller's choice.
            if (e.ColumnIndex == -1)
            {
                displayErrorDialogIfNoHandler = false;
            }
            else if (e.Exception != null)
            {
                MessageBoxEx.Show(this, e.Exception, Resources.internalError);
                displayErrorDialogIfNoHandler = false;
            }

            base.OnDataError(displayErrorDialogIfNoHandler, e);
        }

        protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
        {
            base.OnCellFormatting(e);

            // Cells whose rows are gone or detached keep the value from the base. Otherwise the
            // value comes from GetData, which follows the column's DataPropertyName through
            // related tables. A lock timeout shows its message as the cell's text.
            if (e.ColumnIndex == -1 || RowCount <= e.RowIndex)
            {
                return;
            }

            DataRow rootRow = GetRow(e.RowIndex);
            if (rootRow != null)
            {
                try
                {
                    object data = GetData(rootRow, Columns[e.ColumnIndex]);
                    if (data != null)
                    {
                        e.Value = data;
                    }
                }
                catch (TimeoutException ex)
                {
                    e.Value = ex.Message;
                }
            }
        }

        protected override void OnCellErrorTextNeeded(DataGridViewCellErrorTextNeededEventArgs e)
        {
            base.OnCellErrorTextNeeded(e);

            DataRow rootRow;
            try
            {
                rootRow = GetRow(e.RowIndex);
                if (rootRow == null)
                {
                    return;
                }
            }
            catch (InvalidOperationException ex)
            {
                e.ErrorText = ex.Message;
                return;
            }

            try
            {
                string dataPropertyName = Columns[e.ColumnIndex].DataPropertyName;
                // The thumbnails column shows the error of the thumbnails child row, and other
                // columns show the column error from GetColumnErrorEx. A row that has left its
                // table or been deleted yields no error text.
                if (dataPropertyName == "thumbnails")
                {
                    DataRow childRow = rootRow.GetChildRow("thumbnails");
                    if (childRow != null)
                    {
                        e.ErrorText = childRow.GetRowError();
                    }
                }
                else
                {
                    e.ErrorText = rootRow.GetColumnErrorEx(dataPropertyName);
                }
            }
            catch (RowNotInTableException) { }
            catch (DeletedRowInaccessibleException) { }
            catch (TimeoutException ex)
            {
                e.ErrorText = ex.Message;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            Rectangle headerBounds = new Rectangle(
                RowHeadersWidth + BORDER_WIDTH, BORDER_WIDTH,
                VisibleColumnsWidth,
                ColumnHeadersHeight);
            if (!headerBounds.IntersectsWith(e.ClipRectangle))
            {
                return;
            }

            RectangleF prevClipBounds = e.Graphics.ClipBounds;
            e.Graphics.SetClip(headerBounds);
            headerBounds.X -= HorizontalScrollingOffset;

            foreach (DataGridViewColumn viewColumn in Columns)
            {
                Rectangle headerRect = GetCellBounds(viewColumn);
                if (!headerRect.IsEmpty)
                {
                    headerRect.Offset(headerBounds.Location);
                    DataGridViewCellStyle headerStyle = viewColumn.HeaderCell.InheritedStyle;

                    // The fill is one pixel short on the right and bottom, so the background shows
                    // through as a separator between neighbouring headers.
                    using (Brush backBrush = new SolidBrush(viewColumn == hotViewColumn ? hotTrackColor : headerStyle.BackColor))
                    {
                        Rectangle fillRect = headerRect;
                        fillRect.Width--;
                        fillRect.Height--;
                        e.Graphics.FillRectangle(backBrush, fillRect);    // back colors
                    }

                    if (sortedColumn == viewColumn)
                    {
                        DrawSortState(e.Graphics, headerRect);
                    }

                    // The header's alignment is turned into TextFormatFlags.
                    // PreserveGraphicsClipping keeps the text inside the clip set above, and
                    // EndEllipsis trims text that doesn't fit.
                    TextFormatFlags flags = Convert(headerStyle.Alignment) |
                                             TextFormatFlags.EndEllipsis | TextFormatFlags.PreserveGraphicsClipping;
                    TextRenderer.DrawText(e.Graphics, viewColumn.HeaderText,
                                          headerStyle.Font, headerRect, headerStyle.ForeColor, flags);
                }
            }
            e.Graphics.SetClip(prevClipBounds);
        }

        protected override void OnRowPrePaint(DataGridViewRowPrePaintEventArgs e)
        {
            base.OnRowPrePaint(e);

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            e.PaintParts &= ~(DataGridViewPaintParts.ContentForeground | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus);
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            base.OnCellPainting(e);

            // The top-left corner cell and the row headers are painted without their content
            // background; a selected row's header then gets a centred, checked checkbox glyph.
            if (e.ColumnIndex == -1 && e.RowIndex == -1)
            {
                e.Paint(e.ClipBounds, e.PaintParts & ~DataGridViewPaintParts.ContentBackground);
                e.Handled = true;
                return;
            }

            if (e.ColumnIndex == -1)
            {
                e.Paint(e.ClipBounds, e.PaintParts & ~(DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground));
                e.Handled = true;
                if (e.State.HasFlag(DataGridViewElementStates.Selected))
                {
                    Size glyphSize = CheckBoxRenderer.GetGlyphSize(e.Graphics, CheckBoxState.CheckedNormal);
                    Rectangle glyphBounds = e.CellBounds;
                    glyphBounds.Offset((glyphBounds.Width - glyphSize.Width) / 2,
                                       (glyphBounds.Height - glyphSize.Height) / 2);
                    CheckBoxRenderer.DrawCheckBox(e.Graphics, glyphBounds.Location, CheckBoxState.CheckedNormal);
                }
            }
            else if (e.RowIndex == -1)
            {
                // In multiline mode the base header cells are only covered with the background
                // colour, because OnPaint draws the real headers over the same strip afterwards.
                if (IsMultiline)
                {
                    using (Brush backBrush = new SolidBrush(BackgroundColor))
                    {
                        e.Graphics.FillRectangle(backBrush, e.ClipBounds);    // back colors
                    }
                    e.Handled = true;
                    return;
                }

                e.Paint(e.ClipBounds, e.PaintParts & ~(DataGridViewPaintParts.ContentBackground | DataGridViewPaintParts.ContentForeground));
                DataGridViewCellStyle cellStyle = e.CellStyle;
                TextFormatFlags flags = Convert(cellStyle.Alignment) | TextFormatFlags.EndEllipsis;
                // Single-line headers are painted by hand so EndEllipsis trims long text and the
                // sort arrow from DrawSortState is drawn in place of the grid's own glyph.
                TextRenderer.DrawText(e.Graphics, e.Value.ToString(),
                                      cellStyle.Font, e.CellBounds, cellStyle.ForeColor, flags);

                e.Handled = true;
                if (sortedColumn != null && sortedColumn.Index == e.ColumnIndex)
                {
                    DrawSortState(e.Graphics, e.CellBounds);
                }
            }
            else if (e.RowIndex < RowCount && e.PaintParts.HasFlag(DataGridViewPaintParts.ContentForeground))
            {
                if (Columns[e.ColumnIndex].DataPropertyName == "thumbnails")
                {
                    Color foreColor, backColor;
                    GetColors(e.State, e.CellStyle, out foreColor, out backColor);
                    DataRow rootRow = GetRow(e.RowIndex);
                    DrawThumbnails(rootRow, e.Graphics, e.CellBounds, e.CellStyle.Font, foreColor, backColor);
                    e.Paint(e.CellBounds, DataGridViewPaintParts.Border | DataGridViewPaintParts.ErrorIcon);
                    e.Handled = true;
                }
                else
                {
                    e.Paint(e.CellBounds, e.PaintParts & ~DataGridViewPaintParts.Focus);
                    e.Handled = true;
                }

                if (CurrentCellAddress.X == e.ColumnIndex && CurrentCellAddress.Y == e.RowIndex)
                {
                    DrawFocusRectangle(e);
                }
            }
        }

        protected override void OnRowPostPaint(DataGridViewRowPostPaintEventArgs e)
        {
            base.OnRowPostPaint(e);

            if (!IsMultiline)
            {
                return;
            }

            // The row spans the visible columns from just after the row header. With
            // CellBorderStyle None in multiline mode there are no cell borders, so a grid-coloured
            // line is drawn at the row's bottom to part the rows.
            Rectangle rowBounds = e.RowBounds;
            rowBounds.X = RowHeadersWidth + BORDER_WIDTH;
            rowBounds.Width = VisibleColumnsWidth;

            using (Pen pen = new Pen(GridColor))
            {
                int horizontalLineY = rowBounds.Bottom - BORDER_WIDTH;
                e.Graphics.DrawLine(pen, rowBounds.X, horizontalLineY, rowBounds.Right, horizontalLineY);
            }

            DataRow rootRow = GetRow(e.RowIndex);
            if (rootRow == null)
            {
                return;
            }

            // Only the current row has a focused column; its cell gets the focus frame in the loop
            // below.
            DataGridViewColumn focusedColumn = (e.RowIndex == CurrentCellAddress.Y) ? CurrentCell.OwningColumn : null;

            Point startPoint = rowBounds.Location;
            startPoint.X -= HorizontalScrollingOffset;
            Color foreColor, backColor;
            // Mono's InheritedRowStyle leaves out the grid's style, so it is laid over that here.
            var rowStyle = new DataGridViewCellStyle(DefaultCellStyle);
            rowStyle.ApplyStyle(e.InheritedRowStyle);
            GetColors(e.State, rowStyle, out foreColor, out backColor);

            RectangleF prevClipBounds = e.Graphics.ClipBounds;
            e.Graphics.SetClip(rowBounds);

            try
            {
                // Each column's Tag rectangle, shifted to the row's origin and the scroll
                // position, is filled with that column's content. Thumbnails are drawn on a
                // transparent background so the row's selection colour shows through. Text is
                // formatted by Format and wraps only when the column's WrapMode is True; otherwise
                // it ends with an ellipsis.
                foreach (DataGridViewColumn viewColumn in Columns)
                {
                    Rectangle cellRect = GetCellBounds(viewColumn);
                    if (!cellRect.IsEmpty)
                    {
                        cellRect.Offset(startPoint);
                        // Built here because Mono's column InheritedStyle leaves out the grid's
                        // style, the font among it.
                        var cellStyle = new DataGridViewCellStyle(DefaultCellStyle);
                        cellStyle.ApplyStyle(viewColumn.DefaultCellStyle);

                        if (viewColumn.DataPropertyName == "thumbnails")
                        {
                            DrawThumbnails(rootRow, e.Graphics, cellRect, cellStyle.Font, foreColor, Color.Transparent);
                        }
                        else
                        {
                            object data = GetData(rootRow, viewColumn);
                            if (data != null)
                            {
                                string cellValue = Format(cellStyle.Format, data);
                                TextFormatFlags flags = Convert(cellStyle.Alignment) | TextFormatFlags.PreserveGraphicsClipping;
                                flags |= (cellStyle.WrapMode == DataGridViewTriState.True) ?
                                         TextFormatFlags.WordBreak :
                                         TextFormatFlags.EndEllipsis;

                                TextRenderer.DrawText(e.Graphics, cellValue,
                                                      cellStyle.Font, cellRect, foreColor, flags);
                            }
                        }

                        if (viewColumn == focusedColumn)
                        {
                            DrawFocusRectangle(e.Graphics, cellRect, foreColor);
                            // The focus frame's position is remembered so OnCurrentCellChanged can
                            // repaint it away once focus moves.
                            prevFocus = cellRect;
                        }
                    }
                }
            }
            catch (TimeoutException ex)
            {
                // A lock timeout while reading any cell writes its message across the whole row
                // instead.
                TextRenderer.DrawText(e.Graphics, ex.Message,
                                      rowStyle.Font, e.RowBounds, foreColor);
            }

            e.Graphics.SetClip(prevClipBounds);
        }

        protected override void OnRowHeightInfoPushed(DataGridViewRowHeightInfoPushedEventArgs e)
        {
            base.OnRowHeightInfoPushed(e);

            // All rows take the pushed height, so the first displayed row is moved to keep the
            // resized row near the same spot on screen. For example, with row 10 first displayed,
            // row 20 pushed from 20 to 40 pixels: (20 − 10) × (40 − 20) = 200, 200 / 40 = 5, so
            // row 15 becomes first displayed. An index of 0 or less is not applied.
            int displayedIndex = FirstDisplayedScrollingRowIndex;
            int eyeLevel = (e.RowIndex - displayedIndex) * (e.Height - RowTemplate.Height);
            displayedIndex += eyeLevel / e.Height;

            SetRowHeight(e.Height);
            e.Handled = true;

            if (0 < displayedIndex)
            {
                FirstDisplayedScrollingRowIndex = displayedIndex;
            }
        }

        protected override void OnCurrentCellChanged(EventArgs e)
        {
            base.OnCurrentCellChanged(e);

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            int rowIndex = CurrentCellAddress.Y;
            // Moving between columns of the same row, or Ctrl-clicking, leaves the base grid
            // nothing to repaint in multiline mode, because the focus frame and selection are
            // drawn over the whole row, so the row is invalidated here.
            if (rowIndex != -1 && (rowIndex == prevRowIndex || ModifierKeys.HasFlag(Keys.Control)))
            {
                InvalidateRow(rowIndex);
            }
            prevRowIndex = rowIndex;

            if (!prevFocus.IsEmpty)
            {
                Invalidate(prevFocus);
                prevFocus = Rectangle.Empty;
            }
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            if (AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
            {
                int entireWidth = GetViewSize().Width;
                widthScale = VisibleColumnsWidth / (double)entireWidth;
            }
        }

        protected override void OnAutoSizeColumnsModeChanged(DataGridViewAutoSizeColumnsModeEventArgs e)
        {
            base.OnAutoSizeColumnsModeChanged(e);

            if (!IsMultiline)
            {
                return;
            }

            // for multiline mode
            int entireWidth = GetViewSize().Width;
            // Entering Fill mode only refreshes the scale. Leaving it restores the even split of
            // the layout width, and widthScale falls to 0, which GetCellBounds does not read
            // outside Fill mode.
            if (AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
            {
                widthScale = VisibleColumnsWidth / (double)entireWidth;
            }
            else
            {
                SetAllColumnWidths(entireWidth);
                widthScale = 0;
            }
        }

        /// <summary>
        /// Returns a column's Tag rectangle in layout coordinates, or an empty rectangle for a
        /// column without a Tag. In Fill mode X and Width are scaled by widthScale: with a scale of
        /// 1.5, a Tag at X 100 and width 60 becomes X 150 and width 90. Callers add the row-header
        /// and scroll offsets themselves.
        /// </summary>
        private Rectangle GetCellBounds(DataGridViewColumn viewColumn)
        {
            var columnBounds = Rectangle.Empty;
            object boundsTag = viewColumn.Tag;
            if (boundsTag != null)
            {
                columnBounds = (Rectangle)boundsTag;
                if (AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill)
                {
                    columnBounds.X = (int)(columnBounds.X * widthScale);
                    columnBounds.Width = (int)(columnBounds.Width * widthScale);
                }
            }
            return columnBounds;
        }

        public void ChangeView(bool multiline)
        {
            // The resize flags set here are what IsMultiline reads, so they must change before
            // anything below that depends on the layout. Multiline mode also turns off cell
            // tooltips and cell borders.
            AllowUserToResizeRows = !multiline;
            AllowUserToResizeColumns = !multiline;
            ShowCellToolTips = !multiline;
            CellBorderStyle = multiline ? DataGridViewCellBorderStyle.None : DataGridViewCellBorderStyle.Single;

            int rowHeight, columnHeadersHeight;
            int[] columnWidths;

            if (multiline)
            {
                Size viewSize = GetViewSize();
                rowHeight = viewSize.Height;
                columnHeadersHeight = viewSize.Height;
                columnWidths = new[] { viewSize.Width };

                // The single-line height and widths are saved on every switch into multiline mode,
                // so a second call in a row would save the multiline values in their place.
                singlelineHeight = RowTemplate.Height;
                singlelineWidths = new int[ColumnCount];
                for (int i = 0; i < singlelineWidths.Length; i++)
                {
                    singlelineWidths[i] = Columns[i].Width;
                }
            }
            else
            {
                // Switching to single-line before multiline mode has ever been entered leaves the
                // grid unchanged, because there are no saved widths to restore.
                if (singlelineWidths == null)
                {
                    return;
                }
                rowHeight = singlelineHeight;
                columnHeadersHeight = -1;    // unused
                columnWidths = singlelineWidths;
            }

            // SetRowHeight rebinds the data source, which resets scrolling, so the first displayed
            // row is saved first and restored after.
            int firstRowIndex = FirstDisplayedScrollingRowIndex;
            SetRowHeight(rowHeight);
            if (firstRowIndex != -1)
            {
                FirstDisplayedScrollingRowIndex = firstRowIndex;
            }

            if (multiline)
            {
                if (4 <= rowHeight)
                {
                    ColumnHeadersHeight = columnHeadersHeight;
                }
                SetAllColumnWidths(columnWidths[0]);
            }
            else
            {
                AutoResizeColumnHeadersHeight();
                // Auto-sizing is turned off while widths are assigned, so the grid keeps the given
                // values, and is turned back on after. A column beyond the saved list gets a width
                // of 100.
                DataGridViewAutoSizeColumnsMode prevMode = AutoSizeColumnsMode;
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                for (int i = 0; i < ColumnCount; i++)
                {
                    Columns[i].Width = i < columnWidths.Length ? columnWidths[i] : 100;
                }
                AutoSizeColumnsMode = prevMode;
            }
        }

        /// <summary>
        /// Sum of the visible columns' widths, counted here because Mono's
        /// Columns.GetColumnsWidth always returns 0.
        /// </summary>
        private int VisibleColumnsWidth => Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).Sum(column => column.Width);

        /// <summary>
        /// The layout's size is the largest right edge and bottom edge among the Tag rectangles, in
        /// pixels after OnColumnAdded's conversion; without any Tag it is 0 by 0. It gives the
        /// multiline row height, the header height and the width split over the grid columns.
        /// </summary>
        private Size GetViewSize()
        {
            int width = 0;
            int height = 0;
            foreach (DataGridViewColumn viewColumn in Columns)
            {
                if (viewColumn.Tag != null)
                {
                    var rect = (Rectangle)viewColumn.Tag;
                    if (width < rect.Right)
                    {
                        width = rect.Right;
                    }
                    if (height < rect.Bottom)
                    {
                        height = rect.Bottom;
                    }
                }
            }
            return new Size(width, height);
        }

        /// <summary>
        /// The width is split evenly, and the first column takes the remainder so the total is
        /// exact. For example, 100 over 3 columns gives 33 each and 100 − 66 = 34 for the first.
        /// widthScale is then set from the real total, for GetCellBounds.
        /// </summary>
        private void SetAllColumnWidths(int entireWidth)
        {
            int columnCount = ColumnCount;
            if (columnCount == 0)
            {
                return;
            }

            DataGridViewAutoSizeColumnsMode prevMode = AutoSizeColumnsMode;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            int columnWidth = entireWidth / columnCount;
            for (int i = 0; i < columnCount; i++)
            {
                Columns[i].Width = i == 0 ? entireWidth - (columnWidth * (columnCount - 1)) : columnWidth;
            }
            AutoSizeColumnsMode = prevMode;
            widthScale = VisibleColumnsWidth / (double)entireWidth;
        }

        /// <summary>
        /// The data source is unbound and rebound around the template change, so the rows are
        /// created again from RowTemplate and take the new height.
        /// </summary>
        private void SetRowHeight(int height)
        {
            object source = DataSource;
            DataSource = null;
            RowTemplate.Height = height;
            DataSource = source;
        }

        /// <summary>
        /// Marks a column as sorted, glyph and fields alike, without reordering any rows; a name
        /// with no matching column changes nothing.
        /// </summary>
        public void InitViewColumnSort(string columnName, SortOrder columnOrder)
        {
            DataGridViewColumn viewColumn = Columns[columnName];
            if (viewColumn != null)
            {
                viewColumn.HeaderCell.SortGlyphDirection = columnOrder;

                sortedColumn = viewColumn;
                sortOrder = columnOrder;
            }
        }

        private void Sort(int columnIndex)
        {
            DataGridViewColumn viewColumn = Columns[columnIndex];
            DataGridViewColumnHeaderCell headerCell = viewColumn.HeaderCell;
            // Clicking the sorted column flips its order. A column not yet sorted starts
            // ascending, and the old sorted column loses its glyph if it still belongs to a grid.
            // sortOrder then follows the clicked header's glyph.
            switch (headerCell.SortGlyphDirection)
            {
                case SortOrder.Ascending:
                    headerCell.SortGlyphDirection = SortOrder.Descending;
                    break;

                case SortOrder.Descending:
                    headerCell.SortGlyphDirection = SortOrder.Ascending;
                    break;

                case SortOrder.None:
                    headerCell.SortGlyphDirection = SortOrder.Ascending;
                    if (sortedColumn != null && sortedColumn.DataGridView != null)
                    {
                        sortedColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
                    }
                    sortedColumn = viewColumn;
                    break;
            }
            sortOrder = headerCell.SortGlyphDirection;

            IEnumerable<DataRow> sortedRows;
            // The bound rows are copied into an array under the read lock, so sorting works on a
            // snapshot while UpdateDataSource may change the list; the sorted result is bound as a
            // new list by SetDataSource.
            if (dataSourceLock.TryEnterReadLock(lockTimeout))
            {
                try
                {
                    sortedRows = ((IEnumerable<DataRow>)DataSource).ToArray();
                }
                finally
                {
                    dataSourceLock.ExitReadLock();
                }
            }
            else
            {
                throw new TimeoutException(string.Format(Resources.operationTimedOut, "Sort"));
            }
            List<DataRow> rows = Sort(sortedRows).ToListEx();

            SetDataSource(rows);
        }

        public IEnumerable<DataRow> Sort(IEnumerable<DataRow> rows)
        {
            // The key is chosen from the sorted column's name. Error columns sort by row error
            // text through a DataRelationTracer, string columns by string and other columns by
            // their boxed value. An empty sequence, no sorted column, or a name no
            // DataColumnTracer resolves returns the rows unchanged. Rows that have left their
            // table or been deleted get a null key.
            DataRow firstRow = rows.FirstOrDefaultEx();
            if (firstRow == null || sortedColumn == null)
            {
                return rows;
            }

            DataRelationCollection relations = firstRow.Table.DataSet.Relations;
            IEnumerable<DataRow> sortedRows;
            string columnName = sortedColumn.Name;
            if (columnName == "error" || columnName.EndsWith(".error", StringComparison.Ordinal))
            {
                DataRelationTracer relationTracer = DataRelationTracer.Create(relations, columnName);
                sortedRows = Sort(rows, row =>
                {
                    try
                    {
                        return row.GetRowError(relationTracer);
                    }
                    catch (RowNotInTableException) { }
                    catch (DeletedRowInaccessibleException) { }
                    return null;
                });
            }
            else
            {
                DataColumnTracer columnTracer = DataColumnTracer.Create(relations, columnName);
                if (columnTracer == null)
                {
                    sortedRows = rows;
                }
                else if (columnTracer.DataType == typeof(string))
                {
                    sortedRows = Sort(rows, row =>
                    {
                        try
                        {
                            return row.GetData<string>(columnTracer);
                        }
                        catch (RowNotInTableException) { }
                        catch (DeletedRowInaccessibleException) { }
                        return null;
                    });
                }
                else
                {
                    sortedRows = Sort(rows, row =>
                    {
                        try
                        {
                            return row.GetData<object>(columnTracer);
                        }
                        catch (RowNotInTableException) { }
                        catch (DeletedRowInaccessibleException) { }
                        return null;
                    });
                }
            }

            return sortedRows;
        }

        /// <summary>
        /// OrderBy and OrderByDescending run lazily, so keySelector is only called when the result
        /// is enumerated, as by ToListEx in Sort(int). An order of None throws, so callers must set
        /// sortOrder to Ascending or Descending first.
        /// </summary>
        private IEnumerable<DataRow> Sort<T>(IEnumerable<DataRow> rows, Func<DataRow, T> keySelector)
        {
            IComparer<T> comparer = Comparer<T>.Default;
            switch (sortOrder)
            {
                case SortOrder.Ascending:
                    return rows.OrderBy(keySelector, comparer);

                case SortOrder.Descending:
                    return rows.OrderByDescending(keySelector, comparer);

                default:
                    throw new NotImplementedException(string.Format("unexpected order: {0}", sortOrder));
            }
        }

        private void DrawSortState(Graphics graphics, Rectangle bounds)
        {
            if (sortOrder != SortOrder.None)
            {
                Image sortIcon = sortIcons.Images[sortOrder.ToString()];
                // The arrow is centred across the header and placed two border widths below its
                // top.
                bounds.Offset((bounds.Width - sortIcon.Width) / 2, BORDER_WIDTH * 2);
                graphics.DrawImageUnscaled(sortIcon, bounds.Location);
            }
        }

        public int SetDataSource(IList<DataRow> rows)
        {
            // The rows are wrapped in a new BindingList, and the grid is rebound on the UI thread:
            // directly when already on it, otherwise by BeginInvoke. The returned count is
            // therefore known before a queued rebind has run.
            IList bindingRows = new BindingList<DataRow>(rows);
            if (!IsDisposed)
            {
                var invoker = new MethodInvoker(
                    () =>
                    {
                        if (CurrentRow == null)
                        {
                            DataSource = bindingRows;
                            return;
                        }

                        // The DataRow behind the current row and the current column are kept
                        // across the rebind, so the same row stays current at its new index.
                        // RowEnter and SelectionChanged are held back until EndBindUpdating. If
                        // setting CurrentCell throws IndexOutOfRangeException, the list's
                        // CurrencyManager is refreshed and the cell is set once more.
                        object row = CurrentRow.DataBoundItem;
                        int columnIndex = CurrentCellAddress.X;
                        int origOffset = HorizontalScrollingOffset;

                        BeginBindUpdating();
                        DataSource = bindingRows;
                        int rowIndex = bindingRows.IndexOf(row);
                        if (rowIndex != -1)
                        {
                            try
                            {
                                CurrentCell = this[columnIndex, rowIndex];
                            }
                            catch (IndexOutOfRangeException)
                            {
                                ((CurrencyManager)BindingContext[bindingRows]).Refresh();
                                CurrentCell = this[columnIndex, rowIndex];
                            }
                        }
                        EndBindUpdating();
                        HorizontalScrollingOffset = origOffset;
                    });
                if (InvokeRequired)
                {
                    BeginInvoke(invoker);
                }
                else
                {
                    invoker();
                }
            }
            return bindingRows.Count;
        }

        public int UpdateDataSource(IEnumerable<DataRow> add, IEnumerable<DataRow> remove)
        {
            var bindingRows = (BindingList<DataRow>)DataSource;
            bool changed = false;
            // Both changes happen under the write lock with list events off, so the grid is told
            // only once, through ResetBindings below. Removals come first; an added row is skipped
            // when it is detached or already in the list. An InvalidOperationException during the
            // changes is swallowed, and the list keeps whatever was done before it.
            if (dataSourceLock.TryEnterWriteLock(lockTimeout))
            {
                bindingRows.RaiseListChangedEvents = false;
                try
                {
                    if (remove != null)
                    {
                        foreach (DataRow row in remove)
                        {
                            if (bindingRows.Remove(row))
                            {
                                changed = true;
                            }
                        }
                    }
                    if (add != null)
                    {
                        foreach (DataRow row in add)
                        {
                            if (!row.RowState.HasFlag(DataRowState.Detached) && !bindingRows.Contains(row))
                            {
                                bindingRows.Add(row);
                                changed = true;
                            }
                        }
                    }
                }
                catch (InvalidOperationException) { }
                finally
                {
                    bindingRows.RaiseListChangedEvents = true;
                    dataSourceLock.ExitWriteLock();
                }
            }
            else
            {
                throw new TimeoutException(string.Format(Resources.operationTimedOut, "Update"));
            }

            // The grid is refreshed only when the list really changed. The current column, first
            // displayed row and horizontal scroll are saved first and restored after
            // ResetBindings. Selected rows are saved as DataRows, unless the call only removes
            // rows, and are selected again wherever they now sit.
            if (changed && !IsDisposed)
            {
                var invoker = new MethodInvoker(
                    () =>
                    {
                        Point currCell = CurrentCellAddress;
                        int columnIndex = currCell.X;
                        int firstRowIndex = FirstDisplayedScrollingRowIndex;
                        int origOffset = HorizontalScrollingOffset;
                        List<object> selectedRows = null;
                        if (add != null || remove == null)
                        {
                            DataGridViewSelectedRowCollection rows = SelectedRows;
                            selectedRows = new List<object>(rows.Count);
                            foreach (DataGridViewRow viewRow in rows)
                            {
                                try
                                {
                                    var row = (DataRow)viewRow.DataBoundItem;
                                    if (row != null && !row.RowState.HasFlag(DataRowState.Detached))
                                    {
                                        selectedRows.Add(row);
                                    }
                                }
                                catch (IndexOutOfRangeException) { }
                            }
                        }

                        BeginBindUpdating();
                        bindingRows.ResetBindings();
                        if (CurrentRow != null && columnIndex != -1 && columnIndex != CurrentCellAddress.X)
                        {
                            CurrentCell = CurrentRow.Cells[columnIndex];
                        }
                        if (selectedRows != null && 0 < selectedRows.Count)
                        {
                            foreach (DataGridViewRow viewRow in Rows)
                            {
                                try
                                {
                                    // Each matched row is removed from the saved list, so the scan
                                    // stops as soon as every saved selection is restored.
                                    if (selectedRows.Remove(viewRow.DataBoundItem))
                                    {
                                        viewRow.Selected = true;
                                        if (selectedRows.Count == 0)
                                        {
                                            break;
                                        }
                                    }
                                }
                                catch (IndexOutOfRangeException) { }
                            }
                        }
                        EndBindUpdating();
                        if (0 <= firstRowIndex && firstRowIndex < RowCount)
                        {
                            FirstDisplayedScrollingRowIndex = firstRowIndex;
                        }
                        HorizontalScrollingOffset = origOffset;
                    });
                if (InvokeRequired)
                {
                    BeginInvoke(invoker);
                }
                else
                {
                    invoker();
                }
            }
            return bindingRows.Count;
        }

        public void InvalidateRow(DataRow row)
        {
            // Called from worker threads too. Mono's Invalidate is not thread-safe, so it runs on
            // the UI thread.
            if (InvokeRequired)
            {
                if (!IsDisposed)
                {
                    BeginInvoke((MethodInvoker)(() => InvalidateRow(row)));
                }
                return;
            }

            if (Visible && DataSource != null)
            {
                // The row's index in the bound list is its grid row index; rows not yet in the
                // grid are skipped.
                int rowIndex = ((IList)DataSource).IndexOf(row);
                if (rowIndex != -1 && rowIndex < RowCount)
                {
                    InvalidateRow(rowIndex);
                }
            }
        }

        public void InvalidateColumn(string columnName)
        {
            // An unknown name or a hidden grid invalidates nothing.
            DataGridViewColumn viewColumn = Columns[columnName];
            if (Visible && viewColumn != null)
            {
                int columnIndex = Columns.IndexOf(viewColumn);
                InvalidateColumn(columnIndex);
            }
        }

        private void InvalidateCell(string columnName, DataRow row)
        {
            // Deletes come from worker threads too; see InvalidateRow.
            if (InvokeRequired)
            {
                if (!IsDisposed)
                {
                    BeginInvoke((MethodInvoker)(() => InvalidateCell(columnName, row)));
                }
                return;
            }

            DataGridViewColumn viewColumn = Columns[columnName];
            IList dataSource = (IList)DataSource;
            if (viewColumn != null && dataSource != null)
            {
                int rowIndex = dataSource.IndexOf(row);
                if (rowIndex != -1 && rowIndex < RowCount)
                {
                    // In multiline mode every column's content is drawn across the whole row, so
                    // the whole row is repainted rather than one grid cell.
                    if (!IsMultiline)
                    {
                        int columnIndex = Columns.IndexOf(viewColumn);
                        InvalidateCell(columnIndex, rowIndex);
                    }
                    else
                    {
                        InvalidateRow(rowIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Takes row changes from a child table whose name is also the grid column showing it, and
        /// maps the child row to the root row through the table's first parent relation. A delete
        /// repaints at once; a commit of a row still attached repaints later on the UI thread, if
        /// the grid is still visible then.
        /// </summary>
        public void InvalidateCell(object sender, DataRowChangeEventArgs e)
        {
            if (!Visible)
            {
                return;
            }

            var childTable = (DataTable)sender;
            string columnName = childTable.TableName;
            DataRow rootRow = e.Row.GetParentRow(childTable.ParentRelations[0]);
            if (e.Action.HasFlag(DataRowAction.Delete))
            {
                InvalidateCell(columnName, rootRow);
                return;
            }

            if (e.Action.HasFlag(DataRowAction.Commit) && !e.Row.RowState.HasFlag(DataRowState.Detached) && !IsDisposed)
            {
                BeginInvoke(
                    (MethodInvoker)(() =>
                                    {
                                        if (Visible)
                                        {
                                            InvalidateCell(columnName, rootRow);
                                        }
                                    }));
            }
        }

        /// <summary>
        /// True only when the row is in the bound list, within the grid's row count, and displayed
        /// on screen; any exception while reading that returns false.
        /// </summary>
        public bool IsDisplayed(DataRow row)
        {
            var sourceList = (IList)DataSource;
            if (sourceList != null)
            {
                int rowIndex = sourceList.IndexOf(row);
                if (rowIndex != -1 && rowIndex < RowCount)
                {
                    try
                    {
                        return Rows[rowIndex].Displayed;
                    }
                    catch (ArgumentOutOfRangeException) { }
                    catch (ArgumentException) { }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the DataRow behind a grid row, or null when the index is out of range, nothing
        /// is bound there, or the row is detached.
        /// </summary>
        public DataRow GetRow(int index)
        {
            try
            {
                var rootRow = (DataRow)Rows[index].DataBoundItem;
                if (rootRow != null && !rootRow.RowState.HasFlag(DataRowState.Detached))
                {
                    return rootRow;
                }
            }
            catch (IndexOutOfRangeException) { }  // Rows[index]
            return null;
        }

        private static object GetData(DataRow rootRow, DataGridViewColumn viewColumn)
        {
            object data = null;
            try
            {
                string dataPropertyName = viewColumn.DataPropertyName;
                // Error columns show the row error text for that name. Other columns show the
                // value found by GetData on the row. A column typed TimeSpan holds seconds as a
                // double, so 90.0 shows as 00:01:30. Missing or deleted rows give null, and the
                // cell keeps the base value.
                if (dataPropertyName == "error" || dataPropertyName.EndsWith(".error", StringComparison.Ordinal))
                {
                    data = rootRow.GetRowError(dataPropertyName);
                }
                else
                {
                    object val = rootRow.GetData<object>(dataPropertyName);
                    if (val != null)
                    {
                        if (viewColumn.ValueType == typeof(TimeSpan))
                        {
                            data = TimeSpan.FromSeconds((double)val);
                        }
                        else
                        {
                            data = val;
                        }
                    }
                }
            }
            catch (RowNotInTableException) { }
            catch (DeletedRowInaccessibleException) { }

            return data;
        }

        private void DrawThumbnails(DataRow rootRow, Graphics graphics, Rectangle bounds, Font font, Color textColor, Color backColor)
        {
            string stateText;
            Thumbnails images = null;
            try
            {
                images = GetThumbnails(rootRow, out stateText);
            }
            catch (TimeoutException ex)
            {
                stateText = ex.Message;
            }

            if (images != null && !images.IsEmpty)
            {
                // With a setting below 1, the count is how many frames of the cell's height fit
                // across its width, rounded up: for example, if height × FrameAspect came to 80, a
                // 400-wide cell would get 5.
                int thumbCount = this.thumbCount;
                if (thumbCount < 1)
                {
                    thumbCount = (int)Math.Ceiling(bounds.Width / (bounds.Height * Thumbnails.FrameAspect));
                }
                using (Bitmap background = images.CreateImages(bounds.Size, thumbCount, backColor))
                {
                    graphics.DrawImage(background, bounds.Location);
                }
            }
            else if (backColor.A != 0)
            {
                using (Brush backBrush = new SolidBrush(backColor))
                {
                    graphics.FillRectangle(backBrush, bounds);
                }
            }

            // The state text, such as loading or file not found, is drawn centred over whatever
            // was painted.
            if (!string.IsNullOrWhiteSpace(stateText))
            {
                TextRenderer.DrawText(graphics, stateText, font, bounds, textColor,
                                      TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter |
                                      TextFormatFlags.PreserveGraphicsClipping);
            }
        }

        private Thumbnails GetThumbnails(DataRow rootRow, out string state)
        {
            state = null;
            if (rootRow == null)
            {
                return null;
            }

            try
            {
                // With no thumbnails child row yet, ReadingNeeded is raised for a file that exists
                // and the cell shows the "creating" text; otherwise it shows "file not found".
                // With a child row, a null result means the images are still loading, and an empty
                // one means there are none. Rows gone from their table give null and no text.
                DataRow childRow = rootRow.GetChildRow("thumbnails");
                if (childRow == null)
                {
                    if (File.Exists(rootRow.GetData<string>("path")))
                    {
                        ReadingNeeded.Invoke(this, new DataRowEventArgs(rootRow));
                        state = Resources.creating;
                    }
                    else
                    {
                        state = Resources.fileNotFound;
                    }
                }
                else
                {
                    Thumbnails images = Thumbnails.GetThumbnails(childRow, this);
                    if (images == null)
                    {
                        state = Resources.loading;
                    }
                    else if (images.IsEmpty)
                    {
                        state = Resources.noImages;
                    }
                    return images;
                }
            }
            catch (RowNotInTableException) { }
            catch (DeletedRowInaccessibleException) { }
            return null;
        }

        public void Play(object sender, EventArgs e)
        {
            DataGridViewRow viewRow = CurrentRow;
            if (Notice.IsNull(viewRow))
            {
                return;
            }

            try
            {
                // The file is played from the current row's path column.
                MediaFile.Play(((DataRow)viewRow.DataBoundItem).GetData<string>("path"));
            }
            catch (Win32Exception ex) when (ex.ErrorCode == (int)COMErrorCode.E_FAIL)
            {
                string message = Resources.noApplicationIsAssociated;
                MessageBoxEx.Show(this, message, Resources.unableToPlayFile, MessageBoxIcon.Hand);
            }
            catch (SystemException ex) when (ex is FileNotFoundException ||
                                             ex is RowNotInTableException ||
                                             ex is DeletedRowInaccessibleException)
            {
                MessageBoxEx.Show(this, ex, Resources.unableToPlayFile);
            }
        }

        private void Copy(object sender, EventArgs e)
        {
            DataGridViewCell cell = CurrentCell;
            if (Notice.IsNull(cell))
            {
                return;
            }

            DataObject dataObject = null;
            // String cells are put on the clipboard as text, CSV and HTML, so spreadsheets paste
            // one cell. The text is the displayed value, already run through OnCellFormatting.
            if (cell.ValueType == typeof(string))
            {
                // Copied as text format
                var text = (string)cell.FormattedValue;    // formatted by OnCellFormatting
                dataObject = new DataObject(text);

                // Copied as CommaSeparatedValue format for Excel
                string cellValue;
                // CSV quoting: text with a quote has each quote doubled and is wrapped in quotes,
                // so a"b becomes "a""b". Text with a comma or CRLF is only wrapped. Other text is
                // left as it is.
                if (text.IndexOf('"') != -1)
                {
                    cellValue = string.Format("\"{0}\"", text.Replace("\"", "\"\""));
                }
                else if (text.IndexOf(',') != -1 || text.IndexOf("\r\n", StringComparison.Ordinal) != -1)
                {
                    cellValue = string.Format("\"{0}\"", text);
                }
                else
                {
                    cellValue = text;
                }
                dataObject.SetData(DataFormats.CommaSeparatedValue, cellValue);

                // Copied as formatted HTML format for Excel
                // http://msdn.microsoft.com/en-us/library/ms649015(VS.85).aspx
                var htmlHeaders = new[] {
                    "Version:1.0\r\n" +
                    "StartHTML:{0:00000000}\r\n" +
                    "EndHTML:{1:00000000}\r\n" +
                    "StartFragment:{2:00000000}\r\n" +
                    "EndFragment:{3:00000000}\r\n",
                    "<HTML><BODY><!--StartFragment-->",
                    "<!--EndFragment--></BODY></HTML>"
                };
                string encodedText = HttpUtility.HtmlEncode(text);
                string htmlFragment = "<TABLE><TR><TD>" +    // Required for formatted HTML
                                      encodedText.Replace("\r\n", "\n").Replace("\n", "<br style='mso-data-placement:same-cell'>") +
                                      "</TD></TR></TABLE>";
                // Each offset placeholder such as {0:00000000} is 12 characters but prints 8
                // digits, 4 fewer, so subtracting 4 per placeholder × 4 placeholders from the
                // header template's length gives the printed header length, which is where the
                // HTML starts.
                int startHTML = htmlHeaders[0].Length - "{0:}".Length * 4;
                int startFragment = startHTML + htmlHeaders[1].Length;
                // The offsets count UTF-8 bytes: the header and markup are ASCII, one byte per
                // character, and the fragment is counted with Encoding.UTF8.GetByteCount.
                int endFragment = startFragment + Encoding.UTF8.GetByteCount(htmlFragment);
                int endHTML = endFragment + htmlHeaders[2].Length;
                string html = string.Format(htmlHeaders[0], startHTML, endHTML, startFragment, endFragment) +
                              htmlHeaders[1] + htmlFragment + htmlHeaders[2];
                dataObject.SetData(DataFormats.Html, html);
            }
            else
            {
                // Non-string cells copy the raw data value as plain text rather than the formatted
                // display.
                var row = (DataRow)cell.OwningRow.DataBoundItem;
                string dataPropertyName = cell.OwningColumn.DataPropertyName;
                try
                {
                    object data = row.GetData<object>(dataPropertyName);
                    if (data != null)
                    {
                        dataObject = new DataObject(data.ToString());
                    }
                }
                catch (RowNotInTableException) { }
                catch (DeletedRowInaccessibleException) { }
            }

            if (dataObject != null)
            {
                try
                {
                    // Passing true keeps the data on the clipboard after the application exits; a
                    // clipboard failure is shown in a message box.
                    Clipboard.SetDataObject(dataObject, true);
                }
                catch (ExternalException ex)
                {
                    MessageBoxEx.Show(this, ex, Resources.failedToCopyToClipboard);
                }
            }
        }

        public void RenameFile(object sender, EventArgs e)
        {
            DataGridViewRow viewRow = CurrentRow;
            if (Notice.IsNull(viewRow))
            {
                return;
            }

            try
            {
                FileManager.RenameFile(((DataRow)viewRow.DataBoundItem).GetData<string>("path"), this);
            }
            catch (RowNotInTableException) { }
            catch (DeletedRowInaccessibleException) { }
            catch (TimeoutException ex)
            {
                MessageBoxEx.Show(this, ex, Resources.failedToRenameFile);
            }
        }

        public void CopyOrMoveFile(object sender, EventArgs e)
        {
            bool isCopy;
            // The menu item's name chooses copy or move, so this handler serves both items; any
            // other sender throws.
            switch (((ToolStripItem)sender).Name)
            {
                case "copyMenuItem":
                    isCopy = true;
                    break;

                case "moveMenuItem":
                    isCopy = false;
                    break;

                default:
                    throw new NotImplementedException(string.Format("unexpected item: {0}", sender));
            }

            DataGridViewSelectedRowCollection rows = SelectedRows;
            var fileList = new List<FileInfo>(rows.Count);
            try
            {
                // The path of every selected row is collected. Rows gone from their table are
                // skipped, and a lock timeout stops the collecting and shows a message, but the
                // files gathered so far are still passed on.
                foreach (DataGridViewRow viewRow in rows)
                {
                    try
                    {
                        var row = (DataRow)viewRow.DataBoundItem;
                        fileList.Add(new FileInfo(row.GetData<string>("path")));
                    }
                    catch (RowNotInTableException) { }
                    catch (DeletedRowInaccessibleException) { }
                }
            }
            catch (TimeoutException ex)
            {
                string title = isCopy ? Resources.failedToCopyFile : Resources.failedToMoveFile;
                MessageBoxEx.Show(this, ex, title);
            }

            if (!Notice.NoElement(fileList))
            {
                FileManager.CopyOrMoveFile(fileList, this, isCopy);
            }
        }

        public void DeleteFile(object sender, EventArgs e)
        {
            DataGridViewSelectedRowCollection rows = SelectedRows;
            var fileList = new List<FileInfo>(rows.Count);
            var missingList = new List<DataRow>(rows.Count);
            try
            {
                foreach (DataGridViewRow viewRow in rows)
                {
                    try
                    {
                        var rootRow = (DataRow)viewRow.DataBoundItem;
                        var file = new FileInfo(rootRow.GetData<string>("path"));
                        // Selected rows whose files are gone are reported through Deleted instead
                        // of being handed to FileManager.DeleteFile.
                        if (file.Exists)
                        {
                            fileList.Add(file);
                        }
                        else
                        {
                            missingList.Add(rootRow);
                        }
                    }
                    catch (RowNotInTableException) { }
                    catch (DeletedRowInaccessibleException) { }
                }
            }
            catch (TimeoutException ex)
            {
                MessageBoxEx.Show(this, ex, Resources.failedToDeleteFile);
            }

            if (0 < missingList.Count)
            {
                Deleted.Invoke(this, new DataRowsEventArgs(missingList));
            }

            if (!Notice.NoElement(fileList))
            {
                FileManager.DeleteFile(fileList, this);
            }
        }

        public void OpenDirectory(object sender, EventArgs e)
        {
            DataGridViewRow viewRow = CurrentRow;
            if (Notice.IsNull(viewRow))
            {
                return;
            }

            try
            {
                // The current row's file is handed to FileManager.OpenDirectory as a FileInfo;
                // rows gone from their table do nothing.
                FileManager.OpenDirectory(new FileInfo(((DataRow)viewRow.DataBoundItem).GetData<string>("path")), this);
            }
            catch (RowNotInTableException) { }
            catch (DeletedRowInaccessibleException) { }
            catch (TimeoutException ex)
            {
                MessageBoxEx.Show(this, ex, Resources.failedToOpenDirectory);
            }
        }

        /// <summary>
        /// RowEnter and SelectionChanged are held back while bindUpdating is above zero, because
        /// rebinding would fire them for rows that only pass by; EndBindUpdating fires them once
        /// afterwards.
        /// </summary>
        protected override void OnRowEnter(DataGridViewCellEventArgs e)
        {
            if (bindUpdating == 0)
            {
                base.OnRowEnter(e);
            }
        }

        protected override void OnSelectionChanged(EventArgs e)
        {
            if (bindUpdating == 0)
            {
                base.OnSelectionChanged(e);
            }
        }

        /// <summary>
        /// Calls nest; every BeginBindUpdating must be matched by one EndBindUpdating, or the
        /// held-back events never fire.
        /// </summary>
        public void BeginBindUpdating()
        {
            Interlocked.Increment(ref bindUpdating);
        }

        public void EndBindUpdating()
        {
            // When the count falls to zero, RowEnter fires for the current cell, if there is one,
            // and SelectionChanged fires once, so listeners see the state left after rebinding.
            if (Interlocked.Decrement(ref bindUpdating) == 0)
            {
                Point currentPos = CurrentCellAddress;
                if (currentPos.X != -1 && currentPos.Y != -1)
                {
                    base.OnRowEnter(new DataGridViewCellEventArgs(currentPos.X, currentPos.Y));
                }
                base.OnSelectionChanged(EventArgs.Empty);
            }
        }

        private static void GetColors(DataGridViewElementStates state,
                                      DataGridViewCellStyle cellStyle,
                                      out Color foreColor, out Color backColor)
        {
            // Selected cells use the selection colours of the style, and others its normal
            // colours.
            if (state.HasFlag(DataGridViewElementStates.Selected))
            {
                foreColor = cellStyle.SelectionForeColor;
                backColor = cellStyle.SelectionBackColor;
            }
            else
            {
                foreColor = cellStyle.ForeColor;
                backColor = cellStyle.BackColor;
            }
        }

        /// <summary>
        /// Applies a cell style's format string to the value's own type. Strings ignore the format;
        /// int, long, double and TimeSpan use their ToString(format). Any other type throws
        /// NotImplementedException.
        /// </summary>
        private static string Format(string format, object value)
        {
            Type type = value.GetType();
            if (type == typeof(string))
            {
                return value.ToString();    // ignore format
            }
            if (type == typeof(int))
            {
                return ((int)value).ToString(format);
            }
            if (type == typeof(long))
            {
                return ((long)value).ToString(format);
            }
            if (type == typeof(double))
            {
                return ((double)value).ToString(format);
            }
            if (type == typeof(TimeSpan))
            {
                return ((TimeSpan)value).ToString(format);
            }
            throw new NotImplementedException(string.Format("unexpected type: {0}", type));
        }
    }
}
