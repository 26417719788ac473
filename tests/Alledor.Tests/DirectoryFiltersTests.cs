/*
 * Drives DirectoryFiltersForm through its public handlers, in the way the rest of the program
 * raises them. Folders given to AddDirectories become tree nodes. Activating a node yields a
 * filter text, which Filter then applies to catalogue rows to show which files the node selects.
 * Removing folders from a thread other than the form's must still empty the tree and hide it.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Alledor.Tests
{
	public class DirectoryFiltersTests
	{
		[Fact]
		public void SubfolderNodeFiltersTheFilesUnderIt()
		{
			var library = TestWorkspace.NewFolder("library");
			var root = Database.Create(null).RootTable;
			foreach (var path in new[] { "a/x.mp4", "a/b/y.mp4", "a2/z.mp4" })
			{
				Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(library, path)));
				// Only the folders are created on disk. The rows carry nothing but their paths, a
				// zero size and the current times.
				root.AddRow(null, Path.Combine(library, path), 0L, DateTime.Now, DateTime.Now, null);
			}
			using (var form = new DirectoryFiltersForm())
			{
				form.Show();
				form.AddDirectories(this, new PathsEventArgs(library));
				var tree = form.Controls.OfType<TreeView>().Single();
				tree.Nodes[0].Expand();
				// "a2" starts with the same letter as "a", so the filter text below must not match
				// by plain prefix.
				Assert.Equal(new[] { "a", "a2" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(node => node.Text));

				var text = SummaryTests.Activate(tree, tree.Nodes[0].Nodes[0], handler => form.FilterActivate += handler);
				Assert.Equal($"path={library}/a/*", text);
				var found = new Filter(root, false).Apply(text).Select(row => row.Field<string>("path"));
				// Ordinal sorting makes the check independent of the order Filter returns rows in:
				// "a/b/y.mp4" sorts before "a/x.mp4" because 'b' < 'x'.
				Assert.Equal(new[] { "a/b/y.mp4", "a/x.mp4" }.Select(path => Path.Combine(library, path)), found.OrderBy(path => path, StringComparer.Ordinal));
			}
		}

		[Fact]
		public void FoldersAreAddedOnceAndRemovedFromAnyThread()
		{
			var library = TestWorkspace.NewFolder("library");
			var sub = Directory.CreateDirectory(Path.Combine(library, "sub")).FullName;
			using (var form = new DirectoryFiltersForm())
			{
				form.Show();
				var tree = form.Controls.OfType<TreeView>().Single();
				form.AddDirectories(this, new PathsEventArgs(sub));
				// The parent folds the folder shown before, and a second add changes nothing.
				form.AddDirectories(this, new PathsEventArgs(new[] { library, library }));
				// Nodes are named by full path. The single node left is the library, which
				// replaced the sub node added first.
				Assert.Equal(new[] { library }, tree.Nodes.Cast<TreeNode>().Select(node => node.Name));

				// The file watcher reports deletions of files and folders on its own threads.
				var watcher = new Thread(() => form.RemoveDirectories(this, new PathsEventArgs(new[] { Path.Combine(sub, "x.mp4"), library })));
				watcher.Start();
				// Joining the thread only ensures the call has been made. WaitFor then pumps
				// messages until the form has handled it on its own thread.
				watcher.Join();
				SummaryTests.WaitFor(() => tree.Nodes.Count == 0 && !tree.Visible);
			}
		}
	}
}
