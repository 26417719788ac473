/*
 * Checks the summary pane, whose tree lists conditions per table with a file count. Activating a
 * node raises FilterActivate with the condition text, and that text, run through Filter, must
 * select exactly the counted files. A second case commits a row from a worker thread and waits for
 * the tree to recount. The class also supplies AddFile, Activate and WaitFor, which the other test
 * classes reuse.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Alledor.Tests
{
	public class SummaryTests
	{
		/// <summary>A catalogue of a tagged file with audio, a file with no audio and a broken file.</summary>
		private static readonly Lazy<DataTable> catalogue = new Lazy<DataTable>(() =>
		{
			var dir = TestWorkspace.NewFolder("summary");
			var root = Database.Create(null).RootTable;
			AddFile(root, TestWorkspace.MakeMedia(dir, "av.mp4", "-f lavfi -i testsrc=duration=1 -f lavfi -i sine=duration=1 -shortest -metadata title=T"));
			AddFile(root, TestWorkspace.MakeMedia(dir, "v.mp4", "-f lavfi -i testsrc=duration=1"));
			File.WriteAllText(Path.Combine(dir, "broken.mp4"), "not media");
			// The broken file is still added. Its read error becomes the row error, which the HAS
			// ERRORS node counts.
			AddFile(root, Path.Combine(dir, "broken.mp4"));
			// v.mp4 has a frames folder; av.mp4 has a thumbnails value but no folder.
			var ids = root.Rows.Cast<DataRow>().Select(row => row.Field<int>("id")).ToArray();
			// ids[0] is av.mp4. Any frames folder left from an earlier run is deleted, so it
			// really has none.
			var noFrames = Path.Combine(Thumbnails.ThumbDirectoryInfo.FullName, ids[0].ToString());
			if (Directory.Exists(noFrames)) Directory.Delete(noFrames, true);
			Thumbnails.ThumbDirectoryInfo.CreateSubdirectory(ids[1].ToString());
			// Both rows store Thumbnails.Empty, yet images!=EMPTY selects only v.mp4, so the
			// folder on disk is what decides.
			foreach (int id in ids.Take(2)) root.DataSet.Tables["thumbnails"].AddRow(id, Thumbnails.Empty).AcceptChangesEx();
			return root;
		});

		/// <summary>Adds and reads a file the way the media list does.</summary>
		internal static void AddFile(DataTable root, string path)
		{
			var file = new FileInfo(path);
			// The id is passed as null; the table assigns it, and callers later read it with
			// Field<int>.
			var row = root.AddRow(null, path, file.Length, file.CreationTime, file.LastWriteTime, Path.GetFileNameWithoutExtension(path));
			// Any read error text is kept on the row, and AcceptChangesEx commits the row so panes
			// watching the tables can recount.
			row.Parse(MediaFile.Read(path, out var error));
			row.SetRowError(error);
			row.AcceptChangesEx();
		}

		/// <summary>Presses Enter on a node, as the user does.</summary>
		internal static string Activate(TreeView tree, TreeNode node, Action<EventHandler<TextEventArgs>> subscribe)
		{
			string text = null;
			// The handler is subscribed before Enter is pressed. The result is null if no event is
			// raised during the key press.
			subscribe((sender, e) => text = e.Text);
			tree.SelectedNode = node;
			// Takes Control.OnKeyDown by reflection; invoking the virtual method still runs the
			// tree's override.
			typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(tree, new object[] { new KeyEventArgs(Keys.Return) });
			return text;
		}

		internal static void WaitFor(Func<bool> condition)
		{
			// Pumps messages for up to 250 rounds of 20 ms, about five seconds, and stops early
			// once the condition holds.
			for (int i = 0; i < 250 && !condition(); i++)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			// Checked once more, so a timeout fails the test.
			Assert.True(condition());
		}

		[Theory]
		[InlineData("audio", "audio PRESENT", 1, "av.mp4")]
		[InlineData("file", "file HAS ERRORS", 1, "broken.mp4")]
		[InlineData("format.tags", "format.tags.title=EMPTY", 1, "v.mp4")]
		[InlineData("format.tags", "format.tags.title!=EMPTY", 1, "av.mp4")]
		[InlineData("video", "video.codec_name!=EMPTY", 2, "av.mp4,v.mp4")]
		[InlineData("thumbnails", "thumbnails.images!=EMPTY", 1, "v.mp4")]
		public void EntryShowsItsCountAndFiltersItsFiles(string table, string searchText, int count, string files)
		{
			var root = catalogue.Value;
			using (var form = new SummaryForm())
			{
				form.Init(root.DataSet.Tables);
				form.Show();
				var tree = form.Controls.OfType<TreeView>().Single();
				// Nodes are keyed by table name, then by condition text.
				var node = tree.Nodes[table].Nodes[searchText];
				Assert.Equal($"{searchText} ({count})", node.Text);

				var text = Activate(tree, node, handler => form.FilterActivate += handler);
				Assert.Equal(searchText, text);
				var found = new Filter(root, false).Apply(text).Select(row => Path.GetFileName(row.Field<string>("path")));
				// Found names are sorted ordinally to match the comma-separated expected list.
				Assert.Equal(files.Split(','), found.OrderBy(name => name, StringComparer.Ordinal));
			}
		}

		[Fact]
		public void CountsAgainWhenRowsAreCommittedOnAWorkerThread()
		{
			// A fresh empty database, not the shared catalogue, so the tree starts with no file
			// errors.
			var root = Database.Create(null).RootTable;
			var dir = TestWorkspace.NewFolder("summary");
			using (var form = new SummaryForm())
			{
				form.Init(root.DataSet.Tables);
				form.Show();
				var label = form.Controls.OfType<Label>().Single();
				Assert.False(string.IsNullOrEmpty(label.Text));

				File.WriteAllText(Path.Combine(dir, "x.mp4"), "not media");
				// The row is committed on another thread, which is joined. The tree must still
				// pick up the change, which the poll then waits for.
				var worker = new Thread(() => AddFile(root, Path.Combine(dir, "x.mp4")));
				worker.Start();
				worker.Join();
				var tree = form.Controls.OfType<TreeView>().Single();
				// The null checks allow for the node not existing until the recount has run.
				WaitFor(() => tree.Visible && tree.Nodes["file"]?.Nodes["file HAS ERRORS"]?.Text == "file HAS ERRORS (1)");
			}
		}
	}
}
