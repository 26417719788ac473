using System;
using System.IO;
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
			using (var owner = new Form())
			try
			{
				var row = MediaFileTests.AddFile(db.RootTable, path);
				row.SetRowError("file error");
				var format = row.GetChildRow("format");
				format.SetColumnErrorEx(format.Table.Columns["format_name"], "column error");
				// A file whose metadata is not read yet stays Added and is left out.
				db.RootTable.AddRow(null, unread, 1L, DateTime.Now, DateTime.Now, "b");
				db.Save(owner);
				var formatXml = Path.Combine("db", "format.xml");
				var fileXml = Path.Combine("db", "file.xml");
				var formatWritten = File.GetLastWriteTimeUtc(formatXml);
				var fileWritten = File.GetLastWriteTimeUtc(fileXml);
				Thread.Sleep(50);

				row.BeginEditEx();
				row.SetData("size", 7L);
				row.AcceptChangesEx();
				db.Save(owner);

				Assert.Equal(formatWritten, File.GetLastWriteTimeUtc(formatXml));
				Assert.NotEqual(fileWritten, File.GetLastWriteTimeUtc(fileXml));
				db.Dispose();

				var loaded = Database.Create(owner);
				var root = loaded.RootTable;
				Assert.Null(root.FindRow(unread));
				var found = root.FindRow(path);
				Assert.Equal(7L, found.GetData<long>("size"));
				Assert.Equal("Hello", found.GetData<string>("format.tags.title"));
				Assert.Equal("file error", found.GetRowError());
				Assert.Equal("column error", found.GetColumnErrorEx("format.format_name"));
				// New rows get fresh ids after a load.
				Assert.NotEqual(found.GetData<int>("id"), MediaFileTests.AddFile(root, unread).GetData<int>("id"));
			}
			finally
			{
				MediaFileTests.DeleteDb();
			}
		}

		[Fact]
		public void ADamagedDbFileIsReportedAndTheCatalogueStartsEmpty()
		{
			var db = MediaFileTests.NewDatabase();
			string caption = null;
			using (var owner = new Form())
			using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
			try
			{
				db.Save(owner);
				File.WriteAllText(Path.Combine("db", "format.xml"), "<media><format");
				// Closes the message box the load shows, keeping its caption.
				timer.Tick += (sender, e) =>
				{
					foreach (Form form in Application.OpenForms)
					{
						if (form.Visible && !(form is ProgressForm))
						{
							caption = form.Text;
							form.Close();
							break;
						}
					}
				};
				timer.Start();

				var loaded = Database.Create(owner);

				Assert.Equal(Properties.Resources.failedToLoadDatabase, caption);
				Assert.Equal(0, loaded.RootTable.Rows.Count);
				Assert.NotNull(loaded.RootTable.Columns["path"]);
			}
			finally
			{
				MediaFileTests.DeleteDb();
			}
		}
	}
}
