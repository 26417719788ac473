using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Alledor
{
	/// <summary>
	/// フォルダー間の移動を <see cref="Moved"/> として知らせる <see cref="FileSystemWatcher"/>。
	/// 削除の後、短い時間のうちに同じ名前が別のフォルダーに作成されたら、移動とみなします。
	/// </summary>
	internal class MovableFileSystemWatcher : FileSystemWatcher
	{
		/// <summary>
		/// 削除を移動の始まりとして待つ時間 (ミリ秒)。
		/// </summary>
		private const int MoveWaiting = 200;

		/// <summary>
		/// 待っている削除。古い順。
		/// </summary>
		private readonly List<FileSystemEventArgs> deletions = new List<FileSystemEventArgs>();

		/// <summary>
		/// 移動ではなかった作成。
		/// </summary>
		public new event FileSystemEventHandler Created;

		/// <summary>
		/// 移動ではなかった削除。<see cref="MoveWaiting"/> ミリ秒遅れて発生します。
		/// </summary>
		public new event FileSystemEventHandler Deleted;

		/// <summary>
		/// フォルダー間の移動。
		/// </summary>
		public event EventHandler<MovedEventArgs> Moved;

		public MovableFileSystemWatcher(string path) : base(path)
		{
			base.Created += Watcher_Created;
			base.Deleted += Watcher_Deleted;
		}

		private void Watcher_Deleted(object sender, FileSystemEventArgs e)
		{
			lock (deletions)
			{
				deletions.Add(e);
			}
			Task.Delay(MoveWaiting).ContinueWith(_ =>
			{
				bool waiting;
				lock (deletions)
				{
					waiting = deletions.Remove(e);
				}
				if (waiting)
				{
					Deleted?.Invoke(this, e);
				}
			});
		}

		private void Watcher_Created(object sender, FileSystemEventArgs e)
		{
			// Path is the watched folder here, so System.IO.Path is named in full.
			string name = System.IO.Path.GetFileName(e.Name);
			FileSystemEventArgs deletion;
			lock (deletions)
			{
				deletion = deletions.Find(d => System.IO.Path.GetFileName(d.Name) == name);
				deletions.Remove(deletion);
			}
			if (deletion == null)
			{
				Created?.Invoke(this, e);
			}
			else if (deletion.FullPath == e.FullPath)
			{
				// Deleted and created again in the same folder is a replacement, not a move.
				Deleted?.Invoke(this, deletion);
				Created?.Invoke(this, e);
			}
			else
			{
				Moved?.Invoke(this, new MovedEventArgs(WatcherChangeTypes.Renamed, e.FullPath, deletion.FullPath));
			}
		}

		/// <summary>
		/// 待っている削除は知らせずに捨てます。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			lock (deletions)
			{
				deletions.Clear();
			}
			base.Dispose(disposing);
		}
	}
}
