/*
 * Shows the columns of one selected DataRow as a grouped name/value list, filtered by the search
 * text. SetContent supplies the row, and UpdateList builds the groups and items on a background
 * task, then hands them to the UI thread with BeginInvoke. A newer update cancels the one still
 * running. Child rows for format, video, audio and thumbnails get their own groups, and each row's
 * tags and disposition rows are merged into that row's group. The context menu copies selected
 * pairs or raises FilterActivate with a "name=value" filter. Column widths, order and the
 * auto-size flag are read from settings on load and written back on close.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Alledor
{
    internal class PropertiesForm : CmdKeyDockContent
    {
        /// <summary>
        /// Read once, when the type is first used, so a later settings change does not recolor the
        /// items.
        /// </summary>
        private static readonly Color errorColor = Properties.Settings.Default.errorColor;

        private const StringComparison caseSensitivity = StringComparison.OrdinalIgnoreCase;

        /// <summary>
        /// This is both the item text for row errors and the word the filter is matched against to
        /// show them. An empty filter or "err" shows errors, but "x" hides them.
        /// </summary>
        private const string ERROR_COLUMN = "error";

        /// <summary>
        /// Init needs a row's table, so it runs on the first non-null row only.
        /// </summary>
        private bool initialized;
        private DataRow rootRow;
        /// <summary>
        /// The most recently started update. Its AsyncState is the CancellationTokenSource that
        /// lets the next update cancel it.
        /// </summary>
        private Task updatingTask;

        private IContainer components;
        private AutoSizeListView contentList;
        private Label statusLabel;
        private ToolStrip toolBar;
        private ToolStripLabel searchLabel;
        private StretchTextBox searchText;
        private ContextMenuStrip contextMenu;
        private ToolStripMenuItem copyMenuItem;
        private ToolStripMenuItem selectAllMenuItem;
        private ToolStripSeparator separator;
        private ToolStripMenuItem searchMenuItem;
        private ContextMenuStrip headerContextMenu;
        private ToolStripMenuItem autoSizeColumnsMenuItem;

        public event EventHandler<TextEventArgs> FilterActivate;

        public PropertiesForm()
        {
            this.InitializeComponent();
            this.autoSizeColumnsMenuItem.Text = Properties.Resources.autoSizeColumns;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Mono raises Load again when Reset layout moves the pane to another parent; the
            // columns and the handler are added only the first time.
            if (this.contentList.Columns.Count != 0)
            {
                return;
            }

            var columns = new ColumnHeader[]
            {
                new ColumnHeader(),
                new ColumnHeader()
            };

            columns[0].Text = Properties.Resources.name;
            columns[1].Text = Properties.Resources.value;

            // Values are saved joined with ", ", so a piece may start with a space, which
            // int.Parse accepts. Columns without a saved entry keep their default width or
            // position.
            string[] widths = Properties.Settings.Default.propertiesColumnWidths.Split(',');
            string[] indices = Properties.Settings.Default.propertiesColumnIndices.Split(',');

            for (int i = 0; i < columns.Length; i++)
            {
                ColumnHeader column = columns[i];

                if (i < widths.Length)
                {
                    column.Width = int.Parse(widths[i]);
                }

                if (i < indices.Length)
                {
                    column.DisplayIndex = int.Parse(indices[i]);
                }
            }

            this.contentList.Columns.AddRange(columns);

            // Mono's AddRange drops a DisplayIndex set before the columns are added (Windows keeps
            // it), so the saved order is applied again.
            if (NativeMethods.IsMono)
            {
                for (int i = 0; i < columns.Length && i < indices.Length; i++)
                {
                    columns[i].DisplayIndex = int.Parse(indices[i]);
                }
            }

            // The handler is attached before Checked is set, so that a saved value differing from
            // the current one reaches contentList.AutoSizeColumns.
            this.autoSizeColumnsMenuItem.CheckedChanged += this.AutoSizeColumnHeader;
            this.autoSizeColumnsMenuItem.Checked = Properties.Settings.Default.propertiesAutoSizeColumns;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // Each edit of the search text starts a new update, which cancels the previous one.
            // Nothing happens before any row has been set.
            this.searchText.TextChanged += (_, __) =>
            {
                if (this.rootRow != null)
                {
                    this.UpdateList();
                }
            };

            this.copyMenuItem.Click += this.Copy;

            this.selectAllMenuItem.Click += (s, _) =>
            {
                foreach (ListViewItem item in this.contentList.Items)
                {
                    item.Selected = true;
                }
            };

            this.searchMenuItem.Click += this.ActivateFilter;

            this.contentList.HeaderContextMenuStripNeeded += (sender, _e) =>
            {
                this.headerContextMenu.Show(_e.Location);
            };
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            ListView.ColumnHeaderCollection columns = this.contentList.Columns;

            // No columns means OnLoad never added them, so the saved layout is left as it was.
            if (0 < columns.Count)
            {
                var widths = new string[columns.Count];
                var indices = new string[columns.Count];

                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnHeader column = columns[i];

                    widths[i] = column.Width.ToString();
                    indices[i] = column.DisplayIndex.ToString();
                }

                Properties.Settings.Default.propertiesColumnWidths = string.Join(", ", widths);
                Properties.Settings.Default.propertiesColumnIndices = string.Join(", ", indices);
            }

            Properties.Settings.Default.propertiesAutoSizeColumns = this.autoSizeColumnsMenuItem.Checked;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            // SetContent and RowChanged skip work while the pane is hidden, so becoming visible
            // catches up with the current row.
            if (this.Visible)
            {
                this.UpdateList();
            }
        }

        protected override void OnParentFontChanged(EventArgs e)
        {
            base.OnParentFontChanged(e);

            // These strips and the search box get the pane's font explicitly, so the whole pane
            // changes size together.
            this.toolBar.Font = this.Font;
            this.contextMenu.Font = this.Font;
            this.headerContextMenu.Font = this.Font;
            this.searchText.Font = this.Font;
            this.statusLabel.Font = this.Font;
        }

        /// <summary>
        /// e.First may be null when nothing is selected. The list then shows the selectFiles
        /// status.
        /// </summary>
        public void SetContent(object sender, DataRowsEventArgs e)
        {
            DataRow row = e.First;

            if (!this.initialized && row != null)
            {
                this.initialized = true;
                this.Init(row.Table);
            }

            if (this.rootRow != row)
            {
                _ = Interlocked.Exchange(ref this.rootRow, row);

                if (this.Visible)
                {
                    this.UpdateList();
                }
            }
        }

        /// <summary>
        /// Only committed changes to the displayed root row refresh the list. Edits to other rows,
        /// or to rows in other tables, do not.
        /// </summary>
        private void Init(DataTable rootTable)
        {
            this.InitAutoComplete(rootTable.DataSet.Tables);

            rootTable.RowChanged += (sender, e) =>
            {
                if (this.Visible &&
                    this.rootRow == e.Row &&
                    e.Action.HasFlag(DataRowAction.Commit) &&
                    !e.Row.RowState.HasFlag(DataRowState.Detached))
                {
                    this.UpdateList();
                }
            };
        }

        /// <summary>
        /// The filter and row are read here on the UI thread, and the task works only with these
        /// copies. Its result is either a status text or the group and item arrays, never both.
        /// </summary>
        private void UpdateList()
        {
            string filter = this.searchText.Text.Trim();

            DataRow row = this.rootRow;

            var tokenSource = new CancellationTokenSource();

            var updater = new Task(_tokenSource =>
            {
                string status = null;

                ListViewGroup[] groups = null;
                ListViewItem[] items = null;

                var token = ((CancellationTokenSource)_tokenSource).Token;

                if (row != null)
                {
                    try
                    {
                        var _groups = new List<ListViewGroup>();
                        var _items = new List<ListViewItem>();

                        var currentGroup = new ListViewGroup(row.Table.TableName);

                        _groups.Add(currentGroup);

                        AddGroupItems(currentGroup, _items, row, filter);

                        token.ThrowIfCancellationRequested();

                        // A row with two "video" children gets groups "video.0" and "video.1".
                        // Each "format" or "thumbnails" child gets a group named after the
                        // relation alone.
                        var childRelationNames = new string[] { "format", "video", "audio", "thumbnails" };

                        foreach (string relationName in childRelationNames)
                        {
                            DataRow[] childRows = row.GetChildRowsEx(relationName);

                            for (int i = 0; i < childRows.Length; i++)
                            {
                                currentGroup = new ListViewGroup((relationName == "video" || relationName == "audio") ? $"{relationName}.{i}" : relationName);

                                _groups.Add(currentGroup);

                                AddGroupItems(currentGroup, _items, childRows[i], filter);

                                // Checking after each group stops a cancelled build between rows
                                // rather than after all of them.
                                token.ThrowIfCancellationRequested();
                            }
                        }

                        // If no group gained an item, the noMatch status replaces the list,
                        // including its empty groups.
                        if (0 < _items.Count)
                        {
                            groups = _groups.ToArray();
                            items = _items.ToArray();
                        }
                        else
                        {
                            status = Properties.Resources.noMatch;
                        }
                    }
                    catch (Exception e) when (e is RowNotInTableException ||
                                              e is DeletedRowInaccessibleException ||
                                              e is TimeoutException)
                    {
                        // These exceptions are raised when the row was removed or could not be
                        // read, and their message is shown instead of the list.
                        status = e.Message;
                    }
                }
                else
                {
                    status = Properties.Resources.selectFiles;
                }

                // Throwing with the task's own token ends it as Canceled, not Faulted, so the
                // ShowException continuation does not run for it.
                token.ThrowIfCancellationRequested();

                if (!this.IsDisposed)
                {
                    this.BeginInvoke(new MethodInvoker(() =>
                    {
                        // A newer update may have started, or the pane may have been hidden, after
                        // this work was posted, so both are checked again on the UI thread.
                        if (token.IsCancellationRequested || !this.Visible)
                        {
                            return;
                        }

                        if (status != null)
                        {
                            this.statusLabel.Text = status;
                            this.contentList.Visible = false;
                        }
                        else
                        {
                            this.contentList.Update(groups, items);
                        }
                    }));
                }
            },
            tokenSource,
            tokenSource.Token);

            // Only faulted tasks reach ShowException, and the form is passed as the continuation
            // state.
            _ = updater.ContinueWith(CustomException.ShowException, this, TaskContinuationOptions.OnlyOnFaulted);
            _ = updater.ContinueWith(_task =>
            {
                tokenSource.Dispose();
            });

            // The new task starts before the exchange, so the previous one is cancelled only while
            // it is still running.
            updater.Start();

            Task previousUpdater = Interlocked.Exchange(ref this.updatingTask, updater);

            if (previousUpdater != null && !previousUpdater.IsCompleted)
            {
                ((CancellationTokenSource)previousUpdater.AsyncState).Cancel();
            }
        }

        /// <summary>
        /// The row-error item comes first, then the row's own columns, then those of its
        /// "&lt;table&gt;.tags" and "&lt;table&gt;.disposition" child rows, all in one group. The
        /// error item's Name is "error" in the "file" group and "video.0.error" in a "video.0"
        /// group.
        /// </summary>
        private static void AddGroupItems(ListViewGroup group, IList items, DataRow row, string filter)
        {
            if (ERROR_COLUMN.IndexOf(filter, caseSensitivity) != -1)
            {
                string error = row.GetRowError();

                if (!string.IsNullOrEmpty(error))
                {
                    const string columnName = ERROR_COLUMN;

                    var item = new ListViewItem(columnName, group)
                    {
                        Name = (group.Header == "file") ? columnName : $"{group.Header}.{columnName}",
                        ForeColor = errorColor
                    };

                    _ = item.SubItems.Add(error);

                    items.Add(item);
                }
            }

            AddListItems(group, items, row, filter);

            string[] tagsAndDisposition = new string[] { ".tags", ".disposition" };

            foreach (string name in tagsAndDisposition)
            {
                DataRow tagsOrDisposition = row.GetChildRow(row.Table.TableName + name);

                if (tagsOrDisposition != null)
                {
                    AddListItems(group, items, tagsOrDisposition, filter);
                }
            }
        }

        /// <summary>
        /// For a table "video.tags" the prefix is "tags.", so column "title" shows as "tags.title"
        /// and is named "video.0.tags.title" in group "video.0". An alias found for that full name
        /// is appended in parentheses, and the filter is matched against this text, including the
        /// alias.
        /// </summary>
        private static void AddListItems(ListViewGroup group, IList items, DataRow row, string filter)
        {
            int dotIndex = row.Table.TableName.IndexOf('.');

            string typePrefix = (dotIndex != -1) ? row.Table.TableName.Substring(dotIndex + 1) + "." : string.Empty;

            DataColumnCollection columns = row.Table.Columns;

            for (int i = 0; i < columns.Count; i++)
            {
                DataColumn column = columns[i];

                // Read-only and hidden columns are never listed.
                if (column.ReadOnly || column.ColumnMapping == MappingType.Hidden)
                {
                    continue;
                }

                string columnName = typePrefix + column.ColumnName;
                string displayName = (group.Header == "file") ? columnName : $"{group.Header}.{columnName}";

                string itemText = Config.Aliases.TryGetValue(displayName, out string value) ? $"{columnName} ({value})" : columnName;

                if (itemText.IndexOf(filter, caseSensitivity) == -1)
                {
                    continue;
                }

                var item = new ListViewItem(itemText, group) { Name = displayName };

                // Null values are listed only when the column carries an error, which then appears
                // in the error color.
                if (!row.IsNull(column))
                {
                    _ = item.SubItems.Add(row.GetData<object>(column).ToString());
                    items.Add(item);
                }
                else
                {
                    string error = row.GetColumnError(column);

                    if (!string.IsNullOrEmpty(error))
                    {
                        _ = item.SubItems.Add(error);
                        item.ForeColor = errorColor;
                        items.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// Suggestions are the error word, the name of every writable column in every table, and
        /// their aliases. The HashSet drops duplicates between tables.
        /// </summary>
        private void InitAutoComplete(DataTableCollection tables)
        {
            this.searchText.AutoCompleteMode = AutoCompleteMode.Suggest;
            this.searchText.AutoCompleteSource = AutoCompleteSource.CustomSource;

            var autoCompleteCustomSource = new HashSet<string>() { ERROR_COLUMN };

            foreach (DataTable table in tables)
            {
                DataColumnCollection columns = table.Columns;

                for (int i = 0; i < columns.Count; i++)
                {
                    DataColumn column = columns[i];

                    if (column.ReadOnly)
                    {
                        continue;
                    }

                    autoCompleteCustomSource.Add(column.ColumnName);

                    string columnPrefix = (table.TableName == "file") ? string.Empty : $"{table.TableName}.";

                    if (table.TableName == "video" || table.TableName == "audio")
                    {
                        // Aliases are looked up for stream indices 0 and 1 only, as in
                        // "video.0.codec" and "video.1.codec".
                        for (int j = 0; j < 2; j++)
                        {
                            if (Config.Aliases.TryGetValue($"{columnPrefix}{j}.{column.ColumnName}", out string value))
                            {
                                autoCompleteCustomSource.Add(value);
                            }
                        }
                    }
                    else if (Config.Aliases.TryGetValue($"{columnPrefix}{column.ColumnName}", out string value))
                    {
                        autoCompleteCustomSource.Add(value);
                    }
                }
            }

            this.searchText.AutoCompleteCustomSource.AddRange(autoCompleteCustomSource.ToArray());
        }

        private void AutoSizeColumnHeader(object sender, EventArgs e)
        {
            this.contentList.AutoSizeColumns = this.autoSizeColumnsMenuItem.Checked;
        }

        /// <summary>
        /// Each selected pair is copied as "Name&lt;tab&gt;value", one per line with no trailing
        /// line break. The Name is the fully qualified one, not the displayed text with its alias.
        /// </summary>
        private void Copy(object sender, EventArgs e)
        {
            ListView.SelectedListViewItemCollection selectedItems = this.contentList.SelectedItems;

            if (Notice.NoElement(selectedItems))
            {
                return;
            }

            var builder = new StringBuilder();

            for (int i = 0; i < selectedItems.Count; i++)
            {
                string name = selectedItems[i].Name;
                string value = selectedItems[i].SubItems[1].Text;

                if (i < selectedItems.Count - 1)
                {
                    builder.AppendLine($"{name}\t{value}");
                }
                else
                {
                    builder.Append($"{name}\t{value}");
                }
            }

            try
            {
                // Passing true keeps the text on the clipboard after the application exits, and a
                // busy clipboard raises ExternalException.
                Clipboard.SetDataObject(builder.ToString(), true);
            }
            catch (ExternalException ex)
            {
                MessageBoxEx.Show(this, ex, Properties.Resources.failedToCopyToClipboard);
            }
        }

        private void ActivateFilter(object sender, EventArgs e)
        {
            ListView.SelectedListViewItemCollection selectedItems = this.contentList.SelectedItems;

            if (Notice.NoElement(selectedItems))
            {
                return;
            }

            // The value comes from the Tag set in ContextMenu_Opening, and it belongs to the same
            // last-selected item used here.
            string name = selectedItems[selectedItems.Count - 1].Name;
            string searchValue = (string)this.searchMenuItem.Tag;
            string text = $"{name}={searchValue}";

            this.FilterActivate(this, new TextEventArgs(text));
        }

        private void ContextMenu_Opening(object sender, CancelEventArgs e)
        {
            ListView.SelectedListViewItemCollection selectedItems = this.contentList.SelectedItems;

            bool hasItems = 0 < this.contentList.Items.Count;
            bool hasSelectedItems = 0 < selectedItems.Count;

            // With no items at all, the menu does not open.
            if (hasItems || hasSelectedItems)
            {
                this.copyMenuItem.Visible = hasSelectedItems;
                this.selectAllMenuItem.Visible = hasItems;
                this.separator.Visible = hasSelectedItems;
                this.searchMenuItem.Visible = hasSelectedItems;

                if (hasSelectedItems)
                {
                    string value = selectedItems[selectedItems.Count - 1].SubItems[1].Text;

                    // For "abc\ndef" the Tag becomes "/^abc/", an escaped pattern matching the
                    // first line. The label shows "abc".
                    int endIndex = value.IndexOfAny(new char[] { '\r', '\n' });

                    string substring;

                    if (endIndex != -1)
                    {
                        substring = value.Remove(endIndex);
                        value = "/^" + Regex.Escape(substring) + "/";
                    }
                    else
                    {
                        substring = value;
                    }

                    // Labels longer than ten characters are cut, so "Hello World!" shows as "Hello
                    // Worl...".
                    if (10 < substring.Length)
                    {
                        substring = substring.Remove(10) + "...";
                    }

                    this.searchMenuItem.Text = string.Format(Properties.Resources.searchMenu, substring);
                    this.searchMenuItem.Tag = value;
                }
            }
            else
            {
                e.Cancel = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.components?.Dispose();

                // Task.Dispose throws on a task that has not completed, so a running task is left
                // alone.
                if (this.updatingTask != null && this.updatingTask.IsCompleted)
                {
                    this.updatingTask.Dispose();
                }

                this.rootRow = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. ContextMenu_Opening is wired here, while the other menu and search
        /// handlers are attached in OnShown.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            var resources = new ComponentResourceManager(typeof(PropertiesForm));

            this.contentList = new AutoSizeListView();
            this.contextMenu = new ContextMenuStrip(this.components);
            this.copyMenuItem = new ToolStripMenuItem();
            this.selectAllMenuItem = new ToolStripMenuItem();
            this.separator = new ToolStripSeparator();
            this.searchMenuItem = new ToolStripMenuItem();
            this.statusLabel = new Label();
            this.toolBar = new ToolStrip();
            this.searchLabel = new ToolStripLabel();
            this.searchText = new StretchTextBox();
            this.headerContextMenu = new ContextMenuStrip(this.components);
            this.autoSizeColumnsMenuItem = new ToolStripMenuItem();

            this.contextMenu.SuspendLayout();
            this.toolBar.SuspendLayout();
            this.headerContextMenu.SuspendLayout();
            this.SuspendLayout();

            // contentList
            this.contentList.AllowColumnReorder = true;
            this.contentList.ContextMenuStrip = this.contextMenu;
            resources.ApplyResources(this.contentList, "contentList");
            this.contentList.FullRowSelect = true;
            this.contentList.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.contentList.HideSelection = false;
            this.contentList.Name = "contentList";
            this.contentList.ShowItemToolTips = true;
            this.contentList.UseCompatibleStateImageBehavior = false;
            this.contentList.View = View.Details;

            // contextMenu
            this.contextMenu.Items.AddRange(new ToolStripItem[]
            {
                this.copyMenuItem,
                this.selectAllMenuItem,
                this.separator,
                this.searchMenuItem
            });
            this.contextMenu.Name = "contextMenu";
            resources.ApplyResources(this.contextMenu, "contextMenu");
            this.contextMenu.Opening += this.ContextMenu_Opening;

            // copyMenuItem
            this.copyMenuItem.Name = "copyMenuItem";
            resources.ApplyResources(this.copyMenuItem, "copyMenuItem");

            // selectAllMenuItem
            this.selectAllMenuItem.Name = "selectAllMenuItem";
            resources.ApplyResources(this.selectAllMenuItem, "selectAllMenuItem");

            // separator
            this.separator.Name = "separator";
            resources.ApplyResources(this.separator, "separator");

            // searchMenuItem
            this.searchMenuItem.Name = "searchMenuItem";
            resources.ApplyResources(this.searchMenuItem, "searchMenuItem");

            // statusLabel
            resources.ApplyResources(this.statusLabel, "statusLabel");
            this.statusLabel.Name = "statusLabel";

            // toolBar
            this.toolBar.GripStyle = ToolStripGripStyle.Hidden;
            this.toolBar.Items.AddRange(new ToolStripItem[]
            {
                this.searchLabel,
                this.searchText
            });
            resources.ApplyResources(this.toolBar, "toolBar");
            this.toolBar.Name = "toolBar";
            this.toolBar.TabStop = true;

            // searchLabel
            this.searchLabel.Name = "searchLabel";
            resources.ApplyResources(this.searchLabel, "searchLabel");

            // searchText
            this.searchText.Name = "searchText";
            resources.ApplyResources(this.searchText, "searchText");

            // headerContextMenu
            this.headerContextMenu.Items.AddRange(new ToolStripItem[]
            {
                this.autoSizeColumnsMenuItem
            });
            this.headerContextMenu.Name = "headerContextMenu";
            resources.ApplyResources(this.headerContextMenu, "headerContextMenu");

            // autoSizeColumnsMenuItem
            this.autoSizeColumnsMenuItem.CheckOnClick = true;
            this.autoSizeColumnsMenuItem.Name = "autoSizeColumnsMenuItem";
            resources.ApplyResources(this.autoSizeColumnsMenuItem, "autoSizeColumnsMenuItem");

            // PropertiesForm
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.contentList);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.toolBar);
            this.Name = "PropertiesForm";

            this.contextMenu.ResumeLayout(false);
            this.toolBar.ResumeLayout(false);
            this.toolBar.PerformLayout();
            this.headerContextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }


    /// <summary>
    /// Carries the filter text raised by FilterActivate. It is set once in the constructor.
    /// </summary>
    internal class TextEventArgs : EventArgs
    {
        private readonly string text;

        public string Text
        {
            get
            {
                return this.text;
            }
        }

        public TextEventArgs(string text)
        {
            this.text = text;
        }
    }
}
