/*
 * Checks how the rows of a probed catalogue are read by dotted full names such as
 * "video.0.codec_name", and how those reads interact with writes under ConcurrentDataSet's
 * locking. All tests share one lazily built catalogue that holds a single video-only file. A value
 * that one test writes, such as codec_name or size, therefore stays in the row for later tests.
 * One test follows names that break at each step of tracing. Another reads from inside a write's
 * own change event. The last blocks a writer inside its event so that a reader times out.
 */
using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Alledor.Tests
{
	public class ConcurrentDataRowTests
	{
		/// <summary>A catalogue holding one probed video-only file.</summary>
		private static readonly Lazy<DataRow> videoOnly = new Lazy<DataRow>(() =>
			MediaFileTests.AddFile(MediaFileTests.NewDatabase().RootTable,
				TestWorkspace.MakeMedia(TestWorkspace.NewFolder("rows"), "v.mp4", "-f lavfi -i testsrc=duration=1")));

		/// <summary>
		/// Besides the marked cases, "thumbnails" names a related table for which this catalogue
		/// adds no row, so tracing it also finds nothing.
		/// </summary>
		[Theory]
		[InlineData("audio.0.channels")] // no child row
		[InlineData("video.1.width")] // no second stream
		[InlineData("format.nosuch")] // no column yet
		[InlineData("nosuch.width")] // no relation
		[InlineData("error")] // not a column
		[InlineData("thumbnails")]
		public void NamesThatTraceToNothingReadAsNull(string fullName)
		{
			var root = videoOnly.Value;
			Assert.Null(root.GetData<object>(fullName));
			Assert.False(root.Exists(fullName));
			Assert.Equal(string.Empty, root.GetColumnErrorEx(fullName));
			// A tracer built once from the relations must give the same null as the overload that
			// takes the name as a string.
			Assert.Null(root.GetData<object>(DataColumnTracer.Create(root.Table.DataSet.Relations, fullName)));
		}

		[Fact]
		public void ATableEventReadsAgainInsideTheWrite()
		{
			var root = videoOnly.Value;
			var video = root.GetChildRow("video");
			string read = null;
			// The handler runs while SetData is still writing. The read through the root must
			// neither block on that write nor miss the new value "x".
			DataRowChangeEventHandler handler = (sender, e) => read = root.GetData<string>("video.0.codec_name");
			video.Table.RowChanged += handler;
			try
			{
				video.SetData(video.Table.Columns["codec_name"], "x");
			}
			finally
			{
				video.Table.RowChanged -= handler;
			}
			Assert.Equal("x", read);
		}

		[Fact]
		public void AReaderWaitsForAWriterThenTimesOut()
		{
			var root = videoOnly.Value;
			using (var entered = new ManualResetEventSlim())
			using (var release = new ManualResetEventSlim())
			{
				// The handler keeps the writer inside its change event, and so holding the write
				// lock, until release is set.
				DataRowChangeEventHandler hold = (sender, e) => { entered.Set(); release.Wait(); };
				root.Table.RowChanged += hold;
				var writer = Task.Run(() => root.SetData(root.Table.Columns["size"], 5L));
				try
				{
					// Waiting on entered makes sure the writer already holds the lock before the
					// read is tried. Otherwise the read could succeed first.
					entered.Wait();
					var ex = Assert.Throws<TimeoutException>(() => root.GetData<string>("path"));
					Assert.Equal(string.Format(Properties.Resources.operationTimedOut, "GetData"), ex.Message);
					// Save's finally runs ExitRead after a timed-out EnterRead.
					Assert.Throws<TimeoutException>(() => ConcurrentDataSet.EnterRead(root.Table.DataSet));
					ConcurrentDataSet.ExitRead(root.Table.DataSet);
				}
				finally
				{
					root.Table.RowChanged -= hold;
					// The handler is removed before release is set, so later writes are not held.
					// Without the release, writer.Wait would never return.
					release.Set();
					writer.Wait();
				}
			}
		}
	}
}
