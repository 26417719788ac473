/*
 * Runs search texts through Filter against one catalogue of three files, built once and shared by
 * every case, and checks which files match. Apply turns the matching rows into the distinct file
 * names, sorted and joined with spaces, so an empty string means nothing matched. The first theory
 * covers the syntax: presence and error tests, EMPTY, comparisons of dates and numbers, regular
 * expressions, separator lists, wildcards, keywords and full search. The second theory checks that
 * malformed texts throw ArgumentException with the message formatted from the matching resource
 * string.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace Alledor.Tests
{
	public class FilterTests
	{
		/// <summary>
		/// a.mp4: video 320x240 + aac audio, 2 s, title "Live at Home", genre "Pop;Rock", with a
		/// thumbnails row; b.mkv: stereo flac audio only, 1 s, genre "Rocky", no title; c.txt: not media.
		/// </summary>
		private static readonly Lazy<DataTable> catalogue = new Lazy<DataTable>(() =>
		{
			var dir = TestWorkspace.NewFolder("filter");
			var root = MediaFileTests.NewDatabase().RootTable;
			var a = MediaFileTests.AddFile(root, TestWorkspace.MakeMedia(dir, "a.mp4",
				"-f lavfi -i testsrc=duration=2:size=320x240 -f lavfi -i sine=duration=2 -shortest -metadata title=\"Live at Home\" -metadata genre=Pop;Rock"));
			MediaFileTests.AddFile(root, TestWorkspace.MakeMedia(dir, "b.mkv", "-f lavfi -i sine=duration=1 -ac 2 -c:a flac -metadata genre=Rocky"));
			File.WriteAllText(Path.Combine(dir, "c.txt"), "not media");
			MediaFileTests.AddFile(root, Path.Combine(dir, "c.txt"));
			root.DataSet.Tables["thumbnails"].AddRow(a.GetData<int>("id"), Thumbnails.Empty).AcceptChangesEx();
			return root;
		});

		private static string Apply(string text)
		{
			// Matching ignores case, which is why "/^live/" finds the title "Live at Home".
			var rows = new Filter(catalogue.Value, caseSensitive: false).Apply(text).ToListEx();
			// Several rows can carry the same path, so the names are reduced with Distinct before
			// sorting.
			return string.Join(" ", rows.Select(row => Path.GetFileName(row.GetData<string>("path"))).Distinct().OrderBy(name => name));
		}

		/// <summary>
		/// Worked example from the genres: "Rock;" matches a.mp4's "Pop;Rock" but not b.mkv's
		/// "Rocky". "*Rock" finds only "Pop;Rock", and "Rock*" finds only "Rocky".
		/// "created&lt;2000/01/01" finds nothing because the files were just made. "再生時間" is the
		/// header the media grid shows for format.duration. "video.1.width" still matches a.mp4,
		/// which has one video stream.
		/// </summary>
		[Theory]
		// <table> PRESENT and <table> HAS ERRORS
		[InlineData("video PRESENT", "a.mp4")]
		[InlineData("audio.tags PRESENT", "a.mp4 b.mkv")]
		[InlineData("thumbnails PRESENT", "a.mp4")]
		[InlineData("file HAS ERRORS", "c.txt")]
		// EMPTY
		[InlineData("format.tags.title=EMPTY", "b.mkv")]
		[InlineData("format.tags.title != EMPTY", "a.mp4")]
		[InlineData("thumbnails.images=EMPTY", "a.mp4")]
		// dates and numbers, with the stream index ignored and an alias
		[InlineData("modified>=2000-01-01", "a.mp4 b.mkv c.txt")]
		[InlineData("created<2000/01/01 12:00:00", "")]
		[InlineData("format.duration<1.5", "b.mkv")]
		[InlineData("再生時間>=1.5", "a.mp4")]
		[InlineData("video.1.width==320", "a.mp4")]
		[InlineData("audio.channels<>1", "b.mkv")]
		// /regex/, separator lists and wildcards
		[InlineData("format.tags.title=/^live/", "a.mp4")]
		[InlineData("path!=/\\.mkv$/", "a.mp4 c.txt")]
		[InlineData("format.tags.genre=Rock;", "a.mp4")]
		[InlineData("format.tags.genre=*ock*", "a.mp4 b.mkv")]
		[InlineData("format.tags.genre=*Rock", "a.mp4")]
		[InlineData("format.tags.genre=Rock*", "b.mkv")]
		[InlineData("format.tags.genre=Rocky", "b.mkv")]
		[InlineData("format.tags.genre!=Rocky", "a.mp4")]
		// whole-text /regex/, keywords and full search
		[InlineData("/\\.(mkv|txt)$/", "b.mkv c.txt")]
		[InlineData("/home$/", "a.mp4")]
		[InlineData("live home", "a.mp4")]
		[InlineData("\"at home\"", "a.mp4")]
		[InlineData("flac", "")]
		[InlineData("?flac", "b.mkv")]
		[InlineData("", "a.mp4 b.mkv c.txt")]
		public void SearchTextSelectsFiles(string text, string expected)
		{
			Assert.Equal(expected, Apply(text));
		}

		[Theory]
		[InlineData("nosuch=1", "specifiedItemDoesNotExist", "nosuch")]
		[InlineData("nosuch PRESENT", "specifiedItemDoesNotExist", "nosuch")]
		[InlineData("video.0.error=x", "useInstead", "HAS ERRORS")]
		[InlineData("format.tags.title>EMPTY", "notCapableIn", "Above")]
		public void BadSearchTextGivesTheMessage(string text, string key, string argument)
		{
			var message = Properties.Resources.ResourceManager.GetString(key);
			// The notCapableIn message takes a second argument, the EMPTY keyword. The other keys
			// take only the name shown in the data.
			var expected = key == "notCapableIn" ? string.Format(message, argument, "EMPTY") : string.Format(message, argument);
			Assert.Equal(expected, Assert.Throws<ArgumentException>(() => Apply(text)).Message);
		}
	}
}
