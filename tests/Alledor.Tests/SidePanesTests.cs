/*
 * Drives the pane forms for properties, aggregation, saved searches, words, thumbnails and
 * preferences, and the AutoSizeListView they share. Each case shows a form and polls its later
 * work through SummaryTests.WaitFor. It then checks what the form lists and the text its
 * FilterActivate event raises. Most cases read one lazily built catalogue of two generated files,
 * so its rows and thumbnail folders are shared across tests. A test that changes a tag or a
 * setting puts it back before it ends. Key presses, drawing and item activation are simulated by
 * calling the controls' non-public handlers through reflection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Alledor.Properties;
using Xunit;

namespace Alledor.Tests
{
	public class SidePanesTests
	{
		/// <summary>Two tagged files: "Alpha Beta" (Rock;Pop) and "Beta Gamma" (Pop).</summary>
		private static readonly Lazy<DataTable> catalogue = new Lazy<DataTable>(() =>
		{
			// Built once, on first use. Both files come from ffmpeg's lavfi test sources and are
			// three seconds long, differing only in their title and genre metadata.
			var dir = TestWorkspace.NewFolder("panes");
			var root = Database.Create(null).RootTable;
			const string media = "-f lavfi -i testsrc=duration=3 -f lavfi -i sine=duration=3 -shortest";
			// "Rock;Pop" is one stored genre value that holds two tags. The aggregation test
			// counts them separately, which gives Pop=2 and Rock=1 across the two files.
			SummaryTests.AddFile(root, TestWorkspace.MakeMedia(dir, "a1.mp4", media + " -metadata title=\"Alpha Beta\" -metadata genre=\"Rock;Pop\""));
			SummaryTests.AddFile(root, TestWorkspace.MakeMedia(dir, "b2.mp4", media + " -metadata title=\"Beta Gamma\" -metadata genre=Pop"));
			return root;
		});

		/// <summary>
		/// Depth-first search that returns the first control of type T, and with the given Name if
		/// one is passed. A child's own descendants are searched before its next sibling, and null
		/// is returned when nothing matches.
		/// </summary>
		private static T Find<T>(Control parent, string name = null) where T : Control
		{
			foreach (Control child in parent.Controls)
			{
				if (child is T found && (name == null || child.Name == name)) return found;
				if (Find<T>(child, name) is T inner) return inner;
			}
			return null;
		}

		/// <summary>
		/// Finds a non-public instance method whose only parameter has exactly e's runtime type, so
		/// an overload such as OnKeyDown(KeyEventArgs) is chosen by the argument. If none exists,
		/// GetMethod returns null and the call throws.
		/// </summary>
		private static void Invoke(Control control, string method, EventArgs e)
		{
			control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
		}

		[Fact]
		public void PropertiesListTheFileByGroupAndSearchAValue()
		{
			var row = catalogue.Value.Rows[0];
			using (var form = new PropertiesForm())
			{
				string filter = null;
				form.FilterActivate += (sender, e) => filter = e.Text;
				form.Show();
				// The row is handed over as the event's contents, which is how the pane learns
				// which file to show.
				form.SetContent(null, new DataRowsEventArgs(new[] { row }));
				var list = Find<AutoSizeListView>(form);
				// The list is filled after SetContent returns, so the test polls until it is
				// visible and has items.
				SummaryTests.WaitFor(() => list.Visible && list.Items.Count > 0);

				// Groups run from the file to the format and then one group per stream, numbered
				// from 0 within its kind.
				Assert.Equal(new[] { "file", "format", "video.0", "audio.0" }, list.Groups.Cast<ListViewGroup>().Select(group => group.Header));
				// Items are keyed by their full dotted path. The first column shows the key
				// without its group prefix, with a label in brackets.
				var title = list.Items["format.tags.title"];
				Assert.Equal(new[] { "tags.title (タイトル)", "Alpha Beta", "format" }, new[] { title.Text, title.SubItems[1].Text, title.Group.Header });

				// The search box is a ToolStrip item that hosts a control, and the hosted control
				// must span the item's whole width.
				var search = Find<ToolStrip>(form).Items.OfType<StretchTextBox>().Single();
				Assert.Equal(search.Width, search.Control.Width);
				// Searching for the bracketed label alone leaves only the title item.
				search.Text = "タイトル";
				SummaryTests.WaitFor(() => list.Items.Count == 1);
				list.Items[0].Selected = true;
				list.ContextMenuStrip.Show(list, Point.Empty);
				// The last entry of the item menu raises FilterActivate with a key=value search
				// built from the item's full key and its value.
				list.ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick();
				Assert.Equal("format.tags.title=Alpha Beta", filter);
			}
		}

		[Fact]
		public void PropertiesRestoreTheSavedColumnOrder()
		{
			// Settings.Default is shared by every test, so the stored order is saved here and
			// restored in finally.
			string saved = Settings.Default.propertiesColumnIndices;
			// The setting holds each column's display index, comma separated, so "1, 0" swaps the
			// two columns.
			Settings.Default.propertiesColumnIndices = "1, 0";
			try
			{
				using (var form = new PropertiesForm())
				{
					form.Show();
					var columns = Find<AutoSizeListView>(form).Columns.Cast<ColumnHeader>();
					Assert.Equal(new[] { 1, 0 }, columns.Select(column => column.DisplayIndex));
				}
			}
			finally
			{
				Settings.Default.propertiesColumnIndices = saved;
			}
		}

		[Fact]
		public void AutoSizeListViewUpdateShowsTheListAndFillsTheWidth()
		{
			using (var form = new Form { ClientSize = new Size(300, 200) })
			{
				// Starts hidden so the test can check that Update makes the list visible.
				var list = new AutoSizeListView { Dock = DockStyle.Fill, View = View.Details, Visible = false };
				list.Columns.Add("name", 100);
				list.Columns.Add("value", 50);
				form.Controls.Add(list);
				form.Show();
				list.AutoSizeColumns = true;
				var group = new ListViewGroup("file");
				// Update takes the groups and the items together and attaches each item to the
				// group it was created with.
				list.Update(new[] { group }, new[] { new ListViewItem("size", group) });
				Assert.True(list.Visible);
				Assert.Same(group, list.Items[0].Group);

				// At both widths the columns must together fill the client width exactly. They
				// must also keep the 100:50 ratio they were added with, within 1.9 to 2.1.
				foreach (int width in new[] { 300, 450 })
				{
					form.ClientSize = new Size(width, 200);
					// Lets the resize messages be handled before the widths are read.
					Application.DoEvents();
					var widths = list.Columns.Cast<ColumnHeader>().Select(column => column.Width).ToArray();
					Assert.Equal(list.ClientSize.Width, widths.Sum());
					Assert.InRange(widths[0] / (double)widths[1], 1.9, 2.1);
				}
			}
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void RightClickOnTheHeaderAsksForTheHeaderMenuInsteadOfTheItemMenu(bool onHeader)
		{
			using (var list = new AutoSizeListView { View = View.Details, ContextMenuStrip = new ContextMenuStrip() })
			{
				Point? location = null;
				bool itemMenu = false;
				list.HeaderContextMenuStripNeeded += (sender, e) => location = e.Location;
				list.ContextMenuStrip.Items.Add("Copy");
				list.ContextMenuStrip.Opening += (sender, e) => itemMenu = true;
				list.CreateControl();

				// On Windows the header is a native child window, which FromHandle does not know.
				var header = onHeader ? new IntPtr(1) : list.Handle;
				// The third argument names the window that was clicked: a handle other than the
				// list's own counts as the header. The last argument packs y into the high word
				// and x into the low word. So 300 << 16 combined with -5 masked to 0xFFFB must
				// come back as Point(-5, 300), with x sign-extended.
				var m = Message.Create(list.Handle, 0x007B, header, new IntPtr((300 << 16) | (-5 & 0xFFFF)));
				// WndProc is called directly, so no real native header window is needed.
				typeof(AutoSizeListView).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new object[] { m });
				// Closes the item menu if the non-header case opened it.
				list.ContextMenuStrip.Close();

				Assert.Equal(onHeader ? new Point(-5, 300) : (Point?)null, location);
				// Exactly one menu is requested: the header event on the header, or the item
				// menu's Opening anywhere else.
				Assert.Equal(!onHeader, itemMenu);
			}
		}

		[Fact]
		public void AggregationCountsSplitTagsAndAClickFiltersTheList()
		{
			var root = catalogue.Value;
			using (var form = new AggregationForm())
			{
				string filter = null;
				form.FilterActivate += (sender, e) => filter = e.Text;
				// A column of a table the catalogue does not have gets a box of its own.
				Settings.Default.aggregationColumns.Add("bogus.thing");
				// The extra column is removed again in finally, yet the assertion below shows that
				// Init had already given it a box.
				try { form.Init(root.DataSet.Tables); }
				finally { Settings.Default.aggregationColumns.Remove("bogus.thing"); }
				form.Show();
				Assert.Single(form.Controls.Find("bogus.thing", true));
				// The genre list sits inside the box whose control is named after the column, so
				// the search starts from that control's parent.
				var genres = Find<ScrollableListBox>(form.Controls.Find("format.tags.genre", true)[0].Parent);
				SummaryTests.WaitFor(() => genres.Visible && genres.Items.Count == 2);

				// Each item pairs a tag with the number of files that carry it, and the "Rock;Pop"
				// value counts once for each tag.
				Assert.Equal(new[] { "Pop=2", "Rock=1" }, genres.Items.Cast<KeyValuePair<string, int>>().Select(item => $"{item.Key}={item.Value}"));
				genres.SelectedIndex = 1;
				// Index 1 is Rock. Enter raises the column=value text with a trailing semicolon,
				// and Filter resolves it to a1.mp4 alone, not to b2.mp4, whose genre is plain Pop.
				Invoke(genres, "OnKeyDown", new KeyEventArgs(Keys.Enter));
				Assert.Equal("format.tags.genre=Rock;", filter);
				Assert.Equal("a1.mp4", Path.GetFileName(new Filter(root, false).Apply(filter).Single().Field<string>("path")));

				// Reset layout creates the box's handle again under Mono; a tag change is still counted once.
				typeof(Control).GetMethod("RecreateHandle", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(genres.Parent, null);
				// Picks b2.mp4's plain "Pop" row in the child table that holds the genre column
				// and makes it Rock. The counts then become Pop=1 (from a1) and Rock=2.
				var tags = root.DataSet.Tables[DataRelationTracer.GetTableName("format.tags.genre")].Select("genre = 'Pop'").Single();
				tags["genre"] = "Rock";
				tags.AcceptChanges();
				// The recount comes after AcceptChanges, so the test polls until Rock has more
				// than one file.
				SummaryTests.WaitFor(() => genres.Items.Cast<KeyValuePair<string, int>>().Any(item => item.Key == "Rock" && item.Value > 1));
				Assert.Equal(new[] { "Pop=1", "Rock=2" }, genres.Items.Cast<KeyValuePair<string, int>>().Select(item => $"{item.Key}={item.Value}"));
				// Put back because the catalogue is shared with the other tests in this class.
				tags["genre"] = "Pop";
				tags.AcceptChanges();
			}
		}

		[Fact]
		public void SearchFiltersListTheSavedSearchesAndRunOne()
		{
			using (var form = new SearchFiltersForm())
			{
				form.Show();
				var tree = Find<TreeView>(form);
				// One root node per saved search in the settings. Activating the first node must
				// raise FilterActivate with exactly its node text.
				Assert.Equal(Settings.Default.searchFilters.Count, tree.Nodes.Count);
				Assert.Equal("幅>=1920", tree.Nodes[0].Text);
				Assert.Equal("幅>=1920", SummaryTests.Activate(tree, tree.Nodes[0], handler => form.FilterActivate += handler));
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void WordsCountTheWordsOfTheSelectedFilesAndSearchOne(bool strict)
		{
			var root = catalogue.Value;
			// Set through the settings indexer by name and reset to false in finally, so later
			// tests see the loose mode.
			Settings.Default["wordsStrictfilter"] = strict;
			using (var form = new WordsForm())
			try
			{
				string filter = null;
				form.FilterActivate += (sender, e) => filter = e.Text;
				form.Init(root.DataSet.Relations);
				// Before the pane has the focus, which keeps its list.
				form.SetContents(null, new DataRowsEventArgs(root.Rows.Cast<DataRow>().ToList()));
				form.Show();
				var words = Find<CountListBox>(form);
				// The two titles give three distinct words. Beta appears in both files, so it has
				// count 2 and is listed first.
				SummaryTests.WaitFor(() => words.Visible && words.Items.Count == 3);
				Assert.Equal(new KeyValuePair<string, int>("Beta", 2), words.Items[0]);

				// Text between slashes is taken as a pattern. /^g/ leaves only Gamma, so the match
				// here ignores case.
				Find<ToolStrip>(form).Items.OfType<StretchComboBox>().Single().Text = "/^g/";
				SummaryTests.WaitFor(() => words.Items.Count == 1);
				words.SelectedIndex = 0;
				Invoke(words, "OnKeyDown", new KeyEventArgs(Keys.Enter));
				// The strict filter takes the word at the end of "Beta Gamma" as a whole word.
				Assert.True(strict || filter == "Gamma", filter);
				// In either mode the filter must select b2.mp4 alone.
				Assert.Equal("b2.mp4", Path.GetFileName(new Filter(root, false).Apply(filter).Single().Field<string>("path")));
			}
			finally
			{
				Settings.Default["wordsStrictfilter"] = false;
			}
		}

		/// <summary>How many colours a line across the middle of the tile has on the screen.</summary>
		private static int ColoursAcross(Control control, Rectangle tile)
		{
			// Copies one screen row through the tile's vertical middle, so the form must be on
			// screen and not covered by other windows.
			using (var shot = new Bitmap(tile.Width, 1))
			{
				using (var graphics = Graphics.FromImage(shot))
				{
					graphics.CopyFromScreen(control.PointToScreen(new Point(tile.X, tile.Y + tile.Height / 2)), Point.Empty, shot.Size);
				}
				return Enumerable.Range(0, shot.Width).Select(x => shot.GetPixel(x, 0)).Distinct().Count();
			}
		}

		[Fact]
		public void ThumbnailsShowTheFramesAndPlayFromTheChosenTime()
		{
			// As Program.Main does; Mono lays out a list's tiles only with visual styles on.
			Application.EnableVisualStyles();
			var root = catalogue.Value;
			var row = root.Rows[1];
			// player.sh writes its arguments into played.txt, so the playback command line can be
			// read back. played.txt is deleted first, so its existence marks that something was
			// played.
			string path = row.Field<string>("path"), played = Path.Combine(TestWorkspace.Enter(), "played.txt"), player = Path.Combine(TestWorkspace.Enter(), "player.sh");
			File.WriteAllText(player, $"#!/bin/sh\necho \"$@\" > \"{played}\"\n");
			System.Diagnostics.Process.Start("chmod", $"+x \"{player}\"").WaitForExit();
			File.Delete(played);
			// These three settings are changed below and restored in finally.
			var (playbackApp, thumbTraditional, thumbCount) = (Settings.Default.playbackApp, Settings.Default.thumbTraditional, Settings.Default.thumbCount);
			using (var form = new ThumbnailsForm { StartPosition = FormStartPosition.Manual, Location = Point.Empty })
			{
				try
				{
					DataRow reading = null;
					form.ReadingNeeded += (sender, e) => reading = e.Row;
					form.Show();
					form.SetContent(null, new DataRowsEventArgs(new[] { row }));
					// SetContent raises ReadingNeeded for the row before it returns.
					Assert.Same(row, reading);
					// Mono may draw a tile before the list has thumbnails: it draws nothing.
					var list = Find<ThumbnailsListView>(form);
					using (var graphics = list.CreateGraphics())
					{
						// Draws the first tile by hand before any images exist; the test only
						// needs this not to throw.
						Invoke(list, "OnDrawItem", new DrawListViewItemEventArgs(graphics, list.Items[0], list.Items[0].Bounds, 0, 0));
					}

					// The media list reads the frames with ffmpeg and adds the row.
					Settings.Default.thumbTraditional = true;
					// Reads the frames directly and commits them to the thumbnails child table
					// with AcceptChangesEx, after which the view loads them.
					int id = row.Field<int>("id");
					double duration = row.GetData<double?>("format.duration").Value;
					var thumbnails = Thumbnails.Read(path, id, duration, out _);
					root.ChildRelations["thumbnails"].ChildTable.AddRow(id, thumbnails).AcceptChangesEx();
					// images is the view's private array. This same object is polled, locked and
					// written to below.
					var images = (Image[])typeof(ThumbnailsListView).GetField("images", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(list);
					SummaryTests.WaitFor(() => list.Visible && images.All(image => image != null));
					// There is one tile per configured thumbCount.
					Assert.Equal(Settings.Default.thumbCount, list.Items.Count);
					// Each tile shows its frame, and a tile without one (ffmpeg finds none at the very end) a
					// blank placeholder, which has a few colours only.
					int frames = Directory.GetFiles(Path.Combine(Thumbnails.ThumbDirectoryInfo.FullName, id.ToString()), "*.jpg").Length;
					// A tile counts as showing a frame when more than 8 colours cross its middle.
					// Only tiles whose index is below the number of JPEG files in this file's
					// thumbnail folder may do so.
					SummaryTests.WaitFor(() => list.Items.Cast<ListViewItem>().Select(item => ColoursAcross(list, new Rectangle(item.Position, list.TileSize)) > 8)
						.SequenceEqual(images.Select((image, i) => i < frames)));

					// Mono raises ItemActivate for a double-click beside the tiles too; that plays nothing.
					Settings.Default.playbackApp = player;
					// No tile is selected yet, so played.txt must not appear.
					Invoke(list, "OnItemActivate", EventArgs.Empty);
					Assert.False(File.Exists(played));

					// libgdiplus writes no EXIF into a JPEG, so the frame times that Thumbnails.Read puts in the
					// image description do not come back here: the second frame gets its time by hand.
					images[1].Tag = duration / images.Length;
					list.Items[1].Selected = true;
					Invoke(list, "OnItemActivate", EventArgs.Empty);
					SummaryTests.WaitFor(() => File.Exists(played) && new FileInfo(played).Length > 0);
					// The script echoes "--start-time=" followed by the tag, a space and the path.
					// For example, with a three-second file and 10 images the tag would be about
					// 0.3.
					Assert.Equal($"--start-time={images[1].Tag} {path}\n", File.ReadAllText(played));

					// The thumbnail count changes while another file's frames load: the tiles keep
					// the images they are given.
					var other = root.Rows[0];
					int otherId = other.Field<int>("id");
					root.ChildRelations["thumbnails"].ChildTable.AddRow(otherId, Thumbnails.Read(other.Field<string>("path"), otherId, other.GetData<double?>("format.duration").Value, out _)).AcceptChangesEx();
					// The load waits on the images' lock, held here, before it frees the first image it
					// replaces.
					System.Threading.Tasks.Task loading;
					// first is kept so the test can see when the load has replaced slot 0.
					var first = images[0];
					// While the lock is held, the load replaces images[0] and then blocks before
					// freeing the old image. thumbCount is shrunk by one in that window.
					lock (images.SyncRoot)
					{
						form.SetContent(null, new DataRowsEventArgs(new[] { other }));
						// updatingTask is the view's private load task, captured while it is still
						// running.
						loading = LibraryTests.Field<System.Threading.Tasks.Task>(list, "updatingTask");
						SummaryTests.WaitFor(() => images[0] != first);
						Settings.Default.thumbCount = images.Length - 1;
					}
					// Releasing the lock lets the load finish. The array is read again because the
					// view may now hold a new one.
					SummaryTests.WaitFor(() => loading.IsCompleted);
					var shown = LibraryTests.Field<Image[]>(list, "images");
					// Every remaining image must still be usable, with a positive width.
					Assert.All(shown.Where(image => image != null), image => Assert.True(image.Width > 0));
					// Other tests count this file's thumbnails as EMPTY by its folder.
					Directory.Delete(Path.Combine(Thumbnails.ThumbDirectoryInfo.FullName, otherId.ToString()), true);
				}
				finally
				{
					(Settings.Default.playbackApp, Settings.Default.thumbTraditional, Settings.Default.thumbCount) = (playbackApp, thumbTraditional, thumbCount);
				}
			}
		}

		[Fact]
		public void PreferencesApplyChangesTheSettings()
		{
			var settings = Settings.Default;
			var (fileTypes, thumbCount) = (settings.fileTypes, settings.thumbCount);
			try
			{
				using (var owner = new Form())
				using (var form = new PreferencesForm())
				{
					owner.Show();
					// Shown with an owner, then messages are pumped so the dialog is laid out
					// before its controls are edited.
					form.Show(owner);
					SummaryTests.WaitFor(() => form.Visible);
					Application.DoEvents();
					Find<TextBox>(form, "fileTypesText").Text = "mp4 .mkv";
					Find<NumericUpDown>(form, "thumbCountNumber").Value = 12;
					Find<Button>(form, "applyButton").PerformClick();
					// Apply normalises the file types: each gets a leading dot and they are joined
					// with ", ", so "mp4 .mkv" becomes ".mp4, .mkv".
					Assert.Equal((".mp4, .mkv", 12), (settings.fileTypes, settings.thumbCount));
				}
			}
			finally
			{
				(settings.fileTypes, settings.thumbCount) = (fileTypes, thumbCount);
			}
		}
	}
}
