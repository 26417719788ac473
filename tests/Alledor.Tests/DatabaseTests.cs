using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Alledor.Tests
{
	public class DatabaseTests
	{
		[Fact]
		public void SaveWritesChangedTablesAndCreateLoadsThemBackWithErrors()
		{
			var dir = TestWorkspace.NewFolder("database");
			var path = TestWorkspace.MakeMedia(dir, "a.mp4", "-f lavfi -i testsrc=duration=1 -metadata title=Hello");
			var unread = TestWorkspace.MakeMedia(dir, "b.mp4", "-f lavfi -i testsrc=duration=1");
			var db = MediaFileTests.NewDatabase();
			var captions = new List<string>();
			using (var owner = new Form())
			using (CloseDialogs(captions))
			try
			{
				var row = MediaFileTests.AddFile(db.RootTable, path);
				row.SetRowError("file error");
				var format = row.GetChildRow("format");
				format.SetColumnErrorEx(format.Table.Columns["format_name"], "column error");
				// A file whose metadata is not read yet stays Added and is left out.
				db.RootTable.AddRow(null, unread, 1L, DateTime.Now, DateTime.Now, "b");
				db.Save(owner);
				var formatXml = Path.Combine(MediaFileTests.Db.FullName, "format.xml");
				var fileXml = Path.Combine(MediaFileTests.Db.FullName, "file.xml");
				var formatWritten = File.GetLastWriteTimeUtc(formatXml);
				var fileWritten = File.GetLastWriteTimeUtc(fileXml);
				Thread.Sleep(50);

				row.BeginEditEx();
				row.SetData("size", 7L);
				row.AcceptChangesEx();
				db.Save(owner);

				Assert.Equal(formatWritten, File.GetLastWriteTimeUtc(formatXml));
				Assert.NotEqual(fileWritten, File.GetLastWriteTimeUtc(fileXml));

				// A save that cannot write throws once its dialog is closed, and the next save
				// writes the change.
				File.Delete(fileXml);
				Directory.CreateDirectory(fileXml);
				row.BeginEditEx();
				row.SetData("size", 8L);
				row.AcceptChangesEx();
				var error = Record.Exception(() => db.Save(owner));
				Assert.True(error is IOException || error is UnauthorizedAccessException, error?.ToString());
				Directory.Delete(fileXml);
				db.Save(owner);
				db.Dispose();

				var loaded = Database.Create(owner);
				var root = loaded.RootTable;
				Assert.Null(root.FindRow(unread));
				var found = root.FindRow(path);
				Assert.Equal(8L, found.GetData<long>("size"));
				Assert.Equal("Hello", found.GetData<string>("format.tags.title"));
				Assert.Equal("file error", found.GetRowError());
				Assert.Equal("column error", found.GetColumnErrorEx("format.format_name"));
				// New rows get fresh ids after a load.
				Assert.NotEqual(found.GetData<int>("id"), MediaFileTests.AddFile(root, unread).GetData<int>("id"));
				Assert.Empty(captions);
			}
			finally
			{
				MediaFileTests.DeleteDb();
			}
		}

		[Theory]
		[InlineData("format.xml", "<media><format")]
		[InlineData("file.xml", "<media><file id='0' path='/a'/><file id='1' path='/a'/></media>")]
		[InlineData("file_errors.xml", "<errors><file index='x'/></errors>")]
		public void ADamagedDbFileIsReportedAndTheCatalogueStartsEmpty(string fileName, string text)
		{
			var db = MediaFileTests.NewDatabase();
			var captions = new List<string>();
			using (var owner = new Form())
			using (CloseDialogs(captions))
			try
			{
				db.Save(owner);
				File.WriteAllText(Path.Combine(MediaFileTests.Db.FullName, fileName), text);

				var loaded = Database.Create(owner);

				Assert.Equal(new[] { Properties.Resources.failedToLoadDatabase }, captions);
				Assert.Equal(0, loaded.RootTable.Rows.Count);
				Assert.NotNull(loaded.RootTable.Columns["path"]);
			}
			finally
			{
				MediaFileTests.DeleteDb();
			}
		}

		[Fact]
		public void RegeneratingDeletesEveryThumbnailsRowAndFolder()
		{
			var database = MediaFileTests.NewDatabase();
			var thumbnails = database.RootTable.DataSet.Tables["thumbnails"];
			var folders = new[] { "/a.mp4", "/b.mp4" }.Select(path =>
			{
				int id = database.RootTable.AddRow(null, path, 1L, null, null, "x").GetData<int>("id");
				thumbnails.AddRow(id, null).AcceptChangesEx();
				return Thumbnails.ThumbDirectoryInfo.CreateSubdirectory(id.ToString());
			}).ToArray();
			var captions = new List<string>();
			using (var owner = new Form())
			using (CloseDialogs(captions))
			{
				database.DeleteThumbnails(owner);
			}

			Assert.Empty(thumbnails.Rows);
			Assert.All(folders, folder => Assert.False(Directory.Exists(folder.FullName)));
			Assert.Empty(captions);
		}

		/// <summary>
		/// While the returned timer lives, closes each message box the program shows and keeps its
		/// caption. Forms other tests left open are not modal and are passed over: Mono ignores their
		/// Close while a dialog is up. After 30 s a progress dialog is closed too, and its caption
		/// kept, so a dialog nobody closes fails the test instead of blocking the run.
		/// </summary>
		internal static IDisposable CloseDialogs(List<string> captions)
		{
			var deadline = DateTime.Now.AddSeconds(30);
			var timer = new System.Windows.Forms.Timer { Interval = 100 };
			timer.Tick += (sender, e) =>
			{
				foreach (var form in Application.OpenForms.Cast<Form>().Where(form => form.Modal && form.Visible).ToArray())
				{
					var progress = form as ProgressForm;
					if (progress == null || deadline < DateTime.Now)
					{
						captions.Add(form.Text);
						if (progress != null) progress.Close(); else form.Close();
					}
				}
			};
			timer.Start();
			return timer;
		}
	}
}
