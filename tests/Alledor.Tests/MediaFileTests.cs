using System.Data;
using System.IO;
using System.Reflection;
using System.Xml;
using Xunit;

namespace Alledor.Tests
{
	public class MediaFileTests
	{
		/// <summary>A new, empty catalogue, as the program builds it when there is no db folder.</summary>
		internal static Database NewDatabase()
		{
			DeleteDb();
			return Database.Create(null);
		}

		/// <summary>
		/// The program's db folder. It is fixed against the current directory when Database is first
		/// used, which need not be the working folder a test entered.
		/// </summary>
		internal static DirectoryInfo Db => (DirectoryInfo)typeof(Database).GetField("dbDirectory", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

		/// <summary>Deletes the db folder, and refreshes the program's cached view of it.</summary>
		internal static void DeleteDb()
		{
			TestWorkspace.Enter();
			var db = Db;
			if (Directory.Exists(db.FullName)) Directory.Delete(db.FullName, true);
			db.Refresh();
		}

		/// <summary>Adds a file and reads it the way the media list does (AddFiles, then Read with ReadMode.FileNew).</summary>
		internal static DataRow AddFile(DataTable root, string path)
		{
			var file = new FileInfo(path);
			var row = root.AddRow(null, path, file.Length, file.CreationTime, file.LastWriteTime, Path.GetFileNameWithoutExtension(path));
			ReadMetadata(row);
			row.AcceptChangesEx();
			return row;
		}

		internal static bool ReadMetadata(DataRow row) =>
			(bool)typeof(MediaForm).GetMethod("ReadMetadata", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { row });

		[Fact]
		public void ReadingANewFileStoresFormatStreamsTagsAndDispositions()
		{
			var path = TestWorkspace.MakeMedia(TestWorkspace.NewFolder("probe"), "a.mp4",
				"-f lavfi -i testsrc=duration=2:size=320x240 -f lavfi -i sine=duration=2 -shortest -metadata title=Hello");
			var row = AddFile(NewDatabase().RootTable, path);

			Assert.InRange(row.GetData<double?>("format.duration").Value, 1.9, 2.2);
			Assert.Equal(320, row.GetData<object>("video.0.width"));
			Assert.Equal(1, row.GetData<object>("audio.0.channels"));
			Assert.Equal("Hello", row.GetData<string>("format.tags.title"));
			Assert.Equal("SoundHandler", row.GetData<string>("audio.0.tags.handler_name"));
			Assert.Equal("1", row.GetData<string>("video.0.disposition.default"));
			// The stream attribute "id" collides with the unique id column.
			Assert.Equal("0x1", row.GetData<string>("video.0.id_"));
			Assert.Equal(string.Empty, row.GetRowError());
		}

		[Fact]
		public void ProbeErrorsBecomeTheRowError()
		{
			var path = Path.Combine(TestWorkspace.NewFolder("probe"), "broken.mp4");
			File.WriteAllText(path, "not media");
			var row = AddFile(NewDatabase().RootTable, path);

			Assert.Contains("(PATH): Invalid data", row.GetRowError());
			Assert.Null(row.GetChildRow("format"));
		}

		[Fact]
		public void ReparseClearsErrorsAndNullsValuesMissingFromTheNewProbe()
		{
			var row = NewDatabase().RootTable.AddRow(null, "/x.mp4", 1L, null, null, "x");
			row.Parse(Probe("<stream codec_type='video' width='abc' codec_name='h264'/>", "<format duration='1.5' format_name='mp4'/>"));
			var video = row.GetChildRow("video");
			Assert.Equal(string.Format(Properties.Resources.typeMismatched, "abc"), video.GetColumnError("width"));

			row.Parse(Probe("<stream codec_type='video' width='640'/>", "<format format_name='mp4'/>"));

			Assert.Same(video, row.GetChildRow("video"));
			Assert.Equal(string.Empty, video.GetColumnError("width"));
			Assert.Equal(640, row.GetData<object>("video.0.width"));
			Assert.Null(row.GetData<string>("video.0.codec_name"));
			Assert.Null(row.GetData<double?>("format.duration"));
		}

		private static XmlDocument Probe(string stream, string format)
		{
			var document = new XmlDocument();
			document.LoadXml($"<ffprobe><streams>{stream}</streams>{format}</ffprobe>");
			return document;
		}
	}
}
