/*
 * Keeps a list of library directories in a ListView and watches each one with a file watcher
 * stored in the item's Tag. It turns file-system activity into Added, Deleted, Changed, Moved,
 * DirectoriesAdded and Sync events for listeners. Init loads the saved list from settings, or
 * registers the user's Videos folder when none is saved. AddDirectories merges folders the user
 * picks, dropping any that lie beneath another registered folder, and OnFormClosed writes the list
 * back. The includeExt set, rebuilt when the fileTypes setting changes, decides which files are
 * reported. A directory whose watcher could not be created is shown in the error color, with the
 * reason in its tooltip and a null Tag.
 */
namespace Alledor;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using Properties;

internal class LibraryForm : CmdKeyDockContent
{
    /// <summary>
    /// Read once when the type is first used, so a later change to the errorColor setting does not
    /// recolor failed items.
    /// </summary>
    private static readonly Color errorColor = Settings.Default.errorColor;
    /// <summary>
    /// All path-prefix tests below ignore case, so "c:\videos\a" counts as lying beneath
    /// "C:\Videos".
    /// </summary>
    private static readonly StringComparison fileSystemCaseSensitivity = StringComparison.OrdinalIgnoreCase;

    public LibraryForm()
    {
        InitializeComponent();
        directoryList.Columns.Add("directory");
        directoryList.HeaderStyle = ColumnHeaderStyle.None;
        // The single column is sorted ascending with the natural-order comparer.
        directoryList.ListViewItemSorter = new ListViewItemComparer(0, naturalOrder: true);
        // Contains on this array is a case-sensitive match, which is why each casing to be ignored
        // is listed separately.
        excludeExt = [".tmp", ".bak", ".TMP"];
        // Must run after excludeExt is assigned, because the setter filters against it.
        IncludeExt = Settings.Default.fileTypes;
    }

    private readonly IReadOnlyCollection<string> excludeExt;
    private string IncludeExt
    {
        set
        {
            // Splits a comma list and trims each entry, for example ".mp4, .mkv,.tmp" becomes
            // {".mp4", ".mkv"}, since ".tmp" is excluded; later lookups against this set are
            // case-sensitive.
            string[] extensions = value.Split(',');
            var exts = new HashSet<string>(extensions.Length);
            foreach (string s in extensions)
            {
                string ext = s.Trim();
                if (!excludeExt.Contains(ext))
                {
                    exts.Add(ext);
                }
            }
            // Publishes the finished set in one reference swap, so watcher callbacks on other
            // threads see either the old set or the new one, never a half-built set.
            Interlocked.Exchange(ref includeExt, exts);
        }
    }

    /// <summary>
    /// ライブラリ登録ディレクトリに変更があった時に発生するイベント。
    /// Sender (ライブラリ登録ディレクトリ) に対する解析処理完了前に発生することもあります。
    /// </summary>
    public event EventHandler<PathsEventArgs> Added;

    /// <summary>
    /// ライブラリ登録ディレクトリから削除された時に発生するイベント。
    /// Sender (削除されたディレクトリ) に対するキャッシュ削除前に発生することもあります。
    /// </summary>
    public event EventHandler<PathsEventArgs> Deleted;

    /// <summary>
    /// ライブラリ登録ディレクトリが編集された時に発生するイベント。
    /// ディレクトリの更新日時が変更されただけでも Sender に流れてくるので、
    /// 対応する Sender は Source から判定してください。
    /// </summary>
    public event EventHandler<PathsEventArgs> Changed;

    /// <summary>
    /// ライブラリ登録ディレクトリ内のファイルが移動された時に発生するイベント。
    /// ファイル名の変更も「移動された」に該当する。
    /// </summary>
    public event EventHandler<MovedEventArgs> Moved;

    public event EventHandler<PathsEventArgs> DirectoriesAdded;

    public event EventHandler<FilesEventArgs> Sync;

