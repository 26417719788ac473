/*
 * Checks that MediaFile.WriteWithShell stores each supported tag key in a freshly made MP4, so
 * that MediaFile.Read reports it under the format tag of the same name. It also checks that a file
 * that is not media makes the writer return false with a reason. Each case makes its own file.
 */
using System.IO;
using Xunit;

namespace Alledor.Tests
{
	public class ShellWriterTests
	{
		private static string NewMp4() =>
			TestWorkspace.MakeMedia(TestWorkspace.NewFolder("shell"), "a.mp4", "-f lavfi -i testsrc=duration=1 -f lavfi -i sine=duration=1 -shortest");

		[Theory]
		[InlineData(" title", "title", "Title")]
		[InlineData(" artist", "artist", "Artist")]
		[InlineData(" album", "album", "Album")]
		[InlineData(" album_artist", "album_artist", "Album artist")]
		[InlineData(" genre", "genre", "Genre")]
		[InlineData(" comment", "comment", "Comment")]
		[InlineData(" composer", "composer", "Composer")]
		[InlineData(" track", "track", "7")]
		public void AShellKeyIsWrittenIntoTheFile(string key, string tag, string value)
		{
			var path = NewMp4();

			// The second argument is the file's current length in bytes. The key passed in has a
			// leading space, and the tag read back has none.
			Assert.True(MediaFile.WriteWithShell(path, new FileInfo(path).Length, new Metadata { [key] = value }, out var error), error);

			Assert.Equal(string.Empty, error);
			Assert.Equal(value, MediaFile.Read(path, out _).SelectSingleNode($"//format/tag[@key='{tag}']/@value")?.Value);
		}

		[Fact]
		public void AFileTheWriterCannotReadGivesTheReason()
		{
			var path = Path.Combine(TestWorkspace.NewFolder("shell"), "broken.mp4");
			File.WriteAllText(path, "not media");

			// 9 is the byte length of the text "not media" written above, which matches the length
			// the first test takes from FileInfo.
			Assert.False(MediaFile.WriteWithShell(path, 9, new Metadata { [" title"] = "x" }, out var error));
			Assert.NotEmpty(error);
		}
	}
}
