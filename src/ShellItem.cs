/*
 * Creates a COM IShellItem from a path through SHCreateItemFromParsingName and exposes it until
 * disposal releases it.
 */
using System;

namespace Alledor {
internal class ShellItem : IDisposable {

	private static readonly Guid ShellItemGuid = typeof(IShellItem).GUID;

	private readonly IShellItem item;

	private bool disposed;

	public ShellItem(string path) {
		item = (IShellItem)NativeMethods.SHCreateItemFromParsingName(path, null, ShellItemGuid);
	}

	public IShellItem Item {
		get { return item; }
	}

	~ShellItem() {
		Dispose(false);
	}

	public void Dispose() {
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	protected virtual void Dispose(bool disposing) {
		if (disposed) {
			return;
		}

		// The flag is set before releasing, so a second Dispose call returns early; the finalizer
		// path only sets the flag.
		disposed = true;
		if (disposing) {
			System.Runtime.InteropServices.Marshal.FinalReleaseComObject(item);
		}
	}
}

} // namespace Alledor
