/*
 * Opens, renames, copies, moves and deletes files for the interface, asking the user with dialogs
 * first and showing failures in message boxes owned by the given control. Copy, move and delete
 * collect IO and access errors per file, carry on with the rest, and then show all the messages
 * together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Alledor.Properties;

namespace Alledor
{
	/// <summary>
	/// ファイルとフォルダーの操作。失敗はここでメッセージ ボックスに出し、例外は投げません。
	/// カタログへの反映はライブラリの変更検出に任せます。
	/// </summary>
	internal static class FileManager
	{
		/// <summary>
		/// フォルダーを既定のアプリケーションで開きます。ファイルならそれがあるフォルダーを開きます。
		/// </summary>
		public static void OpenDirectory(FileSystemInfo target, Control owner)
		{
			// A FileInfo gives its containing folder; any other FileSystemInfo is opened itself.
			string directory = target is FileInfo file ? file.DirectoryName : target.FullName;
			if (!Directory.Exists(directory))
			{
				MessageBoxEx.Show(owner, string.Format(Resources.notFound, directory), Resources.failedToOpenDirectory, MessageBoxIcon.Error);
				return;
			}
			try
			{
				// The shell opens a folder with its file manager; the handle is not needed.
				using (Process.Start(NativeMethods.ShellOpen(directory)))
				{
				}
			}
			catch (Win32Exception e)
			{
				MessageBoxEx.Show(owner, e, Resources.failedToOpenDirectory);
			}
		}

		/// <summary>
		/// 新しい名前 (拡張子なし) を尋ねて、ファイル名を変えます。
		/// </summary>
		public static void RenameFile(string path, Control owner)
		{
			var file = new FileInfo(path);
			string name = Path.GetFileNameWithoutExtension(file.Name);
			using (var form = new TextLineForm(Resources.renameFile, name))
			{
				// TextLineForm takes its owner's font, so the owner is the window, not a pane.
				if (form.ShowDialog(owner.TopLevelControl) != DialogResult.OK || form.Content == name)
				{
					return;
				}
				// Rename reports failure through its return value, with the message in error.
				if (!MediaFile.Rename(file, form.Content, out string error))
				{
					MessageBoxEx.Show(owner, error, Resources.failedToRenameFile, MessageBoxIcon.Error);
				}
			}
		}

		/// <summary>
		/// 送り先のフォルダーを尋ねて、ファイルをコピーまたは移動します。同じ名前のファイルがあれば、
		/// 上書きするか (はい)、飛ばすか (いいえ)、やめるか (キャンセル) を尋ねます。
		/// </summary>
		public static void CopyOrMoveFile(IReadOnlyList<FileInfo> files, Control owner, bool isCopy)
		{
			string destination;
			using (var dialog = new FolderBrowserDialog())
			{
				dialog.Description = isCopy ? Resources.selectCopyDestination : Resources.selectMoveDestination;
				// Reading files[0] means the list must not be empty.
				dialog.SelectedPath = files[0].DirectoryName;
				if (dialog.ShowDialog(owner.TopLevelControl) != DialogResult.OK)
				{
					return;
				}
				destination = dialog.SelectedPath;
			}

			var errors = new List<string>();
			Cursor.Current = Cursors.WaitCursor;
			foreach (FileInfo file in files)
			{
				string newPath = Path.Combine(destination, file.Name);
				// A file copied or moved onto itself is left alone.
				if (string.Equals(newPath, file.FullName, StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				bool exists = File.Exists(newPath);
				if (exists)
				{
					DialogResult answer = MessageBoxEx.Show(owner, string.Format(Resources.overwriteFile, newPath), Resources.confirm, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
					if (answer == DialogResult.Cancel)
					{
						// Cancel stops before this file; files already handled stay copied or
						// moved.
						break;
					}
					if (answer == DialogResult.No)
					{
						continue;
					}
				}
				try
				{
					if (isCopy)
					{
						// Overwriting is allowed only when the user answered Yes.
						file.CopyTo(newPath, exists);
					}
					else
					{
						if (exists)
						{
							// FileInfo.MoveTo here has no overwrite option and throws if the
							// target exists, so the old file is deleted first.
							File.Delete(newPath);
						}
						file.MoveTo(newPath);
					}
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{
					errors.Add(e.Message);
				}
			}
			// The cursor is reset after the loop, before any error box is shown.
			Cursor.Current = Cursors.Default;

			if (0 < errors.Count)
			{
				// One message box lists every collected error.
				MessageBoxEx.Show(owner, errors, isCopy ? Resources.failedToCopyFile : Resources.failedToMoveFile, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// 確かめてから、ファイルを完全に削除します。
		/// </summary>
		public static void DeleteFile(IReadOnlyList<FileInfo> files, Control owner)
		{
			string message = string.Format(Resources.deleteFiles, files.Count);
			if (MessageBoxEx.Show(owner, message, Resources.confirm, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
			{
				return;
			}

			var errors = new List<string>();
			foreach (FileInfo file in files)
			{
				try
				{
					// FileInfo.Delete does not throw for a file that no longer exists, so such
					// files count as done.
					file.Delete();
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{
					errors.Add(e.Message);
				}
			}

			if (0 < errors.Count)
			{
				MessageBoxEx.Show(owner, errors, Resources.failedToDeleteFile, MessageBoxIcon.Error);
			}
		}
	}
}
