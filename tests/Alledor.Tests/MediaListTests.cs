/*
 * Tests the media grid, the clipboard watcher, the file operations of FileManager and the media
 * pane as a whole, by driving WinForms controls directly. Grid exposes the protected header click,
 * handle rebuild and key handling of MediaDataGridView. ShowGrid writes the column settings that a
 * new grid is built from, and KeepGridSettings puts those settings back afterwards. WaitFor and
 * Pump process messages so that timers, threads and posted work can run. AnswerDialogs answers the
 * modal dialogs the code under test opens, in the order given, using Reply, ChooseFolder and Type.
 * ShowMedia builds a library pane and a media pane over three small files for the pane-level
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alledor.Properties;
using Xunit;

namespace Alledor.Tests
{
	public class MediaListTests
	{
		/// <summary>The media grid with the header click and the keys it handles made callable.</summary>
		private class Grid : MediaDataGridView
		{
			/// <summary>
			/// Row index -1 marks the column header row. The click is a single left click at (5, 5)
			/// inside the header.
			/// </summary>
			public void ClickHeader(int column) =>
				OnColumnHeaderMouseClick(new DataGridViewCellMouseEventArgs(column, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)));

			/// <summary>
			/// RecreateHandle destroys the window handle and creates a new one. It is used to check
			/// that the sort glyph survives the rebuild.
			/// </summary>
			public void RebuildHandle() => RecreateHandle();

			public bool Press(Keys keys)
			{
				var msg = new Message();
				// ProcessCmdKey returns true when the key was handled. The empty message is enough
				// for that.
				return ProcessCmdKey(ref msg, keys);
			}
		}

		/// <summary>Shows a media grid in <paramref name="form"/> with the given mediaColumns lines.</summary>
		private static Grid ShowGrid(Form form, string widths, params string[] columns)
		{
			// Each line is "name;type;format;alignment", with an optional layout rectangle as a
			// fifth part. The widths are one comma-separated string. Both must be set before the
			// grid is created.
			Settings.Default.mediaColumns = new StringCollection();
			Settings.Default.mediaColumns.AddRange(columns);
			Settings.Default.mediaColumnWidths = widths;
			var grid = new Grid { Dock = DockStyle.Fill };
			form.Controls.Add(grid);
			form.Show();
			return grid;
		}

		/// <summary>Keeps the media grid settings a test changes.</summary>
		private static IDisposable KeepGridSettings()
		{
			var s = Settings.Default;
			// The tuple keeps the four values. mediaColumns is kept by reference, but ShowGrid
			// assigns a new collection rather than changing the old one, so the kept one is left
			// intact.
			var kept = (s.mediaColumns, s.mediaColumnWidths, s.mediaRowHeight, s.mediaAutoSizeColumns);
			return new Restore(() => (s.mediaColumns, s.mediaColumnWidths, s.mediaRowHeight, s.mediaAutoSizeColumns) = kept);
		}

		private sealed class Restore(Action action) : IDisposable
		{
			public void Dispose() => action();
		}

		/// <summary>
		/// Pumps messages until the condition holds, for up to 20 seconds: the panes' work waits for
		/// thread-pool threads, which earlier tests may keep busy.
		/// </summary>
		internal static void WaitFor(Func<bool> condition)
		{
			// The condition is checked before each round, so a condition that already holds costs
			// no sleep. Otherwise the loop pumps messages every 20 ms until the condition holds or
			// 20 seconds pass.
			for (var end = DateTime.Now.AddSeconds(20); !condition() && DateTime.Now < end;)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
			// The condition is checked once more, so a timeout fails the test instead of returning
			// quietly.
			Assert.True(condition());
		}

		internal static void Pump(int milliseconds)
		{
			// Unlike WaitFor, Pump always runs for the full time. It gives events that should not
			// happen a chance to happen.
			for (var end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end;)
			{
				Application.DoEvents();
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Answers the modal dialogs the program shows, one answer a dialog in order, while the
		/// returned timer lives. Progress dialogs close themselves and are left alone.
		/// </summary>
		internal static IDisposable AnswerDialogs(params Action<Form>[] answers)
		{
			// seen ensures that a dialog still open on the next tick, after its DialogResult was
			// set, is not given the next answer.
			var seen = new HashSet<Form>();
			int next = 0;
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) =>
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
				{
					// Only the first waiting dialog is answered on each tick, and the handler
					// returns right after. Dialogs are therefore answered at most one per 100 ms.
					// Once next reaches answers.Length, further dialogs stay open.
					if (form.Modal && form.Visible && !(form is ProgressForm) && next < answers.Length && seen.Add(form))
					{
						answers[next++](form);
						return;
					}
				}
			};
			timer.Start();
			// Disposing the returned timer stops it, which ends the answering at the close of the
			// using block.
			return timer;
		}

		internal static Action<Form> Reply(DialogResult result, List<string> captions = null) => form =>
		{
			// The caption is recorded before DialogResult is set, because setting it on a modal
			// form closes that form.
			captions?.Add(form.Text);
			form.DialogResult = result;
		};

		/// <summary>Chooses a folder in the folder dialog: Mono's dialog form keeps its dialog in the field owner.</summary>
		internal static Action<Form> ChooseFolder(string path) => form =>
		{
			var dialog = (FolderBrowserDialog)form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
			dialog.SelectedPath = path;
			form.DialogResult = DialogResult.OK;
		};

		/// <summary>Types a line into the text line dialog and presses OK.</summary>
		internal static Action<Form> Type(string text) => form =>
		{
			// Single throws unless the dialog holds exactly one text box, so a different dialog
			// than expected fails loudly.
			form.Controls.OfType<TextBox>().Single().Text = text;
			form.DialogResult = DialogResult.OK;
		};

		[Fact]
		public void ColumnsAreBuiltFromTheSettingAndTheirWidthsAreSaved()
		{
			using (KeepGridSettings())
			using (var form = new Form())
			{
				// The first column's rectangle "2,1,10,1" is in layout units. Its x and width are
				// multiplied by the font's size, and its y and height by the font's line height.
				// Of the three widths, the columns take 120 and 80 and the first value is not used
				// for them.
				var grid = ShowGrid(form, "30, 120, 80", "size;System.Int64;#,0;MiddleRight;2,1,10,1", @"format.duration;System.TimeSpan;h\:mm\:ss;MiddleLeft");
				var columns = grid.Columns.Cast<DataGridViewColumn>().ToArray();

				Assert.Equal(new[] { "size", "format.duration" }, columns.Select(c => c.Name));
				Assert.Equal(new[] { "size", "format.duration" }, columns.Select(c => c.DataPropertyName));
				// The headers come from the program's resources, not from the names in the
				// settings.
				Assert.Equal(new[] { "サイズ", "再生時間" }, columns.Select(c => c.HeaderText));
				Assert.Equal(new[] { typeof(long), typeof(TimeSpan) }, columns.Select(c => c.ValueType));
				Assert.Equal(new[] { "#,0", @"h\:mm\:ss" }, columns.Select(c => c.DefaultCellStyle.Format));
				Assert.Equal(new[] { DataGridViewContentAlignment.MiddleRight, DataGridViewContentAlignment.MiddleLeft }, columns.Select(c => c.DefaultCellStyle.Alignment).ToArray());
				// The rectangle is in layout units; the media grid turns it into pixels as the column is added.
				Font font = grid.DefaultCellStyle.Font;
				Assert.Equal(new Rectangle((int)(2 * font.Size), font.Height, (int)(10 * font.Size), font.Height), columns[0].Tag);
				Assert.Null(columns[1].Tag);
				Assert.Equal(new[] { 120, 80 }, columns.Select(c => c.Width));

				columns[1].Width = 90;
				form.Close();
				// Closing the form saves the widths. The last two entries show the changed 90 next
				// to the untouched 120.
				Assert.EndsWith(", 120, 90", Settings.Default.mediaColumnWidths);
			}
		}

		[Theory]
		[InlineData("", 100, 100)]
		[InlineData("x, 3, 70, 90", 100, 70)]
		public void WidthsThatAreMissingOrBadKeepTheDefault(string widths, int first, int second)
		{
			using (KeepGridSettings())
			using (var form = new Form())
			{
				var grid = ShowGrid(form, widths, "size;System.Int64;#,0;MiddleRight", "path;System.String;;MiddleLeft");
				Assert.Equal(new[] { first, second }, grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Width));
			}
		}

		[Fact]
		public void HeaderClicksSortAndFlipF3SortsByTheCurrentColumnAndARebuildKeepsTheSort()
		{
			var root = MediaFileTests.NewDatabase().RootTable;
			var rows = new List<DataRow>();
			// The rows are added as b, a, c with sizes 3, 1 and 2, so neither column starts out
			// sorted.
			foreach (var (name, size) in new[] { ("b", 3L), ("a", 1L), ("c", 2L) })
			{
				rows.Add(root.AddRow(null, Path.Combine(TestWorkspace.Enter(), name + ".mp4"), size, DateTime.Now, DateTime.Now, name));
			}
			using (KeepGridSettings())
			using (var form = new Form())
			{
				var grid = ShowGrid(form, "", "filename;System.String;;MiddleLeft", "size;System.Int64;#,0;MiddleRight");
				grid.SetDataSource(rows);
				// The sorted order is read from DataSource, which the grid replaces with the rows
				// in their new order.
				Func<string, IEnumerable<object>> order = column => ((IEnumerable<DataRow>)grid.DataSource).Select(row => row[column]);
				Func<int, SortOrder> glyph = column => grid.Columns[column].HeaderCell.SortGlyphDirection;

				// The first click sorts ascending (1, 2, 3). A second click on the same header
				// flips the order to descending.
				grid.ClickHeader(1);
				Assert.Equal(new object[] { 1L, 2L, 3L }, order("size"));
				Assert.Equal((SortOrder.Ascending, "size"), (glyph(1), grid.SortedColumnName));
				grid.ClickHeader(1);
				Assert.Equal(new object[] { 3L, 2L, 1L }, order("size"));
				Assert.Equal(SortOrder.Descending, grid.SortOrder);

				// F3 sorts ascending by the current cell's column, which is filename here, and
				// clears the glyph from the size column.
				grid.CurrentCell = grid[0, 0];
				grid.Press(Keys.F3);
				Assert.Equal(new object[] { "a", "b", "c" }, order("filename"));
				Assert.Equal((SortOrder.Ascending, SortOrder.None), (glyph(0), glyph(1)));

				// The sort column and its direction survive the rebuilt handle. A later click on
				// filename then flips the order to descending, as if no rebuild had happened.
				grid.RebuildHandle();
				Assert.Equal((SortOrder.Ascending, "filename"), (glyph(0), grid.SortedColumnName));
				grid.ClickHeader(0);
				Assert.Equal(new object[] { "c", "b", "a" }, order("filename"));
			}
		}

		[Fact]
		public void ClipboardWatcherRaisesEachChangeToNonEmptyTextUntilDisposed()
		{
			// "before" is on the clipboard before the watcher exists. Pump then lets the watcher
			// settle, so that text is never reported.
			Clipboard.SetText("before");
			using (var form = new Form())
			{
				form.Show();
				var texts = new List<string>();
				var watcher = new ClipboardWatcher(form);
				watcher.ClipboardChanged += (sender, e) => texts.Add(e.Text);
				Pump(700);
				Clipboard.SetText("first");
				WaitFor(() => texts.Count == 1);
				// Clearing the clipboard gives no event, because empty text is not raised. Setting
				// "first" again then counts as a change, so it is raised a second time.
				Clipboard.Clear();
				Pump(700);
				Clipboard.SetText("first");
				WaitFor(() => texts.Count == 2);
				// Disposing twice must do no harm. After disposal, "after" must raise nothing.
				watcher.Dispose();
				watcher.Dispose();
				Clipboard.SetText("after");
				Pump(700);
				Assert.Equal(new[] { "first", "first" }, texts);
			}
		}

		[Fact]
		public void ClipboardWatcherKeepsTheLastTextWhileMonoCannotReadTheClipboard()
		{
			using (var form = new Form())
			{
				form.Show();
				// After a copy from the program, Mono takes xclip's answer for its own serialized data and throws.
				Clipboard.SetDataObject(new DataObject("before"), true);
				var texts = new List<string>();
				var watcher = new ClipboardWatcher(form);
				watcher.ClipboardChanged += (sender, e) => texts.Add(e.Text);
				// The process puts "unreadable" on the clipboard as UTF8_STRING, so xclip must be
				// installed for this test. While Mono cannot read it, the watcher must stay quiet
				// instead of failing, and it must report "after" once that text can be read again.
				using (var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t UTF8_STRING") { UseShellExecute = false, RedirectStandardInput = true }))
				{
					xclip.StandardInput.Write("unreadable");
					xclip.StandardInput.Close();
				}
				Pump(1500);
				Clipboard.SetText("after");
				WaitFor(() => texts.Count == 1);
				watcher.Dispose();
				Assert.Equal(new[] { "after" }, texts);
			}
		}

		/// <summary>
		/// Yes overwrites a.mp4 with "new". No keeps "old" and goes on to b.mp4. Cancel stops
		/// before b.mp4 is copied. In every case the source stays, because this is a copy.
		/// </summary>
		[Theory]
		[InlineData(DialogResult.Yes, "new", true)]
		[InlineData(DialogResult.No, "old", true)]
		[InlineData(DialogResult.Cancel, "old", false)]
		public void CopyingAsksBeforeOverwritingAndCancelStops(DialogResult answer, string content, bool secondCopied)
		{
			var source = TestWorkspace.NewFolder("copy-from");
			var destination = TestWorkspace.NewFolder("copy-to");
			File.WriteAllText(Path.Combine(source, "a.mp4"), "new");
			File.WriteAllText(Path.Combine(source, "b.mp4"), "b");
			File.WriteAllText(Path.Combine(destination, "a.mp4"), "old");
			var captions = new List<string>();
			using (var form = new Form())
			using (AnswerDialogs(ChooseFolder(destination), Reply(answer, captions)))
			{
				form.Show();
				var files = new[] { "a.mp4", "b.mp4" }.Select(name => new FileInfo(Path.Combine(source, name))).ToList();
				FileManager.CopyOrMoveFile(files, form, isCopy: true);
			}
			// Exactly one question is asked, because only a.mp4 already exists in the destination.
			Assert.Equal(new[] { Resources.confirm }, captions);
			Assert.Equal(content, File.ReadAllText(Path.Combine(destination, "a.mp4")));
			Assert.Equal(secondCopied, File.Exists(Path.Combine(destination, "b.mp4")));
			Assert.True(File.Exists(Path.Combine(source, "a.mp4")));
		}

		[Fact]
		public void OpenDirectoryReportsAMissingFolderWithoutOpeningIt()
		{
			var captions = new List<string>();
			using (var form = new Form())
			using (AnswerDialogs(Reply(DialogResult.OK, captions)))
			{
				form.Show();
				// Neither the folder nor the file exists. The only dialog expected is the failure
				// message, answered with OK.
				FileManager.OpenDirectory(new FileInfo(Path.Combine(TestWorkspace.Enter(), "missing", "a.mp4")), form);
				WaitFor(() => captions.Count == 1);
			}
			Assert.Equal(new[] { Resources.failedToOpenDirectory }, captions);
		}

		[Fact]
		public void OpenFolderAndPlayWithNoPlayerHandThePathToTheDesktopsOpener()
		{
			var folder = TestWorkspace.NewFolder("opener");
			string opened = Path.Combine(folder, "opened"), file = Path.Combine(folder, "a.mp4"), path = Environment.GetEnvironmentVariable("PATH");
			// The fake xdg-open appends its arguments as one line to the file opened. Being placed
			// first in PATH, it is found before any real opener.
			File.WriteAllText(Path.Combine(folder, "xdg-open"), $"#!/bin/sh\necho \"$@\" >> \"{opened}\"\n");
			Process.Start("chmod", $"+x \"{Path.Combine(folder, "xdg-open")}\"").WaitForExit();
			File.WriteAllText(file, "a");
			var captions = new List<string>();
			Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
			try
			{
				using (var form = new Form())
				using (AnswerDialogs(Reply(DialogResult.OK, captions)))
				{
					form.Show();
					FileManager.OpenDirectory(new FileInfo(file), form);
					WaitFor(() => File.Exists(opened));
					Assert.True(MediaFile.Play(file, 0d));
					// Two lines are expected: the folder handed over by OpenDirectory and the file
					// handed over by Play.
					WaitFor(() => File.ReadAllLines(opened).Length == 2);
				}
			}
			finally
			{
				// PATH is restored even when an assertion fails, so later tests use the real
				// opener again.
				Environment.SetEnvironmentVariable("PATH", path);
			}
			Assert.Equal(new[] { folder, file }, File.ReadAllLines(opened));
			Assert.Empty(captions);
		}

		[Theory]
		[InlineData("renamed", "renamed.mp4", null)]
		[InlineData("a", "a.mp4", null)]
		[InlineData("b", "a.mp4", "failedToRenameFile")]
		public void RenameKeepsTheExtensionAndReportsAFailure(string name, string result, string? caption)
		{
			var folder = TestWorkspace.NewFolder("rename");
			File.WriteAllText(Path.Combine(folder, "a.mp4"), "a");
			File.WriteAllText(Path.Combine(folder, "b.mp4"), "b");
			var captions = new List<string>();
			using (var form = new Form())
			using (AnswerDialogs(Type(name), Reply(DialogResult.OK, captions)))
			{
				form.Show();
				FileManager.RenameFile(Path.Combine(folder, "a.mp4"), form);
				// With 100 ms ticks, 300 ms gives the timer about three chances, which is enough
				// to type the name and then answer a failure message if one appears.
				Pump(300);
			}
			Assert.Equal("a", File.ReadAllText(Path.Combine(folder, result)));
			Assert.Equal(caption == null ? new string[0] : new[] { Resources.failedToRenameFile }, captions);
		}

		/// <summary>
		/// A media list on a library folder holding b.mp4, a.mp4 and c.mp4 of 2, 1 and 3 bytes
		/// (not media, so nothing is probed or drawn from them).
		/// </summary>
		private static (LibraryForm, MediaForm, MediaDataGridView, string) ShowMedia()
		{
			var folder = TestWorkspace.NewFolder("media");
			foreach (var (name, size) in new[] { ("b", 2), ("a", 1), ("c", 3) })
			{
				File.WriteAllText(Path.Combine(folder, name + ".mp4"), new string('x', size));
			}
			var (library, media, root) = LibraryTests.ShowLibrary();
			var grid = LibraryTests.Field<MediaDataGridView>(media, "dataGridView");
			try
			{
				var added = library.AddDirectories(new[] { folder });
				// Waiting for both the finished add and three rows ensures that the grid is filled
				// and not only scanned.
				WaitFor(() => added.IsCompleted && grid.RowCount == 3);
			}
			catch
			{
				// The caller's using blocks are never reached on failure, so both panes are
				// disposed here before the exception is rethrown.
				media.Dispose();
				library.Dispose();
				throw;
			}
			return (library, media, grid, folder);
		}

		private static bool Press(Control control, Keys keys) =>
			(bool)control.GetType().GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new Message(), keys });

		private static IEnumerable<string> Names(MediaDataGridView grid) =>
			((IEnumerable<DataRow>)grid.DataSource).Select(row => (string)row["filename"]);

		[Fact]
		public void TheListCountsSelectsCopiesChangesItsViewAndPlaysTheCurrentRow()
		{
			var played = Path.Combine(TestWorkspace.NewFolder("player"), "played");
			var player = Path.Combine(Path.GetDirectoryName(played), "player.sh");
			// The fake player overwrites the file played with the arguments it gets, so the file
			// ends up holding the path it was given.
			File.WriteAllText(player, $"#!/bin/sh\necho \"$@\" > {played}\n");
			Process.Start("chmod", "+x " + player).WaitForExit();
			var (library, media, grid, folder) = ShowMedia();
			using (library)
			using (media)
			try
			{
				Assert.Equal(string.Format(PluralForms.Default, Resources.fileCount, 3), LibraryTests.Field<ToolStripStatusLabel>(media, "itemCountLabel").Text);
				Press(grid, Keys.Control | Keys.A);
				// Ctrl+A selects all three files, whose sizes add up to 1 + 2 + 3 = 6 bytes.
				Assert.StartsWith(string.Join("  ", string.Format(PluralForms.Default, Resources.selectedFileCount, 3), string.Format(Units.Default, "{0:byte}", 6L)),
				                  LibraryTests.Field<ToolStripStatusLabel>(media, "itemInfoLabel").Text);

				// F3 with no current cell has no column to sort by.
				grid.CurrentCell = null;
				Press(grid, Keys.F3);
				grid.CurrentCell = grid.Rows[Names(grid).ToList().IndexOf("c")].Cells["filename"];
				// Ctrl+C copies the value of the current cell, which is the file name "c".
				Press(grid, Keys.Control | Keys.C);
				Assert.Equal("c", Clipboard.GetText());

				LibraryTests.Field<RadioButton>(media, "multilineButton").Checked = true;
				// Multiline mode makes each row three text lines high. Single-line mode brings
				// back the height from the settings.
				Assert.Equal(3 * grid.DefaultCellStyle.Font.Height, grid.RowTemplate.Height);
				LibraryTests.Field<RadioButton>(media, "singlelineButton").Checked = true;
				Assert.Equal(Settings.Default.mediaRowHeight, grid.RowTemplate.Height);

				Settings.Default.playbackApp = player;
				// Enter plays the current row, c.mp4, with the program set in playbackApp.
				Press(grid, Keys.Enter);
				WaitFor(() => File.Exists(played));
				Assert.Equal(Path.Combine(folder, "c.mp4"), File.ReadAllText(played).Trim());
			}
			finally
			{
				// playbackApp is cleared even on failure, so later tests use no player.
				Settings.Default.playbackApp = "";
			}
		}

		/// <summary>
		/// The status bar's progress bar lays its count and meter out on the whole bar when only a part
		/// of it is repainted.
		/// </summary>
		[Fact]
		public void TheProgressBarDrawsItsMeterOnTheWholeBar()
		{
			using (var form = new Form())
			using (var bitmap = new Bitmap(200, 20))
			{
				// Value equals Maximum, so the meter covers the whole bar. Only the strip from 150
				// to 200 is painted, and the pixel at 190 turns red only if the meter is laid out
				// on the full 200-pixel width.
				var bar = new TextProgressBar { Size = bitmap.Size, Maximum = 4, Value = 4, ForeColor = Color.Red };
				form.Controls.Add(bar);
				form.Show();
				using (var graphics = Graphics.FromImage(bitmap))
				{
					bar.GetType().GetMethod("OnPaint", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(bar, new object[] { new PaintEventArgs(graphics, new Rectangle(150, 0, 50, 20)) });
				}
				Assert.Equal(Color.Red.ToArgb(), bitmap.GetPixel(190, 10).ToArgb());
			}
		}

		[Fact]
		public void TheContextMenuEditsRenamesCopiesMovesAndDeletesTheSelectedFiles()
		{
			var other = TestWorkspace.NewFolder("other");
			var (library, media, grid, folder) = ShowMedia();
			using (library)
			using (media)
			{
				var menu = grid.ContextMenuStrip.Items;
				Action<string> select = name =>
				{
					grid.ClearSelection();
					var row = grid.Rows[Names(grid).ToList().IndexOf(name)];
					grid.CurrentCell = row.Cells[0];
					row.Selected = true;
				};
				DataRowsEventArgs edited = null;
				media.ItemEdit += (sender, e) => edited = e;
				// A right click on a row keeps the selection the menu acts on.
				grid.SelectAll();
				var cell = grid.GetCellDisplayRectangle(0, 0, false);
				// OnMouseDown is called as the right click 5 pixels inside cell (0, 0).
				typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(grid, new object[] { new MouseEventArgs(MouseButtons.Right, 1, cell.X + 5, cell.Y + 5, 0) });
				Assert.Equal(3, grid.SelectedRows.Count);
				select("a");
				menu["editMenuItem"].PerformClick();
				Assert.Equal(new[] { "a" }, edited.Rows.Select(row => (string)row["filename"]));

				// The answers follow the menu actions: the new name "d" for the rename, a folder
				// for the copy, a folder for the move, and OK for the delete. The copy asks
				// nothing more because the other folder is still empty.
				using (AnswerDialogs(Type("d"), ChooseFolder(other), ChooseFolder(other), Reply(DialogResult.OK)))
				{
					menu["renameMenuItem"].PerformClick();
					WaitFor(() => Names(grid).Contains("d"));
					select("b");
					menu["copyMenuItem"].PerformClick();
					select("c");
					menu["moveMenuItem"].PerformClick();
					// The move takes c out of the list, leaving b and d. The delete then takes d,
					// leaving only b.
					WaitFor(() => grid.RowCount == 2);
					select("d");
					menu["deleteMenuItem"].PerformClick();
					WaitFor(() => grid.RowCount == 1);
				}
				Assert.Equal(new[] { "b.mp4" }, Directory.GetFiles(folder).Select(Path.GetFileName));
				Assert.Equal(new[] { "b.mp4", "c.mp4" }, Directory.GetFiles(other).Select(Path.GetFileName).OrderBy(name => name));
			}
		}

		[Fact]
		public void TheSearchBoxFiltersKeepsHistoryHonoursCaseOffersWordsAndFollowsTheClipboard()
		{
			var (library, media, grid, folder) = ShowMedia();
			using (library)
			using (media)
			try
			{
				var search = LibraryTests.Field<StretchComboBox>(media, "searchText");
				var status = LibraryTests.Field<LinkLabel>(media, "statusLabel");
				search.Text = "b.mp4";
				// A text left unchanged for typingDelay goes into the history.
				WaitFor(() => grid.Visible && grid.RowCount == 1 && search.Items.Count == 1);
				// Matching ignores case at first, so "C.MP4" finds c.mp4. Once the case button is
				// pressed, nothing matches and the grid hides.
				search.Text = "C.MP4";
				WaitFor(() => search.Items.Count == 2 && Names(grid).SequenceEqual(new[] { "c" }));
				LibraryTests.Field<ToolStripButton>(media, "caseSensitiveButton").PerformClick();
				WaitFor(() => !grid.Visible);

				// Chosen from the drop-down, then one step back in the history.
				search.SelectedIndex = 0;
				Press(media, Keys.Alt | Keys.Left);
				Assert.Equal("b.mp4", search.Text);
				WaitFor(() => grid.Visible && Names(grid).SequenceEqual(new[] { "b" }));
				// The step goes to the top of the history, and forward leads back from there.
				WaitFor(() => search.Items.Count == 3);
				Press(media, Keys.Alt | Keys.Right);
				Assert.Equal("C.MP4", search.Text);

				// Words of three letters or more become links; "media" is in every path.
				search.Text = "zzz media";
				// Both words have at least three letters and become links. "zzz" matches nothing,
				// which hides the grid. Clicking the second link searches for "media" alone, and
				// that matches all three files even with case sensitivity on.
				WaitFor(() => !grid.Visible && status.Links.Count == 2);
				typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(status, new object[] { new LinkLabelLinkClickedEventArgs(status.Links[1], MouseButtons.Left) });
				WaitFor(() => search.Text == "media" && grid.Visible && grid.RowCount == 3);

				// "before" is set before the clipboard search is switched on, so only the later
				// text counts. That text is trimmed and cut to its first line, leaving "c.mp4".
				Clipboard.SetText("before");
				LibraryTests.Field<ToolStripButton>(media, "clipboardSearchButton").Checked = true;
				Clipboard.SetText("  c.mp4\r\nsecond line");
				WaitFor(() => search.Text == "c.mp4" && Names(grid).SequenceEqual(new[] { "c" }));
			}
			finally
			{
				// Pressing the case button and turning on the clipboard search change these
				// settings, so they are put back for later tests.
				Settings.Default.caseSensitive = false;
				Settings.Default.clipboardSearch = false;
			}
		}
	}
}
