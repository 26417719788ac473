// Stands in for Microsoft.WindowsAPICodePack.Shell.PropertySystem.ShellPropertyWriter of the
// Microsoft.WindowsAPICodePack package. It writes the music and title properties the program uses
// into the media file's tag with TagLibSharp, and saves them on Dispose, as the original commits
// them when it is closed. A file that cannot be opened or saved gives a PropertySystemException
// whose inner exception carries the cause and its HRESULT; TagLibSharp's own errors (an unknown
// or damaged format) and an unknown property name pass through as they are.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
	public class ShellPropertyWriter : IDisposable
	{
		private readonly TagLib.File file;

		internal ShellPropertyWriter(string path)
		{
			file = Run(() => TagLib.File.Create(path), "Unable to open the file for writing.");
		}

		/// <param name="canonicalName">A shell property name such as "System.Title".</param>
		public void WriteProperty(string canonicalName, object value)
		{
			string text = value?.ToString() ?? string.Empty;
			// Multi-valued shell properties take their values separated by semicolons.
			string[] values = text.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
			TagLib.Tag tag = file.Tag;
			switch (canonicalName)
			{
				case "System.Title": tag.Title = text; break;
				case "System.Music.Artist": tag.Performers = values; break;
				case "System.Music.AlbumTitle": tag.Album = text; break;
				case "System.Music.AlbumArtist": tag.AlbumArtists = text.Length == 0 ? new string[0] : new[] { text }; break;
				case "System.Music.Genre": tag.Genres = values; break;
				case "System.Comment": tag.Comment = text; break;
				case "System.Music.Composer": tag.Composers = values; break;
				case "System.Music.TrackNumber": tag.Track = text.Length == 0 ? 0 : uint.Parse(text, CultureInfo.InvariantCulture); break;
				default: throw new ArgumentException("The property name is not known: " + canonicalName, nameof(canonicalName));
			}
		}

		public void Dispose()
		{
			try
			{
				Run(() => { file.Save(); return file; }, "Unable to save the properties.");
			}
			finally
			{
				file.Dispose();
			}
		}

		private static T Run<T>(Func<T> action, string message)
		{
			try
			{
				return action();
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
			{
				throw new PropertySystemException(message, e);
			}
		}
	}
}