    /// <summary>
    /// When a saved list exists, its entries are restored without the nesting checks of
    /// AddDirectories. Only DirectoriesAdded is raised, never Added, so existing files are not
    /// re-reported at startup.
    /// </summary>
    public async Task Init()
    {
        System.Collections.Specialized.StringCollection directoryList = Settings.Default.library;
        if (directoryList == null)
        {
            await AddDirectories([Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)]);
        }
        else
        {
            var items = new List<ListViewItem>(directoryList.Count);
            var directories = new List<string>(directoryList.Count);
            await Task.Run(
                () =>
                {
                    UseWaitCursor = true;
                    foreach (string directory in directoryList)
                    {
                        // Stores the absolute form so that the prefix comparisons in
                        // AddDirectories work on full paths.
                        var item = new ListViewItem(Path.GetFullPath(directory));
                        items.Add(item);
                        // A directory whose watcher fails still gets a list item (drawn as an
                        // error) but is left out of DirectoriesAdded.
                        if (AddWatcher(item))
                        {
                            directories.Add(item.Text);
                        }
                    }
                    UseWaitCursor = false;
                });
            if (0 < items.Count)
            {
                // Runs back on the UI thread after the await, where the ListView may be touched.
                this.directoryList.Items.AddRange([.. items]);
                this.directoryList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            }
            else
            {
                // With nothing registered the list is hidden, and OnPaint draws the hint text in
                // its place.
                this.directoryList.Visible = false;
            }
            if (0 < directories.Count)
            {
                DirectoriesAdded?.Invoke(this, new PathsEventArgs(directories));
            }
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (0 < directoryList.Items.Count)
        {
            directoryList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
        }
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Menu handlers are attached here rather than in InitializeComponent.
        addMenuItem.Click += SelectDirectory;
        syncMenuItem.Click += SyncDirectories;
        removeMenuItem.Click += RemoveDirectories;
        openDirectoryMenuItem.Click += OpenDirectory;
        selectAllMenuItem.Click += delegate
        {
            foreach (ListViewItem item in directoryList.Items)
            {
                item.Selected = true;
            }
        };
        // The settings object outlives this form, so the handler is removed when the window closes
        // to keep the form from staying subscribed.
        Settings.Default.PropertyChanged += ApplyApplicationSettings;
        ((Form)TopLevelControl).FormClosing += delegate(object sender, FormClosingEventArgs _e)
        {
            // Another FormClosing handler may have cancelled the close, in which case the
            // subscription must stay.
            if (!_e.Cancel)
            {
                Settings.Default.PropertyChanged -= ApplyApplicationSettings;
            }
        };
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        // Saves every listed directory, including those in the error state, so they are retried at
        // the next start; the setting is only assigned here, not saved.
        var dirs = new System.Collections.Specialized.StringCollection();
        foreach (ListViewItem item in directoryList.Items)
        {
            dirs.Add(item.Text);
        }
        Settings.Default.library = dirs;
    }

