// Stands in for Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogFilter of the
// Microsoft.WindowsAPICodePack package.
using System.Linq;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public class CommonFileDialogFilter
	{
		private readonly string displayName;
		private readonly string[] extensions;

		/// <param name="extensionList">Extensions separated by commas or semicolons, such as ".exe" or "jpg, png".</param>
		public CommonFileDialogFilter(string rawDisplayName, string extensionList)
		{
			displayName = rawDisplayName;
			extensions = extensionList.Split(',', ';').Select(x => "*." + x.Trim().TrimStart('*', '.')).ToArray();
		}

		// The Windows Forms filter string: "Executable Files (*.exe)|*.exe".
		internal string ToFilterString()
		{
			string patterns = string.Join(";", extensions);
			return $"{displayName} ({string.Join(", ", extensions)})|{patterns}";
		}
	}
}
