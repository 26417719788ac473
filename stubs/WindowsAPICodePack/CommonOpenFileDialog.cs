// Stands in for Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog of the
// Microsoft.WindowsAPICodePack package: a folder picker shows the Windows Forms folder dialog,
// which picks one folder, and a file picker shows the Windows Forms open file dialog.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public class CommonOpenFileDialog : IDisposable
	{
		private string[] fileNames = new string[0];

		public bool IsFolderPicker { get; set; }

		public bool Multiselect { get; set; }

		/// <summary>The folder shown when InitialDirectory is not set.</summary>
		public string DefaultDirectory { get; set; }

		public string InitialDirectory { get; set; }

		public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();

		public IEnumerable<string> FileNames => fileNames;

		public CommonFileDialogResult ShowDialog()
		{
			string directory = string.IsNullOrEmpty(InitialDirectory) ? DefaultDirectory : InitialDirectory;
			if (IsFolderPicker)
			{
				using (var dialog = new FolderBrowserDialog { SelectedPath = directory ?? string.Empty })
				{
					if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
					fileNames = new[] { dialog.SelectedPath };
				}
			}
			else
			{
				using (var dialog = new OpenFileDialog { Multiselect = Multiselect, InitialDirectory = directory ?? string.Empty })
				{
					dialog.Filter = string.Join("|", Filters.Select(x => x.ToFilterString()));
					if (dialog.ShowDialog() != DialogResult.OK) return CommonFileDialogResult.Cancel;
					fileNames = dialog.FileNames;
				}
			}
			return CommonFileDialogResult.Ok;
		}

		public void Dispose()
		{
		}
	}
}
