/*
 * Tests for the tags pane. Each test builds a fresh TagsForm holding one generated mp4 and types
 * into its grid the way a user does. Private members such as the grid, the write and clear buttons
 * and the key handler are reached by reflection. Each test then writes, clears, undoes or redoes,
 * and checks the file on disk, the pane's table, its log and its events. Written tags are checked
 * by reading the file again with MediaFile.Read.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Alledor.Tests
{
	public class TagsTests
	{
		/// <summary>A tags pane holding one probed mp4, titled "Old", as the media list's Edit hands it in.</summary>
		private static TagsForm NewPane(out DataRow rootRow, List<string> log)
		{
			// Two sources give the file both a format and an audio stream, so the audio.0 tag
			// columns exist.
			var path = TestWorkspace.MakeMedia(TestWorkspace.NewFolder("tags"), "a.mp4",
				"-f lavfi -i testsrc=duration=1:size=160x120 -f lavfi -i sine=duration=1 -shortest -metadata title=Old");
			rootRow = MediaFileTests.AddFile(MediaFileTests.NewDatabase().RootTable, path);
			var form = new TagsForm();
			form.Logged += (sender, e) => log.Add(e.Text);
			((Form)form).Show();
			form.AddItems(null, new DataRowsEventArgs(new[] { rootRow }));
			return form;
		}

		/// <summary>
		/// A renamed private field makes GetField return null, so the test fails with an exception
		/// rather than an assertion.
		/// </summary>
		private static T Field<T>(TagsForm form, string name) =>
			(T)typeof(TagsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

		/// <summary>Types a value into a cell as the user does.</summary>
		private static void Edit(TagsForm form, string column, string text)
		{
			var grid = Field<DataGridView>(form, "dataGridView");
			// BeginEdit acts on the current cell, so it is set first; row 0 is the only file.
			grid.CurrentCell = grid[column, 0];
			grid.BeginEdit(true);
			grid.EditingControl.Text = text;
			// EndEdit commits the typed text to the bound row, and only then does the pane see an
			// edit.
			grid.EndEdit();
		}

		/// <summary>
		/// The form's ProcessCmdKey is called directly with an empty Message, so no real key input
		/// is needed.
		/// </summary>
		private static void Press(TagsForm form, Keys keys) =>
			typeof(TagsForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(form, new object[] { new Message(), keys });

		/// <summary>
		/// Returns null when the tag is absent, so a missing write fails the equality check.
		/// </summary>
		private static string Probe(string path, string xpath) =>
			MediaFile.Read(path, out _).SelectSingleNode($"//{xpath}/@value")?.Value;

		[Theory]
		[InlineData("format.tags.title", "format/tag[@key='title']", "New")] // a shell key: the TagLib writer
		[InlineData("audio.0.tags.language", "stream[@codec_type='audio']/tag[@key='language']", "jpn")] // a stream key: the ffmpeg remux
		public void AnEditedTagIsWrittenAndReadBack(string column, string xpath, string value)
		{
			var log = new List<string>();
			using var form = NewPane(out var rootRow, log);
			var path = rootRow.GetData<string>("path");
			PathsEventArgs changed = null;
			form.Changed += (sender, e) => changed = e;
			// The same file handed in again is not added twice.
			form.AddItems(null, new DataRowsEventArgs(new[] { rootRow }));

			Edit(form, column, value);
			Field<ToolStripButton>(form, "writeButton").PerformClick();

			Assert.Equal(value, Probe(path, xpath));
			// Changed reports exactly the one written path.
			Assert.Equal(new[] { path }, changed.Paths);
			Assert.Empty(log);
			// No temporary file is left beside the media file.
			Assert.False(File.Exists(path + ".tmp"));
			Assert.Single(Field<DataTable>(form, "table").Rows);
			Assert.False(form.IsCancel());
		}

		[Fact]
		public void AValueTheFormatCannotHoldBecomesACellErrorAndALogLine()
		{
			var log = new List<string>();
			using var form = NewPane(out _, log);

			Edit(form, "format.tags.compatible_brands", "foo");
			Field<ToolStripButton>(form, "writeButton").PerformClick();

			var cell = Field<DataGridView>(form, "dataGridView")["format.tags.compatible_brands", 0];
			_ = cell.FormattedValue;
			// The cell error quotes the rejected value, and the single log line is prefixed with
			// the column key.
			Assert.Contains("\"foo\"", cell.ErrorText);
			Assert.Contains("format.tags.compatible_brands: ", Assert.Single(log));
		}

		[Fact]
		public void AnEditedFilenameRenamesTheFileAndRaisesMoved()
		{
			using var form = NewPane(out var rootRow, new List<string>());
			var oldPath = rootRow.GetData<string>("path");
			var newPath = Path.Combine(Path.GetDirectoryName(oldPath), "b.mp4");
			MovedEventArgs moved = null;
			form.Moved += (sender, e) => moved = e;

			// Only the name is typed; the extension is kept, so "b" becomes b.mp4.
			Edit(form, "filename", "b");
			Field<ToolStripButton>(form, "writeButton").PerformClick();

			Assert.True(File.Exists(newPath));
			Assert.Equal(WatcherChangeTypes.Renamed, moved.ChangeType);
			Assert.Equal(newPath, moved.FullPath);
			Assert.Equal(oldPath, moved.OldFullPath);
			// The row's path follows the rename, so later writes target the new file.
			Assert.Equal(newPath, Field<DataTable>(form, "table").Rows[0]["path"]);
		}

		[Fact]
		public void UndoAndRedoStepThroughTheEdits()
		{
			using var form = NewPane(out _, new List<string>());
			var row = Field<DataTable>(form, "table").Rows[0];

			Edit(form, "format.tags.title", "One");
			Edit(form, "format.tags.title", "Two");
			// Two edits followed by two undos walk the title back from Two to One to Old, the
			// title the file was made with.
			Press(form, Keys.Control | Keys.Z);
			Assert.Equal("One", row["format.tags.title"]);
			Press(form, Keys.Control | Keys.Z);
			Assert.Equal("Old", row["format.tags.title"]);
			Assert.False(form.IsCancel());
			// An edit that changes nothing (Mono reports it too) keeps the redo steps.
			Edit(form, "format.tags.title", "Old");
			// Redo after the no-op edit returns to One, the step undone last.
			Press(form, Keys.Control | Keys.Y);
			Assert.Equal("One", row["format.tags.title"]);
		}

		[Fact]
		public void ClearWhileACellIsBeingTypedInEmptiesThePane()
		{
			using var form = NewPane(out _, new List<string>());
			var grid = Field<DataGridView>(form, "dataGridView");
			grid.CurrentCell = grid["format.tags.title", 0];
			grid.BeginEdit(true);

			// Clear is clicked while the cell editor is still open.
			Field<ToolStripButton>(form, "clearButton").PerformClick();

			Assert.Empty(Field<DataTable>(form, "table").Rows);
		}

		[Fact]
		public void ABlankCellLeftBlankIsNoEdit()
		{
			using var form = NewPane(out _, new List<string>());
			var row = Field<DataTable>(form, "table").Rows[0];
			// The blank title is accepted as the row's original value, so the row starts with no
			// pending change.
			row["format.tags.title"] = System.DBNull.Value;
			row.AcceptChanges();

			Edit(form, "format.tags.title", "");

			// Committing an empty string over the blank value must leave no metadata change to
			// write.
			Assert.Empty(Metadata.Create(row));
		}
	}
}
