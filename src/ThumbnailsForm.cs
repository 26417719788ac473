/*
 * Docked panel that shows thumbnails for whichever row was last passed to SetContent, or a status
 * text when there are none. The first SetContent call hooks change and delete events on the
 * dataset's thumbnails table. Those events, SetContent and becoming visible all refresh through
 * UpdateList. UpdateList finds the root's child thumbnails row and loads its images, or asks
 * subscribers through ReadingNeeded to read the file. Activating an item plays the root's media
 * file at that thumbnail's position, and can raise PreferenceNeeded when no player is set.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Shell;

namespace Alledor {
    partial class ThumbnailsForm: CmdKeyDockContent {
        /// <summary>
        /// Becomes true on the first SetContent call whose first item is a DataRow, so the table
        /// events are hooked only once.
        /// </summary>
        bool initialized;
        /// <summary>
        /// Row currently shown; null gives the select-files status. Compared by reference to filter
        /// table events.
        /// </summary>
        DataRow rootRow;

        public event EventHandler<DataRowEventArgs> ReadingNeeded;
        public event EventHandler<TextEventArgs> PreferenceNeeded;

        public ThumbnailsForm() {
            this.InitializeComponent();
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if(this.Visible) {
                this.UpdateList();
            }
        }

        protected override void OnParentFontChanged(EventArgs e) {
            base.OnParentFontChanged(e);
            this.statusLabel.Font = this.Font;
        }

        public void SetContent(object sender, DataRowsEventArgs e) {
            if(!this.initialized && e.First is DataRow row) {
                this.initialized = true;
                this.Init(row.Table.DataSet.Tables["thumbnails"]);
            }
            // Passing the same row again does nothing. A new row refreshes only while visible,
            // because OnVisibleChanged refreshes when the panel is shown.
            if(!ReferenceEquals(this.rootRow, e.First)) {
                Interlocked.Exchange(ref this.rootRow, e.First);
                if(this.Visible) {
                    this.UpdateList();
                }
            }
        }

        void Init(DataTable thumbnailsTable) {
            // True for rows whose parent, through the table's first parent relation, is the
            // current root row.
            var isSame = new Predicate<DataRow>(row => {
                var parentRow = row.GetParentRow(thumbnailsTable.ParentRelations[0]);
                return ReferenceEquals(this.rootRow, parentRow);
            });
            thumbnailsTable.RowChanged += (sender, e) => {
                // Refreshes only after a committed change to a non-detached row that belongs to
                // the shown root.
                if(this.Visible && e.Action.HasFlag(DataRowAction.Commit) && !e.Row.RowState.HasFlag(DataRowState.Detached) && isSame(e.Row)) {
                    this.UpdateList();
                }
            };
            thumbnailsTable.RowDeleting += (sender, e) => {
                if(this.Visible && isSame(e.Row)) {
                    // While the shown root's thumbnails row is being deleted, the list is cleared
                    // and the creating status is shown.
                    this.UpdateList(null, Properties.Resources.creating);
                }
            };
        }

        void UpdateList() {
            Thumbnails thumbnails = null;
            string status;
            if(this.rootRow is DataRow root) {
                try {
                    if(ConcurrentDataRow.GetChildRow(root, "thumbnails") is DataRow row) {
                        // Null means not loaded yet and shows loading. An empty set shows the row
                        // error if it has one, otherwise no images.
                        thumbnails = Thumbnails.GetThumbnails(row, this);
                        if(thumbnails == null) {
                            status = Properties.Resources.loading;
                        }
                        else if(thumbnails.IsEmpty) {
                            var error = ConcurrentDataRow.GetRowError(row);
                            status = !string.IsNullOrWhiteSpace(error) ? error : Properties.Resources.noImages;
                        }
                        else {
                            status = null;
                        }
                    }
                    else if(File.Exists(ConcurrentDataRow.GetData<string>(root, "path"))) {
                        // No thumbnails row yet but the file exists, so a subscriber is asked to
                        // read it while creating is shown.
                        var handler = this.ReadingNeeded;
                        handler(this, new DataRowEventArgs(root));
                        status = Properties.Resources.creating;
                    }
                    else {
                        status = Properties.Resources.fileNotFound;
                    }
                }
                catch(RowNotInTableException) {
                    // If the root row leaves its table or is deleted during the lookup, the
                    // display stays as it was.
                    System.Diagnostics.Debug.Print($"{nameof(ThumbnailsForm)}: the target row have been removed from the table [{rootRow}]");
                    return;
                }
                catch(DeletedRowInaccessibleException) {
                    System.Diagnostics.Debug.Print($"{nameof(ThumbnailsForm)}: the target row have been deleted [{rootRow}]");
                    return;
                }
                catch(TimeoutException ex) {
                    // The timeout message becomes the status, and the list is hidden because
                    // thumbnails is still null.
                    status = ex.Message;
                }
            }
            else {
                status = Properties.Resources.selectFiles;
            }
            this.UpdateList(thumbnails, status);
        }

        void UpdateList(Thumbnails thumbnails, string status) {
            if(this.IsDisposed) {
                // Calls arriving after disposal are ignored.
                return;
            }
            // The list view is updated on the calling thread. Only its visibility and the label
            // text go through the callback.
            this.listView.Update(thumbnails);
            MethodInvoker callback = () => {
                // The list is visible only for a non-empty set; null and empty both hide it.
                bool hasItems = thumbnails is { IsEmpty: false };
                this.listView.Visible = hasItems;
                this.statusLabel.Text = status;
            };
            // Posts to the UI thread when called from another thread, otherwise runs at once.
            if(this.InvokeRequired) {
                this.BeginInvoke(callback);
            }
            else {
                callback();
            }
        }

        void Play(object sender, PositionEventArgs e) {
            // NaN means the thumbnail carries no time position, so an error box is shown instead
            // of playing.
            if(double.IsNaN(e.Position)) {
                var message = Properties.Resources.imageHasNoPositionInformation;
                MessageBoxEx.Show(this, message, Properties.Resources.unableToPlayFile, MessageBoxIcon.Error);
                return;
            }
            try {
                bool success = MediaFile.Play(ConcurrentDataRow.GetData<string>(this.rootRow, "path"), e.Position);
                // When Play returns false and the user answers OK, PreferenceNeeded is raised with
                // the general resource text.
                if(!success && MessageBoxEx.Show(this, Properties.Resources.registerPlaybackApps, Properties.Resources.unableToPlayFile, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) {
                    var handler = this.PreferenceNeeded;
                    handler(this, new TextEventArgs(Properties.Resources.general));
                }
            }
            catch(System.ComponentModel.Win32Exception ex) when(ex.ErrorCode == (int)COMErrorCode.E_FAIL) {
                // E_FAIL from the play call is reported as no associated application.
                var message = Properties.Resources.noApplicationIsAssociated;
                MessageBoxEx.Show(this, message, Properties.Resources.unableToPlayFile, MessageBoxIcon.Error);
            }
            catch(Exception ex) when(ex is FileNotFoundException or RowNotInTableException or DeletedRowInaccessibleException or TimeoutException) {
                // A missing file, a removed or deleted root row, or a timeout is shown in an error
                // box built from the exception.
                MessageBoxEx.Show(this, ex, Properties.Resources.unableToPlayFile);
            }
        }

        protected override void Dispose(bool disposing) {
            if(disposing) {
                this.components?.Dispose();
                // Releases the root row reference when the panel is disposed.
                this.rootRow = null;
            }
            base.Dispose(disposing);
        }
    }
}
