using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Alledor.Tests
{
	public class LibraryTests
	{
		internal static T Field<T>(object owner, string name) =>
			(T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

		/// <summary>
		/// A library pane and a media list joined as the main window joins them, on a new catalogue.
		/// The files are not media, so no thumbnails are made.
		/// </summary>
		internal static (LibraryForm, MediaForm, DataTable) ShowLibrary()
		{
			var root = MediaFileTests.NewDatabase().RootTable;
			var library = new LibraryForm();
			var media = new MediaForm();
			library.Added += media.AddFiles;
			library.Deleted += media.RemoveFiles;
			library.Changed += media.UpdateFiles;
			library.Sync += media.SyncFiles;
			library.Moved += media.MoveFile;
			media.ItemSelected += delegate { };
			library.Show();
			media.Show();
			try
			{
				var init = media.Init(root);
				MediaListTests.WaitFor(() => init.IsCompleted);
			}
			catch
			{
				// A failed start leaves no window for a later test to take for its dialog.
				media.Dispose();
				library.Dispose();
				throw;
			}
			return (library, media, root);
		}

		/// <summary>Read under the catalogue's lock: the watcher's threads remove rows meanwhile.</summary>
		internal static IEnumerable<string> Paths(DataTable root) => ConcurrentDataSet.Read(() =>
			root.Rows.Cast<DataRow>().Where(row => row.RowState != DataRowState.Deleted).Select(row => (string)row["path"]).OrderBy(path => path).ToArray());

		[Fact]
		public void AddedFoldersFillTheListWhichFollowsTheFilesUntilTheFolderIsRemoved()
		{
			var folder = TestWorkspace.NewFolder("library");
			var sub = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
			File.WriteAllText(Path.Combine(folder, "a.mp4"), "a");
			var (library, media, root) = ShowLibrary();
			using (library)
			using (media)
			{
				var added = library.AddDirectories(new[] { folder });
				MediaListTests.WaitFor(() => added.IsCompleted && Paths(root).Count() == 1);

				File.WriteAllText(Path.Combine(folder, "b.mp4"), "b");
				MediaListTests.WaitFor(() => Paths(root).Count() == 2);
				File.Move(Path.Combine(folder, "b.mp4"), Path.Combine(folder, "c.mp4"));
				File.Move(Path.Combine(folder, "a.mp4"), Path.Combine(sub, "a.mp4"));
				MediaListTests.WaitFor(() => Paths(root).SequenceEqual(new[] { Path.Combine(folder, "c.mp4"), Path.Combine(sub, "a.mp4") }));
				File.Delete(Path.Combine(folder, "c.mp4"));
				MediaListTests.WaitFor(() => Paths(root).Count() == 1);

				// A rename in a subfolder to and from a listed extension, as Windows reports it (Mono
				// reports a new file and a deleted one), adds the file and removes it again.
				var list = Field<ListView>(library, "directoryList");
				var watcher = (FileSystemWatcher)list.Items[0].Tag;
				watcher.EnableRaisingEvents = false;
				File.WriteAllText(Path.Combine(sub, "d.mp4"), "d");
				Action<string, string> rename = (name, oldName) => typeof(FileSystemWatcher).GetMethod("OnRenamed", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(watcher, new object[] { new RenamedEventArgs(WatcherChangeTypes.Renamed, folder, Path.Combine("sub", name), Path.Combine("sub", oldName)) });
				rename("d.mp4", "d.txt");
				MediaListTests.WaitFor(() => Paths(root).Contains(Path.Combine(sub, "d.mp4")));
				rename("d.txt", "d.mp4");
				MediaListTests.WaitFor(() => Paths(root).Count() == 1);

				list.Items[0].Selected = true;
				using (MediaListTests.AnswerDialogs(MediaListTests.Reply(DialogResult.OK)))
				{
					list.ContextMenuStrip.Items["removeMenuItem"].PerformClick();
				}
				Assert.Empty(list.Items);
				Assert.Empty(Paths(root));
			}
		}
		[Fact]
		public void ShortcutKeysInTheListRunTheContextMenu()
		{
			var folder = TestWorkspace.NewFolder("library");
			var (library, media, root) = ShowLibrary();
			using (library)
			using (media)
			{
				var added = library.AddDirectories(new[] { folder });
				MediaListTests.WaitFor(() => added.IsCompleted);
				var list = Field<ListView>(library, "directoryList");
				// The keys go the way of a key pressed in the list: up through the pane's ProcessCmdKey.
				Action<Keys> press = keys => library.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(library, new object[] { new Message { HWnd = list.Handle }, keys });
				press(Keys.Control | Keys.A);
				Assert.True(list.Items[0].Selected);
				using (MediaListTests.AnswerDialogs(MediaListTests.Reply(DialogResult.OK)))
				{
					press(Keys.Delete);
				}
				Assert.Empty(list.Items);
			}
		}

		/// <summary>Raises the base watcher's events, as the file system would, in a given order.</summary>
		private class Watcher(string path) : MovableFileSystemWatcher(path)
		{
			public void Raise(WatcherChangeTypes change, string path)
			{
				var e = new FileSystemEventArgs(change, System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
				if (change == WatcherChangeTypes.Created) OnCreated(e); else OnDeleted(e);
			}
		}

		[Theory]
		[InlineData("two", "Moved one/a.mp4 -> two/a.mp4")]
		[InlineData("one", "Deleted one/a.mp4|Created one/a.mp4")]
		[InlineData("two/b.mp4", "Created two/b.mp4|Deleted one/a.mp4")]
		[InlineData(null, "Deleted one/a.mp4")]
		public void ADeletionFollowedByTheSameNameInAnotherFolderIsOneMove(string? created, string expected)
		{
			var root = TestWorkspace.NewFolder("watch");
			var events = new List<string>();
			Action<string, string> add = (change, path) =>
			{
				lock (events) events.Add(change + " " + path.Substring(root.Length + 1));
			};
			using (var watcher = new Watcher(root))
			{
				watcher.Created += (sender, e) => add("Created", e.FullPath);
				watcher.Deleted += (sender, e) => add("Deleted", e.FullPath);
				watcher.Moved += (sender, e) => add("Moved", e.OldFullPath + " -> " + e.FullPath.Substring(root.Length + 1));
				watcher.Raise(WatcherChangeTypes.Deleted, Path.Combine(root, "one", "a.mp4"));
				if (created != null)
				{
					watcher.Raise(WatcherChangeTypes.Created, Path.Combine(root, created.Contains("/") ? created : Path.Combine(created, "a.mp4")));
				}
				Thread.Sleep(500);
			}
			Assert.Equal(expected, string.Join("|", events));
		}
	}
}