    protected override void OnParentFontChanged(EventArgs e)
    {
        base.OnParentFontChanged(e);
        contextMenu.Font = Font;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Draws the centered add-folders prompt only while the list is hidden, meaning the library
        // is empty.
        if (!directoryList.Visible)
        {
            TextRenderer.DrawText(
                e.Graphics,
                Resources.addFolders,
                this.Font,
                ClientRectangle,
                this.ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Public so it can be hooked to other commands; the picker allows several folders and starts
    /// in Videos.
    /// </summary>
    public async void SelectDirectory(object sender, EventArgs e)
    {
        using var openFileDialog = new CommonOpenFileDialog
        {
            IsFolderPicker = true,
            Multiselect = true,
            DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        };
        if (openFileDialog.ShowDialog() == CommonFileDialogResult.Ok)
        {
            await AddDirectories(openFileDialog.FileNames);
        }
    }

    /// <summary>
    /// Normalises the new paths, collapses any that are nested among themselves or beneath a
    /// registered folder, and removes registered items that now lie under a new one. Watchers are
    /// created and files enumerated on a worker thread, then Added (files) and DirectoriesAdded
    /// (roots) are raised.
    /// </summary>
    public async Task AddDirectories(IEnumerable<string> newDirectories)
    {
        var notContainedDirectories = new List<string>(newDirectories);
        // After sorting, the loop below removes the entries that follow a parent while they lie
        // beneath it, and stops at the first one that does not.
        notContainedDirectories.Sort();
        // 親子関係にある場合に、親ディレクトリのみ残す
        for (int i = 0; i < notContainedDirectories.Count; i++)
        {
            string parent = notContainedDirectories[i];
            int j = i + 1;
            while (j < notContainedDirectories.Count)
            {
                string child = notContainedDirectories[j];
                // A child must be longer, share the prefix and have a separator right after it, so
                // "C:\Video" removes "C:\Video\x" but keeps "C:\Videos".
                if (parent.Length >= child.Length ||
                    !child.StartsWith(parent, fileSystemCaseSensitivity) ||
                    child[parent.Length] != Path.DirectorySeparatorChar)
                {
                    break;
                }
                // j is not advanced, because RemoveAt shifts the next candidate into index j.
                notContainedDirectories.RemoveAt(j);
            }
        }
        // 登録済みディレクトリの子であるディレクトリは無視
        IEnumerable<ListViewItem> items = directoryList.Items.Cast<ListViewItem>();
        // Walks backwards so that RemoveAt does not shift entries still to be checked.
        for (int i = notContainedDirectories.Count - 1; 0 <= i; i--)
        {
            string directory = notContainedDirectories[i];
            // Only paths strictly beneath a registered item are dropped. A path equal to a
            // registered one survives, so the next step removes that item and registers it again
            // with a new watcher and a fresh Added.
            if (items.Any(item =>
                item.Text.Length < directory.Length &&
                directory.StartsWith(item.Text, fileSystemCaseSensitivity) &&
                directory[item.Text.Length] == Path.DirectorySeparatorChar))
            {
                notContainedDirectories.RemoveAt(i);
            }
        }
        // This is reached when every requested path lay strictly beneath a registered directory,
        // or when none was given.
        if (notContainedDirectories.Count == 0)
        {
            // 追加しようとするディレクトリはすべて登録済みだった場合
            string message = Resources.specifiedDirectoryIsAlreadyRegistered;
            MessageBoxEx.Show(this, message, Resources.confirm, MessageBoxIcon.Information);
        }
        else
        {
            // 親になったので登録する必要がなくなったディレクトリを削除
            directoryList.BeginUpdate();
            ListView.ListViewItemCollection listViewItems = directoryList.Items;
            for (int i = listViewItems.Count - 1; 0 <= i; i--)
            {
                ListViewItem item = listViewItems[i];
                // Registered items equal to or beneath a new directory are removed and their
                // watchers disposed, because the new recursive watcher covers them; no Deleted
                // event is raised for them.
                if (notContainedDirectories.Exists(newItem =>
                    item.Text.StartsWith(newItem, fileSystemCaseSensitivity) &&
                    (item.Text.Length == newItem.Length || item.Text[newItem.Length] == Path.DirectorySeparatorChar)))
                {
                    if (item.Tag != null)
                    {
                        // FileSystemWatcher 解放
                        ((FileSystemWatcher)item.Tag).Dispose();
                        item.Tag = null;
                    }
                    listViewItems.RemoveAt(i);
                }
            }
            directoryList.EndUpdate();
            var filesToAdd = new List<string>();
            var directoriesToAdd = new List<string>(notContainedDirectories.Count);
            // filesToAdd and directoriesToAdd are filled inside the task and read only after the
            // await completes.
            ListViewItem[] itemsToAdd = await Task.Run(() =>
            {
                UseWaitCursor = true;
                var itemsToAdd = new List<ListViewItem>(notContainedDirectories.Count);
                foreach (string directory in notContainedDirectories)
                {
                    var item = new ListViewItem(directory);
                    itemsToAdd.Add(item);
                    // Files are gathered only for directories whose watcher started; failed ones
                    // are still listed, in the error color.
                    if (AddWatcher(item))
                    {
                        filesToAdd.AddRange(GetAllFiles(directory));
                        directoriesToAdd.Add(directory);
                    }
                }
                UseWaitCursor = false;
                return itemsToAdd.ToArray();
            });
            directoryList.Items.AddRange(itemsToAdd);
            directoryList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // Shows the list again if Init or RemoveDirectories had hidden it.
            if (0 < directoryList.Items.Count)
            {
                directoryList.Visible = true;
            }
            if (0 < filesToAdd.Count)
            {
                Added?.Invoke(this, new PathsEventArgs(filesToAdd));
            }
            if (0 < directoriesToAdd.Count)
            {
                DirectoriesAdded?.Invoke(this, new PathsEventArgs(directoriesToAdd));
            }
        }
    }

    /// <summary>
    /// A selected item with a null Tag failed earlier, so its watcher is retried. An item with a
    /// watcher is resynced only if its folder still exists. Failures are collected into one error
    /// message, then Sync is raised with the good directories and all their matching files are
    /// re-sent through Added.
    /// </summary>
    private async void SyncDirectories(object sender, EventArgs e)
    {
        ListView.SelectedListViewItemCollection items = directoryList.SelectedItems;
        if (Notice.NoElement(items))
        {
            return;
        }
        var directories = new List<string>(items.Count);
        StringBuilder sb = new();
        foreach (ListViewItem item in items)
        {
            string directory = item.Text;
            if (item.Tag == null)
            {
                // 以前エラーが発生したディレクトリの再同期
                if (AddWatcher(item))
                {
                    directories.Add(directory);
                }
                else
                {
                    // The tooltip holds the failure reason that AddWatcher just stored.
                    sb.AppendLine(item.ToolTipText);
                }
            }
            else if (Directory.Exists(directory))
            {
                directories.Add(directory);
            }
            else
            {
                // ディレクトリが見つからなかった旨を通知する。
                sb.AppendLine(string.Format(Resources.notFound, directory));
            }
        }
        if (0 < sb.Length)
        {
            MessageBoxEx.Show(this, sb, Resources.failedToSyncDirectory, MessageBoxIcon.Error);
        }
        if (0 < directories.Count)
        {
            // Raised before the enumeration, so listeners get the directories and current
            // extension set ahead of the Added event for their files.
            Sync?.Invoke(this, new FilesEventArgs(directories, includeExt));
            var files = new List<string>();
            await Task.Run(() =>
            {
                UseWaitCursor = true;
                foreach (string directory in directories)
                {
                    files.AddRange(GetAllFiles(directory));
                }
                UseWaitCursor = false;
            });
            if (0 < files.Count)
            {
                Added?.Invoke(this, new PathsEventArgs(files));
            }
        }
    }

    private void RemoveDirectories(object sender, EventArgs e)
    {
        ListView.SelectedListViewItemCollection items = directoryList.SelectedItems;
        if (Notice.NoElement(items))
        {
            return;
        }
        string message = Resources.removeDirectoriesFromLibrary;
        // Nothing is removed unless the user confirms with OK.
        if (MessageBoxEx.Show(this, message, Resources.confirm, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
        {
            var directories = new List<string>(items.Count);
            directoryList.BeginUpdate();
            foreach (ListViewItem item in items)
            {
                string directory = item.Text;
                directories.Add(directory);
                if (item.Tag != null)
                {
                    ((FileSystemWatcher)item.Tag).Dispose();
                    item.Tag = null;
                }
                directoryList.Items.Remove(item);
            }
            directoryList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            directoryList.EndUpdate();
            if (directoryList.Items.Count == 0)
            {
                directoryList.Visible = false;
            }
            // Deleted carries the removed directory roots, not the individual files under them.
            Deleted?.Invoke(this, new PathsEventArgs(directories));
        }
    }

    private void OpenDirectory(object sender, EventArgs e)
    {
        ListView.SelectedListViewItemCollection items = directoryList.SelectedItems;
        if (Notice.NoElement(items))
        {
            return;
        }
        // Only the first selected directory is opened.
        FileManager.OpenDirectory(new DirectoryInfo(items[0].Text), this);
    }

    /// <summary>
    /// Read from watcher threads; replaced as a whole by the IncludeExt setter and never changed in
    /// place.
    /// </summary>
    private IReadOnlyCollection<string> includeExt;
    /// <summary>
    /// Walks the whole subtree. An UnauthorizedAccessException while advancing is swallowed and
    /// advancing is tried again. System-attribute files are skipped, and a file is kept only if its
    /// extension is in includeExt (case-sensitive), for example "movie.mp4" with ".mp4" listed.
    /// Returns full paths.
    /// </summary>
    private IReadOnlyList<string> GetAllFiles(string directory)
    {
        var list = new List<string>();
        using IEnumerator<FileInfo> files = new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories).GetEnumerator();
        while (true)
        {
            try
            {
                if (!files.MoveNext())
                {
                    break;
                }
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }
            FileInfo file = files.Current;
            if (file.Attributes.HasFlag(FileAttributes.System))
            {
                continue;
            }
            if (includeExt.Contains(file.Extension))
            {
                list.Add(file.FullName);
            }
        }
        return list;
    }

    /// <summary>
    /// ListViewItem に FileSystemWatcher を追加する。
    /// 終了時は FileSystemWatcher を解放すること。
    /// </summary>
    /// <param name="item">FileSystemWatcher を追加する ListViewItem。</param>
    /// <returns>true FileSystemWatcher の追加に成功した場合。</returns>
    private bool AddWatcher(ListViewItem item)
    {
        string directory = item.Text;
        string toolTipText;
        MovableFileSystemWatcher watcher = null;
        try
        {
            // Watches the whole subtree for name and last-write changes; with SynchronizingObject
            // null, events arrive on thread-pool threads, so every Watcher_ handler runs off the
            // UI thread.
            watcher = new MovableFileSystemWatcher(directory)
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite,

                IncludeSubdirectories = true,

                // FileSystemWatcher はコンポーネントとして扱いたい場合に使用します。
                SynchronizingObject = null,

                EnableRaisingEvents = true,
            };
            watcher.Created += Watcher_Created;
            watcher.Deleted += Watcher_Deleted;
            watcher.Changed += Watcher_Changed;
            watcher.Moved += Watcher_Moved;
            watcher.Renamed += Watcher_Renamed;
            watcher.Error += Watcher_Error;
            // A non-null Tag marks a working directory; SyncDirectories, the removal code and
            // Dispose all depend on it.
            item.Tag = watcher;
            item.ToolTipText = string.Empty;
            item.ForeColor = SystemColors.WindowText;
            return true;
        }
        catch (Exception e) when (e is FileNotFoundException or ArgumentException)
        {
            try
            {
                // Probes the path. If that also fails, its message (for example not found) becomes
                // the tooltip; otherwise the watcher's own error message is shown. Other exception
                // types propagate to the caller.
                _ = File.GetAttributes(directory);
                toolTipText = e.Message;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException)
            {
                toolTipText = ex.Message;
            }
        }
        if (watcher != null)
        {
            watcher.Dispose();
            item.Tag = null;
        }
        item.ToolTipText = toolTipText;
        item.ForeColor = errorColor;
        return false;
    }

    /// <summary>
    /// A new directory is enumerated in full, since a folder moved in produces a single Created
    /// event for the whole tree; a new file is reported only if its extension is listed.
    /// </summary>
    private void Watcher_Created(object sender, FileSystemEventArgs e)
    {
        try
        {
            if (File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
            {
                IReadOnlyList<string> files = GetAllFiles(e.FullPath);
                if (0 < files.Count)
                {
                    Added?.Invoke(this, new PathsEventArgs(files));
                }
            }
            else if (includeExt.Contains(Path.GetExtension(e.Name)))
            {
                Added?.Invoke(this, new PathsEventArgs(e.FullPath));
            }
        }
        catch (IOException)
        {
            // ファイルが作成されてから、作成された旨のイベントを処理するまでの間にファイルが消えていると、GetAttributes() で例外が発生する。
            // そうしたイベントは捨てる。
        }
    }

    /// <summary>
    /// Only excluded temporary extensions are filtered. A deleted path can no longer be checked as
    /// a file or a directory, so folders and unlisted files are forwarded as well.
    /// </summary>
    private void Watcher_Deleted(object sender, FileSystemEventArgs e)
    {
        if (excludeExt.Contains(Path.GetExtension(e.Name)))
        {
            // 一時ファイルなどの無視対象の場合
            return;
        }
        Deleted?.Invoke(this, new PathsEventArgs(e.FullPath));
    }

    private void Watcher_Changed(object sender, FileSystemEventArgs e)
    {
        try
        {
            // The extension is checked first, so GetAttributes is called only for candidate files.
            if (includeExt.Contains(Path.GetExtension(e.Name)) &&
                !File.GetAttributes(e.FullPath).HasFlag(FileAttributes.Directory))
            {
                Changed?.Invoke(this, new PathsEventArgs(e.FullPath));
            }
        }
        catch (IOException)
        {
            // ファイルが変更されてから、変更された旨のイベントを処理するまでの間にファイルが消えていると、GetAttributes() で例外が発生する。
            // そうしたイベントは捨てる。
        }
    }

    /// <summary>
    /// Forwarded unchanged.
    /// </summary>
    private void Watcher_Moved(object sender, MovedEventArgs e)
    {
        Moved?.Invoke(this, e);
    }

    /// <summary>
    /// Cases by extension: "a.tmp" to "a.mp4" gives Changed, "a.txt" to "a.mp4" is treated as a
    /// creation, and "a.mp4" to "a.txt" as a deletion of the old name. "a.mp4" to "b.mp4", renames
    /// between two unlisted names, and directory renames all become Moved. Any rename to an
    /// excluded extension is ignored.
    /// </summary>
    private void Watcher_Renamed(object sender, RenamedEventArgs e)
    {
        string newExtension = Path.GetExtension(e.Name);
        bool includeNewName = includeExt.Contains(newExtension);
        if (excludeExt.Contains(newExtension))
        {
            return;
        }
        string oldExtension = Path.GetExtension(e.OldName);
        bool includeOldName = includeExt.Contains(oldExtension);
        if (excludeExt.Contains(oldExtension) & includeNewName)
        {
            // 旧ファイルは無視対象だった拡張子だった場合。
            // 存在するかもしれないキャッシュを削除してから検出し直す。
            Changed?.Invoke(this, new PathsEventArgs(e.FullPath));
        }
        else if (!includeOldName & includeNewName)
        {
            // 旧ファイルの拡張子は検出対象外だが、新ファイルは検出対象の拡張子な場合。
            string directory = ((FileSystemWatcher)sender).Path;
            Watcher_Created(sender, new FileSystemEventArgs(WatcherChangeTypes.Created, directory, e.Name));
        }
        else if (includeOldName && !includeNewName)
        {
            // 旧ファイルの拡張子は検出対象だが、新ファイルは検出対象外の拡張子な場合。
            string directory = ((FileSystemWatcher)sender).Path;
            Watcher_Deleted(sender, new FileSystemEventArgs(WatcherChangeTypes.Deleted, directory, e.OldName));
        }
        else
        {
            Watcher_Moved(sender, new MovedEventArgs(e.ChangeType, e.FullPath, e.OldFullPath));
        }
    }

    private void Watcher_Error(object sender, ErrorEventArgs e)
    {
        // Reports the failure in a message box shown from the watcher's thread; the watcher is not
        // restarted here.
        Exception exception = e.GetException();
        var watcher = (FileSystemWatcher)sender;
        string message = string.Format(Resources.problemWithChangeDetection, watcher.Path, exception.Message, exception.HResult);
        MessageBoxEx.Show(this, message, Resources.fileWatcherError, MessageBoxIcon.Error);
    }

    private void ContextMenu_Opening(object sender, CancelEventArgs e)
    {
        ListView.SelectedListViewItemCollection selection = directoryList.SelectedItems;
        bool hasItem = 0 < directoryList.Items.Count;
        bool hasSelection = 0 < selection.Count;
        // found means at least one selected item has an empty tooltip, that is, a working watcher;
        // Sync and Open are enabled only then.
        bool found = false;
        foreach (ListViewItem item in selection)
        {
            if (string.IsNullOrEmpty(item.ToolTipText))
            {
                found = true;
                break;
            }
        }
        syncMenuItem.Visible = hasSelection;
        syncMenuItem.Enabled = found;
        removeMenuItem.Visible = hasSelection;
        separator.Visible = hasItem | hasSelection;
        selectAllMenuItem.Visible = hasItem;
        openDirectoryMenuItem.Visible = hasSelection;
        openDirectoryMenuItem.Enabled = found;
    }

    private void ContextMenu_Closed(object sender, ToolStripDropDownClosedEventArgs e)
    {
        // Resets Sync to enabled after each close; Opening recomputes it the next time the menu is
        // shown.
        syncMenuItem.Enabled = true;
    }

    private void ApplyApplicationSettings(object sender, PropertyChangedEventArgs e)
    {
        // Only fileTypes is handled; the handler may run on any thread, and the extension set is
        // swapped atomically.
        switch (e.PropertyName)
        {
            case nameof(Settings.fileTypes):
                IncludeExt = Settings.Default.fileTypes;
                break;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            components?.Dispose();
            // Each item's watcher is owned by the form and must be disposed with it.
            foreach (ListViewItem item in directoryList.Items)
            {
                (item.Tag as FileSystemWatcher)?.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    private IContainer components;
    private ListView directoryList;
    private ContextMenuStrip contextMenu;
    private ToolStripMenuItem addMenuItem;
    private ToolStripMenuItem syncMenuItem;
    private ToolStripMenuItem removeMenuItem;
    private ToolStripSeparator separator;
    private ToolStripMenuItem selectAllMenuItem;
    private ToolStripMenuItem openDirectoryMenuItem;

    /// <summary>
    /// Texts and layout come from the form's resources; menu click handlers are attached later, in
    /// OnShown.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        var resources = new ComponentResourceManager(typeof(LibraryForm));
        directoryList = new ListView();
        contextMenu = new ContextMenuStrip(components);
        addMenuItem = new ToolStripMenuItem();
        syncMenuItem = new ToolStripMenuItem();
        removeMenuItem = new ToolStripMenuItem();
        separator = new ToolStripSeparator();
        selectAllMenuItem = new ToolStripMenuItem();
        openDirectoryMenuItem = new ToolStripMenuItem();
        contextMenu.SuspendLayout();
        SuspendLayout();
        //
        // directoryList
        //
        resources.ApplyResources(directoryList, "directoryList");
        directoryList.ContextMenuStrip = contextMenu;
        directoryList.HideSelection = false;
        directoryList.Name = "directoryList";
        directoryList.ShowItemToolTips = true;
        directoryList.UseCompatibleStateImageBehavior = false;
        directoryList.View = View.Details;
        //
        // contextMenu
        //
        resources.ApplyResources(contextMenu, "contextMenu");
        contextMenu.Items.AddRange(new ToolStripItem[]
        {
            addMenuItem,
            syncMenuItem,
            removeMenuItem,
            separator,
            selectAllMenuItem,
            openDirectoryMenuItem,
        });
        contextMenu.Name = "contextMenu";
        contextMenu.Closed += ContextMenu_Closed;
        contextMenu.Opening += ContextMenu_Opening;
        //
        // addMenuItem
        //
        resources.ApplyResources(addMenuItem, "addMenuItem");
        addMenuItem.Name = "addMenuItem";
        //
        // syncMenuItem
        //
        resources.ApplyResources(syncMenuItem, "syncMenuItem");
        syncMenuItem.Name = "syncMenuItem";
        //
        // removeMenuItem
        //
        resources.ApplyResources(removeMenuItem, "removeMenuItem");
        removeMenuItem.Name = "removeMenuItem";
        //
        // separator
        //
        resources.ApplyResources(separator, "separator");
        separator.Name = "separator";
        //
        // selectAllMenuItem
        //
        resources.ApplyResources(selectAllMenuItem, "selectAllMenuItem");
        selectAllMenuItem.Name = "selectAllMenuItem";
        //
        // openDirectoryMenuItem
        //
        resources.ApplyResources(openDirectoryMenuItem, "openDirectoryMenuItem");
        openDirectoryMenuItem.Name = "openDirectoryMenuItem";
        //
        // LibraryForm
        //
        resources.ApplyResources(this, "$this");
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(directoryList);
        Name = "LibraryForm";
        contextMenu.ResumeLayout(false);
        ResumeLayout(false);
    }
}
