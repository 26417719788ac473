// Stands in for Microsoft.WindowsAPICodePack.Shell.PropertySystem.ShellProperties of the
// Microsoft.WindowsAPICodePack package: only GetPropertyWriter.
using System;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem
{
	public class ShellProperties : IDisposable
	{
		private readonly string path;

		internal ShellProperties(string path)
		{
			this.path = path;
		}

		public ShellPropertyWriter GetPropertyWriter()
		{
			return new ShellPropertyWriter(path);
		}

		public void Dispose()
		{
		}
	}
}
