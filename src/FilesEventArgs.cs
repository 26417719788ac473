/*
 * Carries the paths from PathsEventArgs together with a set of file extensions, both supplied by
 * whoever raises the event.
 */
using System.Collections.Generic;

namespace Alledor
{
	#region Аргументы событий
	internal class FilesEventArgs : PathsEventArgs
	{
		private readonly IEnumerable<string> extensions;

		public IEnumerable<string> Extensions
		{
			get { return extensions; }
		}

		public FilesEventArgs(IReadOnlyList<string> paths, IEnumerable<string> extensions) : base(paths)
		{
			this.extensions = extensions;
		}
	}
	#endregion
}
