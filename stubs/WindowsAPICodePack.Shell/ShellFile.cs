// Stands in for Microsoft.WindowsAPICodePack.Shell.ShellFile of the Microsoft.WindowsAPICodePack
// package: only FromFilePath and Properties.
using System;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;

namespace Microsoft.WindowsAPICodePack.Shell
{
	public class ShellFile : IDisposable
	{
		private readonly string path;

		private ShellFile(string path)
		{
			this.path = path;
		}

		public static ShellFile FromFilePath(string path)
		{
			return new ShellFile(path);
		}

		public ShellProperties Properties => new ShellProperties(path);

		public void Dispose()
		{
		}
	}
}
