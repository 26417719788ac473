/*
 * Shows one filterable list per configured column, side by side in a panel with draggable
 * splitters between them, built over the data tables passed to Init. Init must run first: it
 * stores the tables, rebuilds the lists from the saved column names, sort orders and widths, and
 * applies the auto-size setting. OnFormClosed writes those values back to the settings. The
 * panel's child order is the shared state: ListBoxes, ListWidths and both resize methods read the
 * lists from it in left-to-right order. Activating an item raises FilterActivate, and the search
 * box filters every list at once.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Alledor.Properties;

namespace Alledor
{
    partial class AggregationForm : CmdKeyDockContent
    {
        const int SPLITTER_WIDTH = 2;
        /// <summary>
        /// Smallest width in pixels that the auto-size code squeezes a column to; each splitter
        /// also gets it as its MinSize.
        /// </summary>
        const int SPLITTER_MIN_SIZE = 10;

        DataTableCollection tables;
        /// <summary>
        /// CreateLists fills panel.Controls with [splitter, list] pairs in reverse column order, so
        /// lists sit at odd indices and the leftmost column is last. Walking from the end in steps
        /// of two yields left-to-right order: with 4 children, n=3 gives the first column, n=1 the
        /// second, and n=-1 stops.
        /// </summary>
        HeaderListBox[] ListBoxes {
            get {
                var controls = panel.Controls;
                var listBoxes = new HeaderListBox[controls.Count / 2];
                for (int i = 0, n = controls.Count - 1; 0 < n; n -= 2)
                    listBoxes[i++] = (HeaderListBox)controls[n];
                return listBoxes;
            }
        }

        /// <summary>
        /// Comma-separated pixel widths of the columns, left to right, in the form kept in the
        /// settings.
        /// </summary>
        string ListWidths {
            get {
                var listBoxes = ListBoxes;
                var widths = new List<string>(listBoxes.Length);
                foreach (var listBox in listBoxes)
                    widths.Add(listBox.Width.ToString());
                return string.Join(", ", widths);
            }
            // Tokens that fail to parse, and tokens beyond the number of columns, are skipped, so
            // those columns keep their width. A parsed width also becomes the column's fill weight
            // for proportional resizing.
            set {
                var widths = value.Split(',');
                var listBoxes = ListBoxes;
                for (int i = 0; i < listBoxes.Length && i < widths.Length; i++) {
                    int width;
                    if (int.TryParse(widths[i], out width))
                        listBoxes[i].FillWeight = listBoxes[i].Width = width;
                }
            }
        }

        /// <summary>
        /// Comma-separated SortOrder names of the columns, left to right; Init parses them back
        /// with Enum.TryParse.
        /// </summary>
        string ListOrders {
            get {
                var listBoxes = ListBoxes;
                var orders = new List<string>(listBoxes.Length);
                foreach (var listBox in listBoxes)
                    orders.Add(listBox.SortOrder.ToString());
                return string.Join(", ", orders);
            }
        }

        public event EventHandler<TextEventArgs> FilterActivate;

        public AggregationForm()
        {
            InitializeComponent();
            autoSizeColumnsMenuItem.Text = Resources.autoSizeColumns;
        }

        public void Init(DataTableCollection newTables)
        {
            tables = newTables;

            var orderTokens = Settings.Default.aggregationSortOrders.Split(',');
            var orders = new SortOrder[orderTokens.Length];
            // A token that fails to parse leaves its slot at the default value, SortOrder.None.
            for (int i = 0; i < orderTokens.Length; i++)
                Enum.TryParse(orderTokens[i], out orders[i]);

            panel.SuspendLayout();

            // The lists must exist before ListWidths is assigned, because the setter only touches
            // existing columns.
            CreateLists(Settings.Default.aggregationColumns, orders);
            ListWidths = Settings.Default.aggregationColumnWidths;

            autoSizeColumnsMenuItem.Checked = Settings.Default.aggregationAutoSizeColumns;
            // The handler is attached after Checked is set, so loading the setting does not
            // trigger it. The explicit call below then applies the initial mode once.
            autoSizeColumnsMenuItem.CheckedChanged += AutoSizeColumnHeader;
            AutoSizeColumnHeader(this, EventArgs.Empty);

            panel.ResumeLayout();
        }

        /// <summary>
        /// Rebuilds every column from the given names, pairing each name with the next sort order
        /// by position. Blank names and names starting with ';' are skipped but still consume an
        /// order, so orders stay aligned with name positions.
        /// </summary>
        void CreateLists(System.Collections.IEnumerable fullNames, System.Collections.IEnumerable orders)
        {
            var pattern = searchText.Text.Trim();
            var controls = new List<Control>();
            var ordersEnumerator = orders.GetEnumerator();

            foreach (string fullName in fullNames) {
                // Names past the end of orders get no sorting.
                var sortOrder = SortOrder.None;
                if (ordersEnumerator.MoveNext())
                    sortOrder = (SortOrder)ordersEnumerator.Current;

                var name = fullName.Trim();
                if (string.IsNullOrEmpty(name) || name[0] == ';') continue;
                // Each name is mapped to a table through DataRelationTracer.GetTableName, and the
                // new list receives the current search text as its initial filter.
                var table = tables[DataRelationTracer.GetTableName(name)];
                var listBox = new HeaderListBox(name, table, pattern, sortOrder) {
                    Dock = DockStyle.Left
                };
                // Activation is reported as "HeaderName=item text"; for example, column "Name" and
                // item "abc" give "Name=abc".
                listBox.ItemActivate += (sender, e) =>
                    FilterActivate.Invoke(sender, new TextEventArgs(listBox.HeaderName + "=" + e.Text));
                listBox.HeaderClick += (sender, e) =>
                    contextMenu.Show((Control)sender, e.Location);
                var splitter = new Splitter() {
                    Dock = DockStyle.Left,
                    Width = SPLITTER_WIDTH,
                    MinSize = SPLITTER_MIN_SIZE,
                    Tag = listBox
                };
                // Splitter は MinSize 以下にならないよう DragPosition(int value) にて value が MinExtra 以下のとき
                // value = MinExtra としている。
                // そのため、MinExtra に負の値を設定すれば DragPosition(int value) で value が負の値にならない限り
                // 分割枠を好きな位置に動かせる。
                // Mono names the field "min_extra".
                (typeof(Splitter).GetField("minExtra", BindingFlags.Instance | BindingFlags.NonPublic) ??
                    typeof(Splitter).GetField("min_extra", BindingFlags.Instance | BindingFlags.NonPublic)).
                    SetValue(splitter, -1073741824);
                // When auto-size is on, dragging a splitter re-spreads the other columns.
                splitter.SplitterMoved += AutoResizeBox;

                // The list is inserted before its splitter at position 0, so the splitter docks to
                // the right of its list.
                controls.Insert(0, listBox); // Dock = DockStyle.Left の場合は逆順に Controls に積む。
                controls.Insert(0, splitter);
            }

            panel.SuspendLayout();
            var children = panel.Controls;
            // The old lists and splitters are disposed from the end backwards, which removes them
            // from the collection without skipping any as indices shift.
            for (int i = children.Count - 1; 0 <= i; i--)
                children[i].Dispose();
            children.AddRange(controls.ToArray());
            // The leftmost list is last in the collection and so gets TabIndex 0, which makes Tab
            // move through the columns from left to right.
            int index = children.Count;
            foreach (Control control in children) // TabIndex は Controls との逆順で個数-1から0へ振る。
                control.TabIndex = --index;
            panel.ResumeLayout();
        }

        /// <summary>
        /// Form.Shown fires only on the first display, so each of these handlers is attached once.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            editMenuItem.Click += EditColumn;
            panel.MouseClick += (sender, _e) => {
                // With no columns, a right-click on the panel itself still opens the context menu,
                // so the column editor stays reachable.
                if (panel.Controls.Count == 0 && _e.Button.HasFlag(MouseButtons.Right))
                    contextMenu.Show((Control)sender, _e.Location);
            };
            panel.Paint += (sender, _e) => {
                // An empty panel shows centered placeholder text instead of lists.
                if (panel.Controls.Count == 0) {
                    TextRenderer.DrawText(_e.Graphics, Resources.columnsExpected, Font, panel.ClientRectangle,
                        ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };
            searchText.TextChanged += (sender, _e) => {
                // Changing the search text refilters every existing list; lists built later pick
                // up the pattern in CreateLists.
                var pattern = searchText.Text.Trim();
                foreach (var listBox in ListBoxes)
                    listBox.Filter = pattern;
            };
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            // These are the same values that Init reads back on the next load.
            Settings.Default.aggregationColumnWidths = ListWidths;
            Settings.Default.aggregationSortOrders = ListOrders;
            Settings.Default.aggregationAutoSizeColumns = autoSizeColumnsMenuItem.Checked;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            // AutoResizeBoxes does nothing while the form is hidden, so the sizing is redone when
            // it becomes visible.
            if (Visible && autoSizeColumnsMenuItem.Checked)
                AutoResizeBoxes(this, EventArgs.Empty);
        }

        protected override void OnParentFontChanged(EventArgs e)
        {
            base.OnParentFontChanged(e);

            // The context menu is not a child control, so it gets the font explicitly, as do the
            // tool bar and search box.
            toolBar.Font = Font;
            searchText.Font = Font;
            contextMenu.Font = Font;
        }

        /// <summary>
        /// Spreads the panel width over all columns in proportion to their FillWeight, reserving 2
        /// pixels per column for its splitter.
        /// </summary>
        void AutoResizeBoxes(object sender, EventArgs e)
        {
            if (!Visible || panel.ClientSize.IsEmpty) return;
            var listBoxes = ListBoxes;
            if (listBoxes.Length == 0) return;

            var width = panel.ClientSize.Width - 2 /* border */ * listBoxes.Length;
            var weightSum = listBoxes.Sum(listBox => listBox.FillWeight);
            panel.SuspendLayout();
            var remainingWidth = width;
            var listBoxEnumerator = listBoxes.GetEnumerator();
            for (var moveNext = listBoxEnumerator.MoveNext(); moveNext;) {
                var listBox = (HeaderListBox)listBoxEnumerator.Current;
                moveNext = listBoxEnumerator.MoveNext();
                // The last column takes whatever width remains, so pixels lost to truncation in
                // the earlier columns are not lost overall.
                var nextWidth = moveNext ? (int)(width * (listBox.FillWeight / weightSum)) : remainingWidth;
                listBox.Width = nextWidth;
                remainingWidth -= nextWidth;
            }
            panel.ResumeLayout();
        }

        /// <summary>
        /// Runs after a splitter drag, and only when auto-size is on. Columns left of the dragged
        /// one keep their widths. The dragged column is capped so each column to its right can
        /// still get SPLITTER_MIN_SIZE, and those columns share what is left by FillWeight.
        /// Example: columns of 100, 150 and 150 in 400 usable pixels, with the first dragged to
        /// 160, leave a pool of 240; weights 150 and 150 give 120 and 240-120=120.
        /// </summary>
        void AutoResizeBox(object sender, SplitterEventArgs e)
        {
            if (!autoSizeColumnsMenuItem.Checked) return;
            var listBox = (HeaderListBox)((Control)sender).Tag;
            var listBoxes = ListBoxes;

            int width;
            width = panel.ClientSize.Width - 2 /* border */ * listBoxes.Length;
            if (listBoxes.Length == 1) {
                listBox.Width = width;
                return;
            }

            int listBegin, listEnd;
            var pool = width;
            var index = Array.IndexOf(listBoxes, listBox);
            if (index == listBoxes.Length - 1) { // 最後の列の場合は以前の列の大きさを変えずに形だけ更新する。
                listBegin = 0;
                listEnd = index;
                // The last column is capped so each earlier column can keep SPLITTER_MIN_SIZE; the
                // earlier columns then share the rest by weight.
                var maxWidth = pool - SPLITTER_MIN_SIZE * (listBoxes.Length - 1);
                if (maxWidth < listBox.Width) listBox.Width = maxWidth;
                pool -= listBox.Width;
            }
            else {
                listBegin = index + 1;
                listEnd = listBoxes.Length;

                for (int i = 0; i < index; i++)
                    pool -= listBoxes[i].Width;
                var maxWidth = pool - SPLITTER_MIN_SIZE * (listBoxes.Length - index - 1);
                if (maxWidth < listBox.Width) listBox.Width = maxWidth;
                pool -= listBox.Width;
            }

            double weightSum = 0;
            for (int i = listBegin; i < listEnd; i++)
                weightSum += listBoxes[i].FillWeight;
            panel.SuspendLayout();
            var poolWidth = pool;
            for (int i = listBegin; i < listEnd; i++) {
                // Every column gets at least SPLITTER_MIN_SIZE. The new widths become the weights,
                // so later resizes keep these proportions.
                var sizedWidth = Math.Max(i < listEnd - 1 ? (int)(pool * (listBoxes[i].FillWeight / weightSum)) : poolWidth, SPLITTER_MIN_SIZE);
                listBoxes[i].Width = sizedWidth;
                listBoxes[i].FillWeight = sizedWidth;
                poolWidth -= sizedWidth;
            }
            listBox.FillWeight = listBox.Width;
            panel.ResumeLayout();
        }

        /// <summary>
        /// Lets the user edit the column list as text, then rebuilds the columns, keeping the width
        /// and sort order of each column whose name is unchanged.
        /// </summary>
        void EditColumn(object sender, EventArgs e)
        {
            StringCollection columnNames = Settings.Default.aggregationColumns;
            var ptn = @"(?<=^ *){0}(?= *\r?$)";
            using (var dlg = new TextAreaForm(Resources.chooseColumns, columnNames, ptn)) {
                if (dlg.ShowDialog(this) == DialogResult.OK && dlg.Modified) {
                    var lines = dlg.Lines;
                    // The settings collection is refilled in place, so it now holds the edited
                    // lines.
                    columnNames.Clear();
                    columnNames.AddRange(lines);
                    
                    var listBoxes = ListBoxes;
                    // Widths are keyed by header name; with duplicate names, the rightmost
                    // column's width wins.
                    var fillWeights = new Dictionary<string, int>();
                    foreach (var listBox in listBoxes)
                        fillWeights[listBox.HeaderName] = listBox.Width;

                    // Orders are indexed by line, matching how CreateLists pairs orders with
                    // names, including skipped lines. Lines without an existing column stay at
                    // SortOrder.None.
                    var orders = new SortOrder[lines.Length];
                    for (int i = 0; i < lines.Length; i++) {
                        var line = lines[i];
                        var listBox = Array.Find(listBoxes, control => control.HeaderName == line);
                        if (listBox != null)
                            orders[i] = listBox.SortOrder;
                    }

                    panel.SuspendLayout();

                    CreateLists(lines, orders);
                    
                    // 表示幅の割当て。
                    foreach (var listBox in ListBoxes) {
                        int width;
                        // Known columns get their old width back. New columns keep their initial
                        // width, which also becomes their weight.
                        if (fillWeights.TryGetValue(listBox.HeaderName, out width))
                            listBox.FillWeight = listBox.Width = width;
                        else
                            listBox.FillWeight = listBox.Width;
                    }

                    if (autoSizeColumnsMenuItem.Checked)
                        AutoResizeBoxes(this, EventArgs.Empty);

                    panel.ResumeLayout();
                }
            }
        }

        /// <summary>
        /// When checked, the current widths become the weights, the columns are stretched to fill
        /// the panel, scrolling is turned off, and every later panel resize reruns AutoResizeBoxes.
        /// When unchecked, that handler is detached and the panel scrolls, so columns can be wider
        /// than the panel.
        /// </summary>
        void AutoSizeColumnHeader(object sender, EventArgs e)
        {
            if (autoSizeColumnsMenuItem.Checked) {
                panel.SuspendLayout();
                foreach (var listBox in ListBoxes)
                    listBox.FillWeight = listBox.Width;
                AutoResizeBoxes(this, EventArgs.Empty);
                panel.ResumeLayout();

                panel.AutoScroll = false;
                panel.ClientSizeChanged += AutoResizeBoxes;
            }
            else {
                panel.ClientSizeChanged -= AutoResizeBoxes;
                panel.AutoScroll = true;
            }
        }
    }
}
