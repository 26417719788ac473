using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the process's current directory, which the program resolves db, thumb,
// user.config and the ffmpeg folder against, so they run one at a time, all on one thread: Mono's
// WindowsFormsSynchronizationContext posts every await's continuation to the first thread that
// used Windows Forms, and only that thread's DoEvents runs them.
[assembly: CollectionBehavior(MaxParallelThreads = 1)]

namespace Alledor.Tests
{
	/// <summary>
	/// A working folder laid out as the program expects it: the current directory, with an
	/// <c>ffmpeg</c> folder pointing at the machine's ffprobe and ffmpeg, and media files made
	/// with ffmpeg's lavfi sources.
	/// </summary>
	internal static class TestWorkspace
	{
		private static readonly Lazy<string> folder = new Lazy<string>(() =>
		{
			var path = Path.Combine(Path.GetTempPath(), "alledor-tests-" + Process.GetCurrentProcess().Id);
			Directory.CreateDirectory(path);
			Run("ln", $"-sfn \"{Path.GetDirectoryName(Which("ffprobe"))}\" \"{Path.Combine(path, "ffmpeg")}\"");
			return path;
		});

		/// <summary>Makes the working folder the current directory and returns it.</summary>
		public static string Enter()
		{
			Environment.CurrentDirectory = folder.Value;
			return folder.Value;
		}

		/// <summary>A new empty folder inside the working folder.</summary>
		public static string NewFolder(string name)
		{
			var path = Path.Combine(Enter(), name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Directory.CreateDirectory(path);
			return path;
		}

		/// <summary>
		/// Makes a media file with ffmpeg, for example
		/// <c>MakeMedia(dir, "a.mp4", "-f lavfi -i testsrc=duration=3 -f lavfi -i sine=duration=3 -shortest")</c>.
		/// </summary>
		public static string MakeMedia(string directory, string fileName, string inputsAndOptions)
		{
			var path = Path.Combine(directory, fileName);
			Run(Which("ffmpeg"), $"-v error -y {inputsAndOptions} \"{path}\"");
			return path;
		}

		private static string Which(string tool)
		{
			foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "/usr/bin").Split(Path.PathSeparator))
			{
				var path = Path.Combine(dir, tool);
				if (File.Exists(path)) return path;
			}
			throw new FileNotFoundException(tool);
		}

		private static void Run(string fileName, string arguments)
		{
			var info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardError = true };
			using (var process = Process.Start(info))
			{
				var error = process.StandardError.ReadToEnd();
				process.WaitForExit();
				if (process.ExitCode != 0) throw new InvalidOperationException($"{fileName} {arguments}: {error}");
			}
		}
	}
}
