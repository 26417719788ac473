/*
 * Lists media files from a DataTable in a grid, filters them by search text, and reads each file's
 * metadata and thumbnails on background tasks. Init binds the table and the sort order.
 * File-system events (AddFiles, RemoveFiles, UpdateFiles, MoveFile, SyncFiles) change rows in
 * rootTable and pass the rows that need reading to AddToReadingQueue. Worker tasks drain one
 * shared queue through Read, which calls ReadMetadata and ReadThumbnails, and the last worker to
 * finish sends the rows read so far to ApplyFilter. Each search-text change runs UpdateFilter,
 * which cancels the previous filter task and rebinds the grid on the UI thread. UpdateItemCount
 * then shows either the grid or statusLabel, whose text comes from ShowLinks or ShowStatus.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace Alledor
{
    internal partial class MediaForm : CmdKeyDockContent
    {
        /// <summary>
        /// Raised at the end of every UpdateStatus call with the selected data rows whose size and
        /// duration could be read; the list is empty when nothing is selected.
        /// </summary>
        public event EventHandler<DataRowsEventArgs> ItemSelected;

        /// <summary>
        /// Raised by Edit with the selected rows, put in the order of their grid row index rather
        /// than the order in which they were selected.
        /// </summary>
        public event EventHandler<DataRowsEventArgs> ItemEdit;

        /// <summary>
        /// Becomes the length of readingTasks, so no more than this many reader tasks drain the
        /// shared queue at once.
        /// </summary>
        private readonly int maxThread = Properties.Settings.Default.concurrentReading;

        /// <summary>
        /// Milliseconds the TextChanged handler waits before it adds the typed text to the history;
        /// the text is added only if it is still the same after the wait.
        /// </summary>
        private readonly int typingDelay = Properties.Settings.Default.typingDelay;

        /// <summary>
        /// Not readonly because ApplyApplicationSettings replaces it with Interlocked.Exchange when
        /// the setting changes; it caps how many entries searchText's drop-down keeps.
        /// </summary>
        private int historyLimit = Properties.Settings.Default.searchHistoryLimit;

        /// <summary>
        /// Built in the constructor from the configured word patterns joined with "|"; ShowLinks
        /// uses it to break a query that matched nothing into clickable words.
        /// </summary>
        private readonly Regex analysisRegex;

        /// <summary>
        /// Error text longer than this is cut to this many characters and given a trailing "..."
        /// before it is stored as a row error.
        /// </summary>
        private static readonly int errorCharacterLimit = Properties.Settings.Default.errorCharacterLimit;

        /// <summary>
        /// Matches *, %, [ and ]; callers replace each with "[$1]" so a path placed inside a LIKE
        /// expression matches them literally, e.g. "a[1]" becomes "a[[]1[]]".
        /// </summary>
        private readonly Regex specialCharsForLIKE = new Regex(@"(\*|%|\[|])");

        /// <summary>
        /// Set by Init; almost every other method reads it without a null check, so they need Init
        /// to have run first.
        /// </summary>
        private DataTable rootTable;

        /// <summary>
        /// Created in Init from rootTable; it keeps the case-sensitivity flag and filters both the
        /// whole table (by search text) and small row sets (after reading).
        /// </summary>
        private Filter filter;

        /// <summary>
        /// Worker slots, created on first use by AddToReadingQueue; a slot gets a new task only
        /// when it is empty or its task has completed.
        /// </summary>
        private Task[] readingTasks;

        /// <summary>
        /// The filter task started last; UpdateFilter swaps it atomically and cancels the one it
        /// replaces, and the Paint handler draws the throbber while its status is Running.
        /// </summary>
        private Task filterTask;

        /// <summary>
        /// Shared by all workers; Enqueue reports whether the row was taken in, and a worker calls
        /// Deactivate once it has read a row.
        /// </summary>
        private SortableQueue<DataRow> readingQueue;

        /// <summary>
        /// Rows read since the last flush to ApplyFilter; several workers add to it, so every
        /// access locks on the set itself.
        /// </summary>
        private HashSet<DataRow> readRow;

        /// <summary>
        /// Non-null only while clipboardSearchButton is checked; ChangeClipboardWatcherState
        /// creates and disposes it.
        /// </summary>
        private ClipboardWatcher clipboardWatcher;

        /// <summary>
        /// Area at the grid's top-left corner, twice the throbber's size; Paint draws into it and
        /// the animation callback invalidates only this area.
        /// </summary>
        private readonly Rectangle throbberBounds;

        /// <summary>
        /// One animated bitmap shared by the Paint handler and ImageAnimator.
        /// </summary>
        private readonly Bitmap throbber = Properties.Resources.throbber;

        /// <summary>
        /// Builds the controls, moves the view-mode radio buttons into the status strip, restores
        /// saved toggles and compiles the word-analysis regex; event handlers are attached later in
        /// OnShown.
        /// </summary>
        public MediaForm()
        {
            InitializeComponent();

            // The radio buttons are ordinary controls, so each is wrapped in a
            // ToolStripControlHost before it can sit inside the status strip.
            ToolStripItem singlelineControl = new ToolStripControlHost(singlelineButton);
            ToolStripItem multilineControl = new ToolStripControlHost(multilineButton);
            // Both hosts are inserted at the progress bar's index, so the second insert ends up
            // first: the item order becomes multiline, singleline, progressBar.
            int progressBarIndex = statusBar.Items.IndexOf(progressBar);
            statusBar.SuspendLayout();
            statusBar.Items.Insert(progressBarIndex, singlelineControl);
            statusBar.Items.Insert(progressBarIndex, multilineControl);
            statusBar.ResumeLayout();
            // Copies the progress bar's right alignment so the two hosts are laid out on the same
            // side as it.
            singlelineControl.Alignment = progressBar.Alignment;
            multilineControl.Alignment = progressBar.Alignment;

            // The tooltip is created in components, so Dispose releases it together with the other
            // designer components.
            var tip = new ToolTip(components);
            tip.SetToolTip(singlelineButton, Properties.Resources.singleline);
            tip.SetToolTip(multilineButton, Properties.Resources.multiline);

            // Double the throbber's width and height, starting at the grid's origin.
            throbberBounds = new Rectangle(0, 0, throbber.Width * 2, throbber.Height * 2);

            // Restoring these before OnShown attaches the CheckedChanged handlers means no filter
            // run or view change happens here; OnLoad applies the multiline view itself.
            caseSensitiveButton.Checked = Properties.Settings.Default.caseSensitive;
            (Properties.Settings.Default.mediaMultiline ? multilineButton : singlelineButton).Checked = true;

            // Patterns such as "a" and "b" become "a|b"; the timeout makes Matches throw
            // RegexMatchTimeoutException, which ShowLinks catches and reports.
            var patterns = Properties.Settings.Default.wordsPattern.Cast<string>();
            string pattern = string.Join("|", patterns);
            var timeout = TimeSpan.FromMilliseconds(Properties.Settings.Default.searchTimeout);
            this.analysisRegex = new Regex(pattern, RegexOptions.Compiled, timeout);
        }

        /// <summary>
        /// Binds a new table: sets rootTable and filter, repaints thumbnail cells on any change,
        /// then fills filenames and binds. When the saved sort column is "filename", filenames must
        /// exist before sorting, so they are filled before binding; for other columns the grid is
        /// bound first and filenames are filled in a later task that repaints the column.
        /// </summary>
        public async Task Init(DataTable newRootTable)
        {
            this.rootTable = newRootTable;
            this.filter = new Filter(newRootTable, caseSensitiveButton.Checked);

            // Any change or deletion of a thumbnail row invalidates the grid cell that shows it.
            var thumbnailsTable = newRootTable.DataSet.Tables["thumbnails"];
            thumbnailsTable.RowChanged += new DataRowChangeEventHandler(dataGridView.InvalidateCell);
            thumbnailsTable.RowDeleting += new DataRowChangeEventHandler(dataGridView.InvalidateCell);

            string sortColumnName = Properties.Settings.Default.mediaSortColumn;
            var sortColumnOrder = Properties.Settings.Default.mediaSortOrder;

            Action sortActivityAfterBinding, sortActivityBeforeBinding;
            // Chooses the order of work from the saved sort column; only sorting by filename needs
            // the filenames before the first bind.
            if (sortColumnName == "filename")
            {
                sortActivityBeforeBinding = () =>
                {
                    InitFilename(newRootTable.Columns, newRootTable.Rows);
                    dataGridView.InitViewColumnSort(sortColumnName, sortColumnOrder);

                    this.InitDataSource();
                };
                sortActivityAfterBinding = null;
            }
            else
            {
                sortActivityBeforeBinding = () =>
                {
                    dataGridView.InitViewColumnSort(sortColumnName, sortColumnOrder);
                    this.InitDataSource();
                };
                sortActivityAfterBinding = () =>
                {
                    InitFilename(newRootTable.Columns, newRootTable.Rows);
                    dataGridView.InvalidateColumn("filename");
                };
            }

            // Filename filling, sorting and list building run on a pool thread; InitDataSource
            // returns to the UI thread through Invoke to bind.
            await Task.Run(sortActivityBeforeBinding);

            // The after-binding work is not awaited; if it faults, CustomException.ShowException
            // is given the form as state.
            if (sortActivityAfterBinding != null)
            {
                var task = new Task(sortActivityAfterBinding);
                task.ContinueWith(CustomException.ShowException, this, TaskContinuationOptions.OnlyOnFaulted);
                task.Start();
            }
        }

        /// <summary>
        /// Sorts every row of rootTable on the calling thread and binds the result on the UI
        /// thread. AutoGenerateColumns is turned off before the early return, so even a hidden or
        /// disposed form never creates columns from the data source.
        /// </summary>
        private void InitDataSource()
        {
            dataGridView.AutoGenerateColumns = false;

            if (IsDisposed || !Visible)
            {
                return;
            }

            // ToListEx builds the full list here, so sorting and materialising stay off the UI
            // thread.
            var sortedRows = dataGridView.Sort(rootTable.AsEnumerable());
            var rows = sortedRows.ToListEx();

            // Invoke blocks this background thread until the grid is bound and the count label is
            // updated.
            Invoke((MethodInvoker)(() =>
            {
                int itemCount = dataGridView.SetDataSource(rows);
                this.UpdateItemCount(itemCount);

                // Update paints the grid at once instead of waiting for the next paint message.
                dataGridView.Update();
            }));
        }

        /// <summary>
        /// Fills the filename column from each row's path, e.g. "C:\v\clip.mp4" gives "clip"; a
        /// path whose name has no stem, such as ".mp4", gives "" and is stored as null. Rows
        /// removed by another thread while this loop runs raise the caught exceptions and are
        /// skipped.
        /// </summary>
        private static void InitFilename(DataColumnCollection columns, DataRowCollection rootRows)
        {
            var pathColumn = columns["path"];
            var filenameColumn = columns["filename"];
            
            // An index loop over the live collection, so Count is read again on every pass.
            for (int i = 0; i < rootRows.Count; i++)
            {
                try
                {
                    var rootRow = rootRows[i];

                    string filename = Path.GetFileNameWithoutExtension(rootRow.GetData<string>(pathColumn));
                    // Empty names are stored as null, the same rule AddFiles and MoveFile follow.
                    if (filename.Length == 0)
                    {
                        filename = null;
                    }

                    rootRow.SetData(filenameColumn, filename);
                    // Each row's filename is committed on its own through AcceptChangesEx.
                    rootRow.AcceptChangesEx();
                }
                catch (RowNotInTableException)
                { // CloseForm
                    continue;
                }
                catch (DeletedRowInaccessibleException)
                { // RemoveFiles
                    continue;
                }
            }
        }

        /// <summary>
        /// The multiline view is applied here because the radio buttons' CheckedChanged handlers
        /// are attached only in OnShown.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (multilineButton.Checked)
            {
                dataGridView.ChangeView(true);
            }
        }

        /// <summary>
        /// Loads the saved search history and then wires every event handler; doing the wiring
        /// after the constructor restored the toggles keeps those restorations from triggering
        /// filtering or view changes.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            var searchHistory = Properties.Settings.Default.searchHistory;
            if (searchHistory != null)
            {
                // Takes at most historyLimit entries from the top, e.g. 50 saved entries and a
                // limit of 20 load the first 20, which are the newest because AppendTextToHistory
                // inserts at index 0.
                var items = new string[Math.Min(searchHistory.Count, this.historyLimit)];
                for (int i = 0; i < items.Length; i++)
                {
                    items[i] = searchHistory[i];
                }

                searchText.Items.AddRange(items);
            }

            dataGridView.SelectionChanged += new EventHandler(UpdateStatus);
            playMenuItem.Click += new EventHandler(dataGridView.Play);
            editMenuItem.Click += new EventHandler(Edit);
            metadataUpdateMenuItem.Click += new EventHandler(UpdateMetadata);
            thumbnailsUpdateMenuItem.Click += new EventHandler(UpdateThumbnails);
            renameMenuItem.Click += new EventHandler(dataGridView.RenameFile);
            copyMenuItem.Click += new EventHandler(dataGridView.CopyOrMoveFile);
            moveMenuItem.Click += new EventHandler(dataGridView.CopyOrMoveFile);
            deleteMenuItem.Click += new EventHandler(dataGridView.DeleteFile);
            openDirectoryMenuItem.Click += new EventHandler(dataGridView.OpenDirectory);

            searchText.TextChanged += new EventHandler(UpdateFilter);
            // The filter's case flag is updated before the refilter so the new run uses it.
            caseSensitiveButton.CheckedChanged += (sender, _e) =>
            {
                filter.CaseSensitive = caseSensitiveButton.Checked;
                UpdateFilter();
            };

            clipboardSearchButton.CheckedChanged += new EventHandler(ChangeClipboardWatcherState);
            // Set after the handler is attached, so a saved true starts a ClipboardWatcher; a
            // saved false is no change from the designer default and raises nothing.
            clipboardSearchButton.Checked = Properties.Settings.Default.clipboardSearch;

            // The two buttons keep each other opposite: each handler sets the other only when both
            // hold the same value, so the updates stop after one round. Clicking either button
            // calls ChangeView once, from the multiline handler.
            singlelineButton.CheckedChanged += (sender, _e) =>
            {
                bool isChecked = singlelineButton.Checked;
                if (multilineButton.Checked == isChecked)
                {
                    multilineButton.Checked = !isChecked;
                }
            };
            multilineButton.CheckedChanged += (sender, _e) =>
            {
                bool isChecked = multilineButton.Checked;
                if (singlelineButton.Checked == isChecked)
                {
                    singlelineButton.Checked = !isChecked;
                }

                dataGridView.ChangeView(multilineButton.Checked);
            };

            dataGridView.ReadingNeeded += new EventHandler<DataRowEventArgs>(RequestReading);
            dataGridView.Deleted += (sender, _e) =>
            {
                RemoveFiles(_e.Rows);
            };

            // Draws the throbber only when the repainted area touches it and the latest filter
            // task is still running.
            dataGridView.Paint += (sender, _e) =>
            {
                if (_e.ClipRectangle.IntersectsWith(throbberBounds)
                    && filterTask != null && filterTask.Status == TaskStatus.Running)
                {
                    ImageAnimator.UpdateFrames(throbber);
                    _e.Graphics.DrawImage(throbber, throbberBounds);
                }
            };
            // Mouse back button (XButton1) steps to an older history entry and forward (XButton2)
            // to a newer one, matching Alt+Left and Alt+Right.
            MouseEventHandler mouseDownHandler = (sender, _e) =>
            {
                if (_e.Button.HasFlag(MouseButtons.XButton1))
                {
                    ChangeSearchTextSelection(true);
                }
                else if (_e.Button.HasFlag(MouseButtons.XButton2))
                {
                    ChangeSearchTextSelection(false);
                }
            };
            dataGridView.MouseDown += mouseDownHandler;
            statusLabel.MouseDown += mouseDownHandler;

            // LinkData is a word that ShowLinks found; a left click makes it the new search text.
            statusLabel.LinkClicked += (sender, _e) =>
            {
                if (_e.Button.HasFlag(MouseButtons.Left))
                {
                    SetSearchText(sender, new TextEventArgs((string)_e.Link.LinkData));
                }
            };

            // The static settings object keeps a reference to this handler; the FormClosing
            // handler removes it once closing is not cancelled.
            Properties.Settings.Default.PropertyChanged += this.ApplyApplicationSettings;
            // The cast assumes this pane sits in a Form at the top level.
            var parentForm = (Form)this.TopLevelControl;
            parentForm.FormClosing += (sender, _e) =>
            {
                if (!_e.Cancel)
                {
                    Properties.Settings.Default.PropertyChanged -= this.ApplyApplicationSettings;
                }
            };
        }

        /// <summary>
        /// Saves sort, toggles and view mode to settings, and copies the history items in their
        /// shown order, newest first.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);

            Properties.Settings.Default.mediaSortColumn = dataGridView.SortedColumnName;
            Properties.Settings.Default.mediaSortOrder = dataGridView.SortOrder;
            Properties.Settings.Default.caseSensitive = caseSensitiveButton.Checked;
            Properties.Settings.Default.clipboardSearch = clipboardSearchButton.Checked;
            Properties.Settings.Default.mediaMultiline = multilineButton.Checked;
            var items = this.searchText.Items;
            var history = new string[items.Count];
            items.CopyTo(history, 0);
            var historyCollection = new StringCollection();
            historyCollection.AddRange(history);
            Properties.Settings.Default.searchHistory = historyCollection;

            // When no rows are left the whole thumbnails directory is deleted; a sharing
            // violation, from a file still open elsewhere, is ignored and the directory stays.
            if (rootTable.Rows.Count == 0)
            {
                try
                {
                    Thumbnails.DeleteAllDirectory();
                }
                catch (IOException ex) when ((ex.HResult & 0xFFFF) == (int)Win32ErrorCode.ERROR_SHARING_VIOLATION)
                {
                    // ERROR_SHARING_VIOLATION
                }
            }
        }

        /// <summary>
        /// Refilters whenever the form becomes visible after Init; several methods skip grid
        /// updates while it is hidden, and this run rebuilds the grid from the whole table.
        /// </summary>
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);

            if (Visible && filter != null)
            {
                UpdateFilter();
            }
        }

        /// <summary>
        /// Passes the parent's font on to the strips, context menu, search box and status label,
        /// and gives the play item a bold version of its current font.
        /// </summary>
        protected override void OnParentFontChanged(EventArgs e)
        {
            base.OnParentFontChanged(e);

            this.SuspendLayout();
            this.toolBar.Font = this.Font;
            this.toolBar.Width = 0;
            this.statusBar.Font = this.Font;
            this.ResumeLayout();

            this.cellContextMenu.Font = this.Font;

            this.searchText.Font = this.Font;
            this.statusLabel.Font = this.Font;

            this.playMenuItem.Font = new Font(this.playMenuItem.Font, this.playMenuItem.Font.Style | FontStyle.Bold);
        }

        /// <summary>
        /// F5 rereads metadata of the selection and Alt+Left/Right step through the search history;
        /// these keys return true so no other control handles them, while any other key goes to the
        /// base class.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            switch (keyData)
            {
                case Keys.F5:
                    UpdateMetadata(this, EventArgs.Empty);
                    break;
                case Keys.Left | Keys.Alt: // back
                    ChangeSearchTextSelection(true);
                    break;
                case Keys.Right | Keys.Alt: // forward
                    ChangeSearchTextSelection(false);
                    break;
                default:
                    return base.ProcessCmdKey(ref msg, keyData);
            }

            return true;
        }
        
        // event: SelectionChanged
        private void UpdateStatus(object sender, EventArgs e)
        {
            // Sums size and duration over the selected rows for itemInfoLabel and raises
            // ItemSelected. Rows that are deleted, detached or unreachable through DataBoundItem
            // are skipped and left out of the event's list, but the shown count is the grid's
            // selected count.
            int selectedCount = this.dataGridView.Rows.GetRowCount(DataGridViewElementStates.Selected);

            // Checked after the count is taken; during disposal the method returns without raising
            // ItemSelected.
            if (Disposing) // CloseForm
            {
                return;
            }

            var processed = new List<DataRow>(selectedCount);

            string status = string.Empty;
            // E.g. two rows of 1000 and 2000 bytes, one lasting 60 s and one with no duration,
            // give 3000 bytes, a duration of 60 and hasUnknown true, so the timeMore format is
            // used for the time.
            if (0 < selectedCount)
            {
                try
                {
                    if (1 < selectedCount)
                    {
                        // The wait cursor is shown only for more than one selected row and is
                        // turned off in finally.
                        UseWaitCursor = true;
                    }

                    bool hasUnknown = false;
                    long totalSize = 0;
                    double duration = 0;
                    var sizeColumn = rootTable.Columns["size"];
                    // The tracer follows the DataSet's relations to reach the duration column in a
                    // related table.
                    var durationTracer = DataColumnTracer.Create(rootTable.DataSet.Relations, "format.duration");
                    foreach (DataGridViewRow item in this.dataGridView.SelectedRows)
                    {
                        DataRow dataBoundItem;
                        try
                        {
                            dataBoundItem = (DataRow)item.DataBoundItem;
                        }
                        catch (IndexOutOfRangeException)
                        { // SortedList access
                            continue;
                        }

                        try
                        {
                            long size = dataBoundItem.GetData<long>(sizeColumn);
                            double? mediaDuration = dataBoundItem.GetData<double?>(durationTracer);

                            totalSize += size;
                            if (mediaDuration.HasValue)
                            {
                                duration += (double)mediaDuration;
                            }
                            else
                            {
                                hasUnknown = true;
                            }
                            processed.Add(dataBoundItem);
                        }
                        catch (RowNotInTableException)
                        { // CloseForm, CellDoubleClick
                            continue;
                        }
                        catch (DeletedRowInaccessibleException)
                        { // move
                            continue;
                        }
                    }

                    // Joins the count, the formatted byte total and the formatted time with two
                    // spaces; a TimeoutException from GetData replaces the whole text with its
                    // message.
                    status = string.Join("  ", string.Format(PluralForms.Default, Properties.Resources.selectedFileCount, selectedCount),
                                               string.Format(Units.Default, "{0:byte}", totalSize),
                                               string.Format(Units.Default, hasUnknown ? Properties.Resources.timeMore : "{0:time}", duration));
                }
                catch (TimeoutException ex)
                { // GetData
                    status = ex.Message;
                }
                finally
                {
                    UseWaitCursor = false;
                }
            }
            this.itemInfoLabel.Text = status;

            // processed holds only rows whose values were read, so it can be shorter than
            // selectedCount.
            this.ItemSelected(this, new DataRowsEventArgs(processed));
        }

        /// <summary>
        /// Cancels the menu when nothing is selected. Otherwise "edit" is enabled only if some
        /// selected row has a video or audio child row, the relations being taken from the first
        /// row's table; a timeout leaves it disabled.
        /// </summary>
        private void ContextMenu_Opening(object sender, CancelEventArgs e)
        {
            bool isSelected = 0 < dataGridView.Rows.GetRowCount(DataGridViewElementStates.Selected);
            if (isSelected)
            {
                var rows = dataGridView.SelectedRows;
                var firstRow = (DataRow)rows[0].DataBoundItem;
                var videoRelation = firstRow.Table.ChildRelations["video"];
                var audioRelation = firstRow.Table.ChildRelations["audio"];

                bool hasStream = false;
                try
                {
                    foreach (DataGridViewRow row in rows)
                    {
                        var dataBoundItem = (DataRow)row.DataBoundItem;
                        try
                        {
                            if (dataBoundItem.HasChildRows(videoRelation) || dataBoundItem.HasChildRows(audioRelation))
                            {
                                hasStream = true;
                                break;
                            }
                        }
                        catch (RowNotInTableException)
                        { // CloseForm, CellDoubleClick
                            continue;
                        }
                    }
                }
                catch (TimeoutException)
                { // GetData
                    ; // do nothing
                }

                // In this branch isSelected is true, so these items are shown; copyMenuItem and
                // thumbnailsUpdateMenuItem keep whatever visibility they had.
                playMenuItem.Visible = isSelected;
                editMenuItem.Enabled = hasStream;
                metadataUpdateMenuItem.Visible = isSelected;
                menuSeparator1.Visible = isSelected;
                renameMenuItem.Visible = isSelected;
                moveMenuItem.Visible = isSelected;
                deleteMenuItem.Visible = isSelected;
                menuSeparator2.Visible = isSelected;
                openDirectoryMenuItem.Visible = isSelected;
            }
            else
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Re-enables the edit item each time the menu closes, undoing the choice made in
        /// ContextMenu_Opening.
        /// </summary>
        private void ContextMenu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
        {
            editMenuItem.Enabled = true;
        }

        // event: PathAdded, FilesDropped
        public void AddFiles(object sender, PathsEventArgs e)
        {
            // Creates rows for paths not yet in rootTable. Calls from a background thread add them
            // directly; UI calls run the same loop in a modal ProgressForm that can be cancelled.
            // New rows are filtered into the grid when the form is visible and then queued for
            // reading as FileNew.
            var addedRows = new List<DataRow>(e.Count);
            // addedRows is a plain list; only the thread running the loop adds to it, and it is
            // read after that loop ends.
            Action<string> addToRows = path =>
            { // in the case of CloseForm, do not cancel immediately because other registered rows must be removed
                if (rootTable.Contains(path))
                {
                    return;
                }

                var file = new FileInfo(path);
                string filename = Path.GetFileNameWithoutExtension(file.Name);
                try
                {
                    // A path already present returns early, so a duplicate path adds nothing; the
                    // filename uses the same empty-to-null rule as InitFilename.
                    addedRows.Add(rootTable.AddRow(null, path, file.Length, file.CreationTime, file.LastWriteTime, filename.Length == 0 ? null : filename));
                }
                catch (SystemException ex) when (ex is FileNotFoundException || ex is ConstraintException)
                { // File removed, ReadOnlyException, arg.IAE, arg.OOR
                    ;
                }
            };

            // A background thread marks a call coming from the file-system watcher, which gets no
            // dialog.
            if (Thread.CurrentThread.IsBackground)
            { // FileSystemWatcher
                try
                {
                    foreach (string path in e.Paths)
                    {
                        addToRows(path);
                    }
                }
                catch (TimeoutException ex)
                { // GetAttributes, GetLastWriteTime
                    MessageBoxEx.Show(this, ex, Properties.Resources.failedToLoadFile);
                }
            }
            else
            {
                using (var progress = new ProgressForm(e.Count))
                {
                    progress.Text = Properties.Resources.addingFiles;
                    // The loop starts only when the dialog's handle exists, so its Increment and
                    // Close calls have a window to act on.
                    progress.HandleCreated += async delegate (object obj, EventArgs m)
                    {
                        await Task.Run(delegate ()
                        {
                            try
                            {
                                foreach (string path in e.Paths)
                                {
                                    if (progress.Canceled)
                                    {
                                        break;
                                    }
                                    addToRows(path);
                                    progress.Increment();
                                }
                            }
                            catch (TimeoutException ex)
                            { // GetAttributes, GetLastWriteTime
                                MessageBoxEx.Show(this, ex, Properties.Resources.failedToLoadFile);
                            }

                            progress.Close();
                        });
                    };

                    // ShowDialog blocks until the task closes the dialog, so addedRows is complete
                    // once the using block ends.
                    progress.ShowDialog(this);
                }
            }

            if (0 < addedRows.Count)
            {
                if (this.Visible)
                {
                    int itemCount = 0;
                    try
                    {
                        // Only the new rows pass through the filter, and the result is added to
                        // the bound rows without removing any.
                        var filtered = filter.Apply(addedRows);
                        itemCount = dataGridView.UpdateDataSource(filtered, null);
                    }
                    catch (Exception ex) when ((ex.InnerException != null && ex.InnerException.HResult == unchecked((int)0x80131537)) // Invalid expression
                                                   || ex is FormatException || ex is NotSupportedException || ex is ArgumentException
                                                   || ex is TimeoutException)
                    { // OverflowException
                        ShowStatus(ex.Message);
                    }
                    this.UpdateItemCount(itemCount);
                }

                // Rows are queued even while the form is hidden, so reading is not delayed by
                // visibility.
                this.AddToReadingQueue(addedRows, ReadMode.FileNew);
            }
        }

        /// <summary>
        /// Each path is an exact row or, when no row matches, a directory whose rows are found with
        /// LIKE 'dir\*'; e.g. "D:\a'b" becomes path LIKE 'D:\a''b\*' with the quote doubled.
        /// </summary>
        public void RemoveFiles(object sender, PathsEventArgs e)
        {
            var rows = new List<DataRow>();
            foreach (string path in e.Paths)
            {
                var row = rootTable.FindRow(path); // Added
                var child = (row != null) ? new[] { row } :
                    rootTable.SelectEx($"path LIKE '{this.specialCharsForLIKE.Replace(path.Replace("'", "''"), "[$1]")}{Path.DirectorySeparatorChar}*'"); // Archived
                rows.AddRange(child);
            }

            if (0 < rows.Count)
            {
                RemoveFiles(rows);
            }
        }

        /// <summary>
        /// Sorts each path: unknown paths are added as new files, known rows are queued as
        /// FileUpdating, and rows still in the Added state are left alone.
        /// </summary>
        public void UpdateFiles(object sender, PathsEventArgs e)
        {
            var newRows = new List<string>(e.Count);
            var outdatedRows = new List<DataRow>(e.Count);
            foreach (string path in e.Paths)
            {
                var source = rootTable.FindRow(path);
                if (source == null)
                {
                    newRows.Add(path);
                }
                else if (!source.RowState.HasFlag(DataRowState.Added))
                {
                    outdatedRows.Add(source);
                }
            }

            if (0 < newRows.Count)
            {
                AddFiles(this, new PathsEventArgs(newRows));
            }

            if (0 < outdatedRows.Count)
            {
                AddToReadingQueue(outdatedRows, ReadMode.FileUpdating);
            }
        }

        // event: Renamed, Moved
        public void MoveFile(object sender, MovedEventArgs e)
        {
            // Applies a rename or move to rows. A file renames its own row when the new path has
            // no row yet; a directory rewrites every row below the old directory. If nothing
            // matches and the target is a file not in the table, it is added as a new file.
            var oldPath = e.OldFullPath;
            var newPath = e.FullPath;

            bool isDirectory;
            try
            {
                // A target that cannot be reached raises IOException and the event is dropped.
                isDirectory = File.GetAttributes(newPath).HasFlag(FileAttributes.Directory);
            }
            catch (IOException)
            { // FileNotFoundException, DirectoryNotFoundException (janky disks)
                return;
            }

            DataRow[] sources = null;
            if (!isDirectory)
            {
                var source = rootTable.FindRow(oldPath);
                if (source != null && !rootTable.Contains(newPath)) // FileSystemWatcher send events also about hidden files (e.g., thumbs.db); Mono reports a rename as an add, which may come first
                {
                    sources = new[] { source };
                }
            }
            else
            {
                // Escapes the old directory for LIKE and selects every row whose path lies below
                // it.
                string oldPathEscaped = this.specialCharsForLIKE.Replace(oldPath.Replace("'", "''"), "[$1]");
                sources = rootTable.SelectEx($"path LIKE '{oldPathEscaped}{Path.DirectorySeparatorChar}*'");
            }

            if (sources != null && 0 < sources.Length)
            {
                var columns = this.rootTable.Columns;
                var pathColumn = columns["path"];
                var filenameColumn = columns["filename"];
                var formatTracer = DataColumnTracer.Create(rootTable.DataSet.Relations, "format.filename");

                try
                {
                    foreach (var row in sources)
                    {
                        try
                        {
                            string oldRawPath = row.GetData<string>(pathColumn);
                            // Replace swaps every occurrence of oldPath in the row's path, e.g.
                            // old "D:\x", new "D:\y" and row "D:\x\a.mp4" give "D:\y\a.mp4".
                            string newRawPath = oldRawPath.Replace(oldPath, newPath);
                            string newFilename = Path.GetFileNameWithoutExtension(newRawPath);
                            if (newFilename.Length == 0)
                            {
                                newFilename = null;
                            }

                            // The path, the filename and, when needed, the format filename are
                            // changed in one edit and committed together.
                            row.BeginEditEx();
                            row.SetData(pathColumn, newRawPath);
                            row.SetData(filenameColumn, newFilename);
                            // The related format.filename value is rewritten only when it still
                            // equals the old path.
                            if (oldRawPath == row.GetData<string>(formatTracer)) // to update "In Name" column
                            {
                                row.SetData(formatTracer, newRawPath);
                            }
                            row.AcceptChangesEx();
                            dataGridView.InvalidateRow(row);
                        }
                        catch (RowNotInTableException)
                        { // CloseForm
                            continue;
                        }
                        catch (DeletedRowInaccessibleException)
                        { // SetData
                            continue;
                        }
                    }
                }
                catch (TimeoutException ex)
                { // GetData
                    // A timeout stops the remaining rows and is shown once for the whole move.
                    MessageBoxEx.Show(this, ex, Properties.Resources.failedToMoveFile);
                }
            }
            else
            {
                // With no row moved, a file target that is not in the table is added as a new
                // file.
                if (!isDirectory && !rootTable.Rows.Contains(newPath))
                { // FileSystemWatcher send events also about hidden files (e.g., thumbs.db)
                    this.AddFiles(this, new PathsEventArgs(newPath));
                }
            }
        }

        // event: DirectoryUpdated, form load
        public void SyncFiles(object sender, FilesEventArgs e)
        {
            // Checks every row below the given directories against the disk: a missing file or one
            // whose extension is not in e.Extensions is removed, and a changed last-write time
            // queues the row as FileUpdating. The check runs in a cancellable modal ProgressForm,
            // and removals and queueing happen after it closes.
            var rootRows = new List<DataRow>();
            foreach (string path in e.Paths)
            { // unexpected creation
                // Quotes are doubled and LIKE wildcards bracketed before the path is put into the
                // expression.
                string escaped = this.specialCharsForLIKE.Replace(path.Replace("'", "''"), "[$1]");
                rootRows.AddRange(rootTable.SelectEx($"path LIKE '{escaped}{Path.DirectorySeparatorChar}*'")); // trailing like operator is faster than RegExp
            }

            var deletedRows = new List<DataRow>();
            var outdatedRows = new List<DataRow>();
            var pathColumn = rootTable.Columns["path"];
            var modifiedColumn = rootTable.Columns["modified"];
            using (var progress = new ProgressForm(rootRows.Count))
            {
                progress.Text = Properties.Resources.findingModifiedFiles;
                progress.HandleCreated += async delegate (object _sender, EventArgs m)
                {
                    await Task.Run(delegate ()
                    {
                        var extensions = e.Extensions;
                        foreach (var row in rootRows)
                        {
                            if (progress.Canceled)
                            {
                                break;
                            }

                            try
                            {
                                string path = row.GetData<string>(pathColumn);
                                var file = new FileInfo(path);
                                // FileInfo.Extension includes the leading dot, e.g. ".mp4", and
                                // that form is what extensions must contain.
                                if (!file.Exists || !extensions.Contains(file.Extension))
                                {
                                    deletedRows.Add(row);
                                }
                                else if (file.LastWriteTime != row.GetData<DateTime>(modifiedColumn))
                                {
                                    outdatedRows.Add(row);
                                }
                            }
                            catch (RowNotInTableException)
                            { // CloseForm
                                ; // do nothing
                            }
                            catch (DeletedRowInaccessibleException)
                            { // RemoveFiles
                                ; // do nothing
                            }

                            progress.Increment();
                        }

                        progress.Close();
                    });
                };

                progress.ShowDialog(this);
            }

            if (0 < deletedRows.Count)
            {
                this.RemoveFiles(deletedRows);
            }

            if (0 < outdatedRows.Count)
            {
                this.AddToReadingQueue(outdatedRows, ReadMode.FileUpdating);
            }
        }

        /// <summary>
        /// Deletes each row's thumbnails and then the row itself, skipping rows that are already
        /// gone or whose thumbnail files are in use. When the form is visible the same rows are
        /// removed from the grid; a TimeoutException stops the loop and is shown in a message box.
        /// </summary>
        private void RemoveFiles(IEnumerable<DataRow> rootRows)
        {
            var thumbnailsRelation = this.rootTable.ChildRelations["thumbnails"];
            try
            {
                foreach (var rootRow in rootRows)
                {
                    try
                    {
                        var thumbnailsRow = rootRow.GetChildRow(thumbnailsRelation);
                        if (thumbnailsRow != null)
                        {
                            Thumbnails.Delete(thumbnailsRow);
                        }
                        rootTable.RemoveRow(rootRow);
                    }
                    catch (RowNotInTableException)
                    { // SyncFiles, MoveFile, FileSystemWatcher (hidden file)
                        ; // do nothing
                    }
                    catch (DeletedRowInaccessibleException)
                    { // SyncFiles
                        ; // do nothing
                    }
                    catch (IndexOutOfRangeException)
                    { // GetChildRow
                        ; // do nothing
                    }
                    catch (IOException ex) when ((ex.HResult & 0xFFFF) == (int)Win32ErrorCode.ERROR_SHARING_VIOLATION)
                    { // ERROR_SHARING_VIOLATION
                        ; // do nothing
                    }
                }

                if (this.Visible)
                {
                    // rootRows is enumerated a second time here to remove the rows from the bound
                    // list.
                    int itemCount = dataGridView.UpdateDataSource(null, rootRows);
                    this.UpdateItemCount(itemCount);
                }
            }
            catch (TimeoutException ex)
            { // RemoveRow
                MessageBoxEx.Show(this, ex, Properties.Resources.failedToDeleteFile);
            }
        }

        /// <summary>
        /// Updates the count label and switches between the grid and statusLabel. A non-zero count
        /// equal to the label's Tag is skipped; zero always passes, so the "no match" text follows
        /// the current search. From another thread the update is posted with BeginInvoke and not
        /// awaited.
        /// </summary>
        private void UpdateItemCount(int itemCount)
        {
            if (IsDisposed || !Visible || (itemCount != 0 && Equals(itemCountLabel.Tag, itemCount)))
            {
                return;
            }

            MethodInvoker updateItemCountLabel = () =>
            {
                if (!Visible)
                {
                    return;
                }

                this.itemCountLabel.Text = string.Format(PluralForms.Default, Properties.Resources.fileCount, itemCount);
                this.itemCountLabel.Tag = itemCount;

                // Zero hides the grid and fills statusLabel through ShowLinks with the current
                // search text.
                if (itemCount == 0)
                {
                    this.ShowLinks(this.searchText.Text);
                    dataGridView.Visible = false;
                }
                else
                {
                    dataGridView.Visible = true;
                }
            };

            if (InvokeRequired)
            {
                BeginInvoke(updateItemCountLabel);
            }
            else
            {
                updateItemCountLabel();
            }
        }

        // called from UI thread
        private void AddToReadingQueue(IEnumerable<DataRow> rootRows, ReadMode mode)
        {
            // Adds rows to the shared queue and starts workers in free slots. Each worker drains
            // the queue and records the rows it read; the last worker to finish sends them to
            // ApplyFilter. Only rows the queue accepted count as new work for the progress bar and
            // for the number of workers started.
            if (this.readingQueue == null)
            {
                // CompareExchange creates the queue only once if two callers race; the losing
                // instance is discarded.
                Interlocked.CompareExchange(ref this.readingQueue, new SortableQueue<DataRow>(), null);
            }
            if (this.readRow == null)
            {
                Interlocked.CompareExchange(ref this.readRow, new HashSet<DataRow>(), null);
            }

            int newTaskCount = 0;
            foreach (var rootRow in rootRows)
            {
                if (readingQueue.Enqueue(rootRow))
                {
                    newTaskCount++;
                }
            }
            if (newTaskCount == 0)
            {
                return;
            }

            // The maximum is raised before any worker starts because a worker may call PerformStep
            // right away.
            progressBar.AddToMaximum(newTaskCount); // callback can be called very early

            // A worker keeps taking rows until the queue is empty, so it may read rows queued by
            // later calls; PerformStep in finally advances the bar even when Read throws.
            Action<object> action = index =>
            { // may called from background thread
                while (readingQueue.TryDequeue(out var rootRow))
                {
                    try
                    {
                        Read(rootRow, mode);
                        readingQueue.Deactivate(rootRow);
                        lock (readRow)
                        {
                            readRow.Add(rootRow);
                        }
                    }
                    finally
                    {
                        progressBar.PerformStep();
                    }
                }
            };

            if (readingTasks == null)
            {
                Interlocked.CompareExchange(ref this.readingTasks, new Task[maxThread], null);
            }

            // newTaskCount falls on every slot checked, busy or not; e.g. slot 0 busy and two new
            // rows start one worker in slot 1, and the running worker drains the rest.
            for (int index = 0; index < readingTasks.Length && 0 < newTaskCount; index++, newTaskCount--)
            {
                if (readingTasks[index] == null || readingTasks[index].IsCompleted)
                {
                    bool locked = false;
                    try
                    {
                        // After taking the lock the slot is checked again, so a task another
                        // caller put there in the meantime is left running.
                        Monitor.TryEnter(readingTasks.SyncRoot, Timeout.Infinite, ref locked);
                        if (!locked)
                        {
                            throw new TimeoutException();
                        }

                        if (readingTasks[index] != null && !readingTasks[index].IsCompleted)
                        {
                            continue;
                        }
                        readingTasks[index] = new Task(action, index);
                    }
                    finally
                    {
                        if (locked)
                        {
                            Monitor.Exit(readingTasks.SyncRoot);
                        }
                    }

                    // Reports a fault, a TimeoutException through MessageBoxEx and anything else
                    // through CustomException. After waiting 10 ms, if every slot is empty or
                    // completed, the read rows are copied out under the lock, cleared and
                    // filtered.
                    readingTasks[index].ContinueWith(async delegate (Task _task)
                    {
                        if (_task.Exception != null)
                        {
                            if (_task.Exception.InnerException is TimeoutException)
                            {
                                MessageBoxEx.Show(this, _task.Exception.InnerException);
                            }
                            else
                            {
                                CustomException.ShowException(_task, this);
                            }
                        }

                        await Task.Delay(10);
                        if (readingTasks.All(task => task == null || task.IsCompleted))
                        {
                            DataRow[] rows;
                            lock (readRow)
                            {
                                rows = new DataRow[readRow.Count];
                                readRow.CopyTo(rows);
                                readRow.Clear();
                            }
                            if (rows.Length != 0)
                            {
                                this.ApplyFilter(rows);
                            }
                        }
                    });
                    // The task starts only after its continuation is attached.
                    readingTasks[index].Start();
                }
            }
        }

        /// <summary>
        /// Reads one row according to the mode, then commits and repaints it. Exceptions from rows
        /// removed, deleted or still being added while reading are swallowed, so the worker still
        /// counts the row as done.
        /// </summary>
        private void Read(DataRow rootRow, ReadMode mode)
        {
            try
            {
                switch (mode)
                {
                    case ReadMode.FileNew: // DataGridView.Refresh
                        // For FileNew, metadata is read only while the row is still Added;
                        // thumbnails are read only when the row is displayed, metadata succeeded
                        // and no thumbnail row exists yet.
                        bool showImmediately = dataGridView.IsDisplayed(rootRow);
                        if (rootRow.RowState.HasFlag(DataRowState.Added))
                        {
                            showImmediately &= ReadMetadata(rootRow);
                            if (showImmediately)
                            {
                                dataGridView.InvalidateRow(rootRow);
                            }
                        }
                        if (showImmediately && !rootRow.HasChildRows("thumbnails"))
                        {
                            ReadThumbnails(rootRow);
                        }
                        break;
                    case ReadMode.FileUpdating: // file update
                        // For FileUpdating, hadDuration records whether a duration existed before
                        // rereading, so thumbnails are regenerated only when one appears for the
                        // first time.
                        bool hadDuration = rootRow.Exists("format.duration");

                        var file = new FileInfo(rootRow.GetData<string>("path"));
                        var modified = rootRow.GetData<DateTime>("modified");
                        // Equal timestamps return before BeginEditEx, so nothing is committed or
                        // repainted for this row.
                        if (modified == file.LastWriteTime)
                        { // "move" event of FSW is unreliable: sometimes it send dup events on a file without changes
                            return;
                        }
                        rootRow.BeginEditEx();
                        rootRow.SetData("size", file.Length);
                        bool isAccepted = ReadMetadata(rootRow);
                        if (isAccepted)
                        {
                            rootRow.SetData("modified", file.LastWriteTime);

                            bool hasDuration = rootRow.Exists("format.duration");
                            // Thumbnails are rebuilt only when the duration is new and the row is
                            // on screen; the old thumbnail row is removed first.
                            bool showAfterUpdated = !hadDuration && hasDuration && dataGridView.IsDisplayed(rootRow);
                            if (showAfterUpdated)
                            {
                                dataGridView.InvalidateRow(rootRow);
                                var relation = rootTable.ChildRelations["thumbnails"];
                                var row = rootRow.GetChildRow(relation);
                                if (row != null)
                                {
                                    relation.ChildTable.RemoveRow(row);
                                }

                                ReadThumbnails(rootRow);
                            }
                        }
                        break;
                    // MetadataUpdating rereads without comparing timestamps and leaves thumbnails
                    // as they are.
                    case ReadMode.MetadataUpdating: // DataGridView.Refresh
                        var _file = new FileInfo(rootRow.GetData<string>("path"));
                        rootRow.BeginEditEx();
                        rootRow.SetData("size", _file.Length);
                        bool accepted = ReadMetadata(rootRow);
                        if (accepted)
                        {
                            rootRow.SetData("modified", _file.LastWriteTime);
                        }
                        break;
                    case ReadMode.ThumbnailsUpdating:
                        ReadThumbnails(rootRow);
                        break;
                    default:
                        throw new NotImplementedException($"unexpected mode: {mode}");
                }

                // Reached by every mode except the FileUpdating early return; commits the edit and
                // repaints the row.
                rootRow.AcceptChangesEx();
                dataGridView.InvalidateRow(rootRow);
            }
            catch (RowNotInTableException)
            { // CloseForm, Deleting, ReadThumbnails
                ; // do nothing
            }
            catch (DeletedRowInaccessibleException)
            { // Deleting, ReadThumbnails
                ; // do nothing
            }
            catch (IndexOutOfRangeException)
            { // SetData: Referential Integrity
                ; // do nothing
            }
            catch (InvalidConstraintException)
            { // BeginEdit: Changing Primary Key
                ; // do nothing
            }
            catch (FileNotFoundException)
            { // BeginEdit: still adding
                ; // do nothing
            }
        }

        // called from background thread
        private void ApplyFilter(IEnumerable<DataRow> processed)
        {
            // Splits the read rows into those the filter keeps and the rest, adds the first to the
            // grid and removes the second; e.g. three rows read and one matching give one added
            // and two removed.
            if (!Visible)
            {
                return;
            }

            // Stays 0 when filtering fails, so UpdateItemCount hides the grid after ShowStatus has
            // written the error.
            int itemCount = 0;
            try
            {
                var filtered = filter.Apply(processed);
                var rest = new HashSet<DataRow>(processed);
                rest.ExceptWith(filtered);

                itemCount = dataGridView.UpdateDataSource(filtered, rest);
            }
            catch (Exception ex) when ((ex.InnerException != null && ex.InnerException.HResult == unchecked((int)0x80131537)) // Invalid expression
                                           || ex is FormatException || ex is NotSupportedException || ex is ArgumentException
                                           || ex is TimeoutException)
            { // OverflowException
                ShowStatus(ex.Message);
            }
            this.UpdateItemCount(itemCount);
        }

        /// <summary>
        /// Reads the file's metadata and parses it into the row, returning true once parsing has
        /// run. A read error is stored as the row error in finally, also on the failure path; an
        /// exception from the reader gives false with its message as the row error.
        /// </summary>
        private static bool ReadMetadata(DataRow rootRow)
        {
            string path = rootRow.GetData<string>("path");

            string error = null;
            XmlDocument info;
            try
            {
                info = MediaFile.Read(path, out error);
            }
            catch (SystemException ex) when (ex is CustomException || ex is FileNotFoundException || ex is TimeoutException || ex is XmlException)
            {
                error = ex.Message;
                return false;
            }
            finally
            {
                if (!string.IsNullOrEmpty(error))
                {
                    // The path is replaced with "(PATH)" and long text cut, e.g. a limit of 10
                    // turns "cannot open (PATH) now" into "cannot ope...".
                    error = error.Replace(path, "(PATH)");
                    if (errorCharacterLimit < error.Length)
                    {
                        error = error.Remove(errorCharacterLimit) + "...";
                    }
                }
                // A null error clears any error the row had from an earlier read.
                rootRow.SetRowError(error);
            }

            try
            {
                rootRow.BeginEditEx();
                MediaFile.Parse(rootRow, info);
                return true;
            }
            catch (InvalidConstraintException)
            { // BeginEdit: Changing Primary Key
                ; // do nothing
            }
            return false;
        }

        /// <summary>
        /// Builds thumbnails only when the row has a duration, otherwise stores Thumbnails.Empty.
        /// The result and any shortened error go into the thumbnail child row, which is created
        /// when missing and then committed.
        /// </summary>
        private void ReadThumbnails(DataRow rootRow)
        {
            string path = rootRow.GetData<string>("path");
            int id = rootRow.GetData<int>("id");

            string error = null;
            Thumbnails thumbnails = Thumbnails.Empty;
            try
            {
                double? duration = rootRow.GetData<double?>("format.duration");
                if (duration.HasValue) // default: Empty
                {
                    thumbnails = Thumbnails.Read(path, id, (double)duration, out error);
                }
            }
            catch (SystemException ex) when (ex is FileNotFoundException || (ex is IOException && (ex.HResult & 0xFFFF) == (int)Win32ErrorCode.ERROR_SHARING_VIOLATION)
                                                                         || ex is DllNotFoundException || ex is SEHException)
            {
                error = ex.Message;
            }
            // Same path masking and length cut as in ReadMetadata.
            if (!string.IsNullOrEmpty(error))
            {
                error = error.Replace(path, "(PATH)");
                if (errorCharacterLimit < error.Length)
                {
                    error = error.Remove(errorCharacterLimit) + "...";
                }
            }

            var relation = rootRow.Table.ChildRelations["thumbnails"];
            var thumbnailsRow = rootRow.GetChildRow(relation);
            if (thumbnailsRow == null)
            {
                var childTable = relation.ChildTable;
                thumbnailsRow = childTable.AddRow(id, thumbnails); // adding does not affect target files
            }
            else
            {
                thumbnailsRow.SetDataEx("images", thumbnails);
            }
            thumbnailsRow.SetRowError(error);
            thumbnailsRow.AcceptChangesEx();
        }

        /// <summary>
        /// The grid asks for one row to be read, and it is queued as FileNew.
        /// </summary>
        public void RequestReading(object sender, DataRowEventArgs e)
        {
            var rootRow = e.Row;

            this.AddToReadingQueue(new[] { rootRow }, ReadMode.FileNew);
        }

        /// <summary>
        /// Collects the selected rows into a SortedList keyed by grid row index so ItemEdit
        /// receives them in display order, whatever order they were selected in.
        /// </summary>
        private void Edit(object sender, EventArgs e)
        {
            var selectedRows = this.dataGridView.SelectedRows;
            if (selectedRows.NoElement())
            {
                return;
            }

            // In DGV, rows will be moved on validating if row isn't unselected.
            // Though the target rows have been selceted, another "not" rows would passed to Player.
            var processed = new SortedList<int, DataRow>(selectedRows.Count);
            foreach (DataGridViewRow row in selectedRows)
            {
                var rootRow = (DataRow)row.DataBoundItem;
                processed.Add(row.Index, rootRow);
            }

            IReadOnlyList<DataRow> rearranged = new Collection<DataRow>(processed.Values);
            this.ItemEdit(this, new DataRowsEventArgs(rearranged));
        }

        // event: WatcherDetection, ExistingFileDropped
        public void UpdateMetadata(object sender, PathsEventArgs e)
        {
            // Queues for a metadata reread only the known rows whose stored modified time differs
            // from the file's current last-write time.
            var rootRows = new List<DataRow>(e.Count);
            foreach (string path in e.Paths)
            {
                var rootRow = rootTable.FindRow(path);
                if (rootRow != null && rootRow.GetData<DateTime>("modified") != File.GetLastWriteTime(path))
                {
                    rootRows.Add(rootRow);
                }
            }

            if (0 < rootRows.Count)
            {
                this.AddToReadingQueue(rootRows, ReadMode.MetadataUpdating);
            }
        }

        /// <summary>
        /// Menu and F5 version: every selected row is queued for rereading, with no timestamp
        /// check.
        /// </summary>
        private void UpdateMetadata(object sender, EventArgs e)
        {
            var selectedRows = this.dataGridView.SelectedRows;
            if (selectedRows.NoElement())
            {
                return;
            }

            var rootRows = new List<DataRow>(selectedRows.Count);
            foreach (DataGridViewRow row in selectedRows)
            {
                var rootRow = (DataRow)row.DataBoundItem;
                rootRows.Add(rootRow);
            }

            this.AddToReadingQueue(rootRows, ReadMode.MetadataUpdating);
        }

        /// <summary>
        /// Deletes the existing thumbnails of each selected row and queues the row for
        /// ThumbnailsUpdating. A row whose thumbnail files are in use is not queued and its message
        /// is collected; all messages are shown in one box after queuing.
        /// </summary>
        private void UpdateThumbnails(object sender, EventArgs e)
        {
            var selectedRows = this.dataGridView.SelectedRows;
            if (selectedRows.NoElement())
            {
                return;
            }

            var rootRows = new List<DataRow>(selectedRows.Count); // calculating with SelectedRowCollection.Count is faster
            var thumbnailsRelation = this.rootTable.ChildRelations["thumbnails"];

            var errors = new StringBuilder();
            try
            {
                foreach (DataGridViewRow item in selectedRows)
                {
                    var rootRow = (DataRow)item.DataBoundItem;
                    try
                    {
                        // Thumbnails are deleted before queueing so the worker builds them again
                        // from scratch.
                        var thumbnailsRow = rootRow.GetChildRow(thumbnailsRelation);
                        if (thumbnailsRow != null)
                        {
                            Thumbnails.Delete(thumbnailsRow);
                        }

                        rootRows.Add(rootRow);
                    }
                    catch (RowNotInTableException)
                    { // SyncFiles, MoveFile, FileSystemWatcher
                        ; // do nothing
                    }
                    catch (DeletedRowInaccessibleException)
                    { // SyncFiles
                        ; // do nothing
                    }
                    catch (IndexOutOfRangeException)
                    { // SortedList access
                        ; // do nothing
                    }
                    catch (IOException ex) when ((ex.HResult & 0xFFFF) == (int)Win32ErrorCode.ERROR_SHARING_VIOLATION)
                    { // ERROR_SHARING_VIOLATION
                        errors.AppendLine(ex.Message);
                    }
                }
            }
            catch (TimeoutException ex)
            {
                errors.AppendLine(ex.Message);
            }

            if (0 < rootRows.Count)
            {
                this.AddToReadingQueue(rootRows, ReadMode.ThumbnailsUpdating);
            }
            if (0 < errors.Length)
            {
                MessageBoxEx.Show(this, errors, Properties.Resources.failedToUpdate, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Debug-only: on the next DataSourceChanged it removes itself so it runs once, waits 500
        /// ms, selects the first numberToSelect rows without per-row binding updates, opens Edit,
        /// then hooks UpdateStatus and runs it once.
        /// </summary>
        [Conditional("DEBUG")]
        private void AddToEditing(int numberToSelect)
        {
            // avoid SystemException: Thread pool thread aborted in .NET 4.7.2 on physically created Form
            EventHandler addToEditing = null;
            addToEditing = async (object sender, EventArgs e) =>
            {
                dataGridView.DataSourceChanged -= addToEditing;

                await Task.Delay(500);
                var rows = dataGridView.Rows;
                if (0 < rows.Count)
                {
                    dataGridView.BeginBindUpdating();
                    for (int index = 0; index < numberToSelect && index < rows.Count; index++)
                    {
                        rows[index].Selected = true;
                    }
                    dataGridView.EndBindUpdating();

                    Edit(this, EventArgs.Empty);
                }

                dataGridView.SelectionChanged += new EventHandler(UpdateStatus);
                UpdateStatus(this, EventArgs.Empty);
            };

            // Not hooked when the startup path ends with "TESTWINDOW".
            if (!Application.StartupPath.EndsWith("TESTWINDOW", StringComparison.Ordinal)) // Debug run from Visual Studio
            {
                dataGridView.DataSourceChanged += addToEditing;
            }
        }

        /// <summary>
        /// The first call focuses the search box; a call while it already has focus selects all its
        /// text.
        /// </summary>
        public void FocusOnSearchText()
        {
            if (!searchText.Focused)
            {
                searchText.Focus();
            }
            else
            {
                searchText.SelectAll();
            }
        }

        /// <summary>
        /// Puts the text at the top of the history and shows it by selecting index 0; blank text or
        /// an empty history sets Text directly. Either change raises TextChanged and so runs the
        /// filter.
        /// </summary>
        public void SetSearchText(object sender, TextEventArgs e)
        {
            var text = e.Text;

            this.AppendTextToHistory(text);

            if (0 < searchText.Items.Count && !string.IsNullOrWhiteSpace(text))
            {
                this.searchText.SelectedIndex = 0;
            }
            else
            {
                searchText.Text = text;
            }
        }

        /// <summary>
        /// Index 0 is the newest entry, so "back" adds 1 to go older; e.g. with no selection (-1),
        /// back selects 0 and forward gives -2, which only warns.
        /// </summary>
        private void ChangeSearchTextSelection(bool back)
        {
            int newSelectedIndex = searchText.SelectedIndex + (back ? 1 : -1);
            if (0 <= newSelectedIndex && newSelectedIndex < searchText.Items.Count)
            {
                searchText.SelectedIndex = newSelectedIndex;
            }
            else
            {
                Notice.Warn();
            }
        }

        /// <summary>
        /// Inserts the trimmed text at the top when the limit is positive, the text is not empty
        /// and it is not already first. Oldest entries are removed until there is room, e.g. limit
        /// 3 with [b, c, d] and " a " gives [a, b, c].
        /// </summary>
        private void AppendTextToHistory(string text)
        {
            var items = searchText.Items;
            string trimText = text.Trim();
            var historyLimit = this.historyLimit;
            if (0 < historyLimit
                && !string.IsNullOrEmpty(trimText) && items.IndexOf(trimText) != 0)
            { // remove duplicated tag
                int selectedIndex = searchText.SelectedIndex;
                bool isSelected = 0 <= selectedIndex && (string)items[selectedIndex] == trimText;
                while (historyLimit <= items.Count)
                {
                    items.RemoveAt(items.Count - 1);
                }
                items.Insert(0, trimText);
                // Windows moves the selected index down with its item; Mono leaves it on the item
                // above, and Alt+Left/Right would step from there.
                if (isSelected && selectedIndex + 1 < items.Count && NativeMethods.IsMono)
                {
                    searchText.SelectedIndex = selectedIndex + 1;
                }
            }
        }

        // event: TextChanged
        private async void UpdateFilter(object sender, EventArgs e)
        {
            // Filters at once on each keystroke, but adds the text to the history only if it is
            // unchanged after typingDelay and the box still exists.
            this.UpdateFilter();

            string text = searchText.Text;
            await Task.Delay(typingDelay);
            if (!searchText.IsDisposed && searchText.Text == text) // input has not changed during waiting
            {
                this.AppendTextToHistory(text);
            }
        }

        // called from form event (OnVisibleChanged), control event (CheckedChanged, TextChanged)
        private void UpdateFilter()
        {
            // Starts the throbber animation, runs filtering and sorting for the current text on a
            // new task and cancels the task it replaces. Parse and timeout errors give an empty
            // list plus a status message. The result is posted to the UI thread and dropped there
            // if a newer run cancelled this one or the form is hidden.
            EventHandler redrawThrobber = (sender, e) =>
            {
                // The animator calls from its own thread, and Mono's Invalidate is not thread-safe.
                if (!dataGridView.IsDisposed)
                {
                    dataGridView.BeginInvoke((MethodInvoker)(() => dataGridView.Invalidate(throbberBounds)));
                }
            };
            ImageAnimator.Animate(throbber, redrawThrobber);

            // The text is read here on the UI thread; the task uses this copy and never reads the
            // control.
            string searchText = this.searchText.Text;
            var tokenSource = new CancellationTokenSource();
            var task = new Task(state =>
            { // task to avoid deadlock (Invoke) and UI block (SetDataSource)
                var _tokenSource = (CancellationTokenSource)state;
                var token = _tokenSource.Token;

                string status = null;
                IList<DataRow> rows;
                try
                {
                    var filtered = filter.Apply(searchText); // may be failed to parse
                    var sorted = dataGridView.Sort(filtered);

                    token.ThrowIfCancellationRequested();
                    rows = sorted.ToListEx();
                }
                catch (Exception ex) when ((ex.InnerException != null && ex.InnerException.HResult == unchecked((int)0x80131537)) // Invalid expression
                                               || ex is FormatException || ex is NotSupportedException || ex is ArgumentException
                                               || ex is TimeoutException)
                { // OverflowException
                    rows = new List<DataRow>(0);
                    status = ex.Message;
                }
                // A cancelled task ends as Canceled, so the OnlyOnFaulted continuation is skipped
                // while the cleanup continuation still runs.
                token.ThrowIfCancellationRequested();

                if (!IsDisposed)
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (token.IsCancellationRequested || !Visible) // not only disposing, but also closed
                        {
                            return;
                        }

                        int itemCount = dataGridView.SetDataSource(rows);
                        this.UpdateItemCount(itemCount);
                        if (status != null)
                        {
                            this.ShowStatus(status);
                        }
                        else
                        {
                            if (itemCount != 0)
                            {
                                dataGridView.Visible = true;
                            }
                        }
                    }));
                }
            }, tokenSource, tokenSource.Token);
            // The second continuation runs however the task ends: it disposes the token source and
            // stops this run's animation handler.
            task.ContinueWith(CustomException.ShowException, this, TaskContinuationOptions.OnlyOnFaulted);
            task.ContinueWith(delegate (Task _task)
            {
                tokenSource.Dispose();
                ImageAnimator.StopAnimate(throbber, redrawThrobber);
            });
            task.Start();

            // The previous task's AsyncState is the token source passed at creation, so cancelling
            // it stops that run at its next check.
            var prevTask = Interlocked.Exchange(ref filterTask, task);
            if (prevTask != null && !prevTask.IsCompleted)
            {
                var prevTokenSource = (CancellationTokenSource)prevTask.AsyncState;
                prevTokenSource.Cancel();
            }
        }

        /// <summary>
        /// Checking the button starts watching the clipboard; each copied text is cut to its first
        /// line and trimmed, e.g. "  foo bar\r\nbaz" becomes "foo bar", and set as the search text.
        /// Unchecking disposes the watcher.
        /// </summary>
        private void ChangeClipboardWatcherState(object sender, EventArgs e)
        {
            if (clipboardSearchButton.Checked)
            {
                clipboardWatcher = new ClipboardWatcher(this);
                clipboardWatcher.ClipboardChanged += (_sender, _e) =>
                {
                    string text = _e.Text.TrimStart();
                    int eolIndex = text.IndexOfAny(new[] { '\r', '\n' });
                    if (eolIndex != -1 /*EOL was found*/)
                    {
                        text = text.Remove(eolIndex);
                    }
                    text = text.TrimEnd();

                    this.SetSearchText(_sender, new TextEventArgs(text));
                };
            }
            else
            {
                clipboardWatcher.Dispose();
                clipboardWatcher = null;
            }
        }

        /// <summary>
        /// Shows a plain message without links and hides the grid so the label is visible.
        /// </summary>
        private void ShowStatus(string status)
        {
            statusLabel.Links.Clear();
            statusLabel.Text = status;
            dataGridView.Visible = false;
        }

        /// <summary>
        /// Shows "no files" for empty text, otherwise "no match". When the regex finds words and
        /// the first match does not cover the whole trimmed query, each word, up to 31, is appended
        /// as a link, words separated by spaces, with "..." after a cut list.
        /// </summary>
        private void ShowLinks(string text)
        {
            this.statusLabel.Links.Clear();
            var statusText = new StringBuilder();
            if (string.IsNullOrEmpty(text))
            {
                statusText.Append(Properties.Resources.noFiles);
            }
            else
            {
                statusText.Append(Properties.Resources.noMatch);
                try
                {
                    string trimText = text.Trim();
                    var matchCollection = this.analysisRegex.Matches(trimText);
                    if (0 < matchCollection.Count && matchCollection[0].Length != trimText.Length)
                    {
                        statusText.AppendLine();
                        const int DisplayLimit = 31;
                        int count = Math.Min(matchCollection.Count, DisplayLimit);
                        for (int matchIndex = 0; matchIndex < count; matchIndex++)
                        {
                            string matchedText = matchCollection[matchIndex].Value;
                            // The link starts at the builder's current length, which is where
                            // matchedText is appended next.
                            this.statusLabel.Links.Add(statusText.Length, matchedText.Length, matchedText);
                            statusText.Append(matchedText);
                            if (matchIndex < matchCollection.Count - 1)
                            {
                                statusText.Append(' ');
                            }
                        }
                        if (count < matchCollection.Count)
                        {
                            statusText.Append("...");
                        }
                    }
                }
                catch (RegexMatchTimeoutException ex)
                {
                    // A regex timeout adds its message on a new line after "no match".
                    statusText.AppendLine($"\n{ex.Message}");
                }
            }
            this.statusLabel.Text = statusText.ToString();
        }

        /// <summary>
        /// Handles only the history-limit setting: stores it atomically and removes entries from
        /// the end until the list fits.
        /// </summary>
        private void ApplyApplicationSettings(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(Properties.Settings.Default.searchHistoryLimit):
                    int limit = Properties.Settings.Default.searchHistoryLimit;
                    Interlocked.Exchange(ref this.historyLimit, limit);
                    var items = searchText.Items;
                    while (limit < items.Count)
                    {
                        items.RemoveAt(items.Count - 1);
                    }
                    break;
            }
        }

        /// <summary>
        /// Disposes only filter and reader tasks that have completed, plus the reading queue; the
        /// clipboard watcher is disposed whether or not disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                components?.Dispose();

                if (readingTasks != null)
                {
                    foreach (var task in readingTasks)
                    {
                        if (task != null && task.IsCompleted)
                        {
                            task.Dispose();
                        }
                    }
                }

                if (filterTask != null && filterTask.IsCompleted)
                {
                    filterTask.Dispose();
                }

                readingQueue?.Dispose();
            }

            clipboardWatcher?.Dispose();

            base.Dispose(disposing);
        }
    }
}
