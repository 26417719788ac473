// Stands in for Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult of the
// Microsoft.WindowsAPICodePack package.
namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum CommonFileDialogResult
	{
		None = 0,
		Ok = 1,
		Cancel = 2,
	}
}
