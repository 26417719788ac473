/*
 * Shows library directories as a tree, each node's Name holding its full path, and loads
 * subdirectories only when a node is expanded. Clicking a node outside its expand button, or
 * pressing Enter on it, raises FilterActivate with a path filter. AddDirectories and
 * RemoveDirectories keep the root nodes in step with the library, and the tree stays hidden while
 * it has no nodes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Alledor.Properties;

namespace Alledor
{
	/// <summary>
	/// ライブラリのディレクトリとそのサブディレクトリをツリーで表示し、選択したディレクトリ以下のファイルで絞り込みます。
	/// </summary>
	internal partial class DirectoryFiltersForm : CmdKeyDockContent
	{
		/// <summary>
		/// Shared by root insertion and subdirectory sorting so both use the same order.
		/// </summary>
		private static readonly NaturalTreeNodeComparer comparer = new NaturalTreeNodeComparer();

		public event EventHandler<TextEventArgs> FilterActivate;

		public DirectoryFiltersForm()
		{
			InitializeComponent();
			statusLabel.Text = Resources.noItems;
			directoryTree.Visible = false;
			// Every expansion reloads the children, replacing the placeholder or an earlier
			// listing.
			directoryTree.BeforeExpand += (sender, e) => LoadSubdirectories(e.Node);
			directoryTree.NodeMouseClick += (sender, e) =>
			{
				// A click on the expand button only expands or collapses.
				if (directoryTree.HitTest(e.Location).Location != TreeViewHitTestLocations.PlusMinus)
				{
					ActivateFilter(e.Node);
				}
			};
			directoryTree.KeyDown += (sender, e) =>
			{
				if (e.KeyData == Keys.Return && directoryTree.SelectedNode is TreeNode node)
				{
					ActivateFilter(node);
					// Keeps the Enter key from going on to the tree as a key press.
					e.SuppressKeyPress = true;
				}
			};
		}

		/// <summary>
		/// ライブラリに追加されたディレクトリを表示します。表示済みのディレクトリは新しい親ディレクトリの下にまとめます。
		/// </summary>
		public void AddDirectories(object sender, PathsEventArgs e)
		{
			var nodes = directoryTree.Nodes;
			directoryTree.BeginUpdate();
			foreach (var path in e.Paths)
			{
				if (nodes.ContainsKey(path))
				{
					continue;
				}
				// Roots beneath the new one are dropped: they come back as its subdirectories.
				var prefix = path.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				foreach (var child in nodes.Cast<TreeNode>().Where(node => node.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToArray())
				{
					child.Remove();
				}
				var newNode = CreateNode(path, path);
				int index = 0;
				// Walks past every root that sorts before or equal to the new one, so the new node
				// goes after its equals and the roots stay sorted.
				while (index < nodes.Count && comparer.Compare(nodes[index], newNode) <= 0)
				{
					index++;
				}
				nodes.Insert(index, newNode);
			}
			directoryTree.EndUpdate();
			directoryTree.Visible = 0 < nodes.Count;
		}

		/// <summary>
		/// 削除されたパスのノードを取り除きます。ノードのないパスは無視します。
		/// </summary>
		public void RemoveDirectories(object sender, PathsEventArgs e)
		{
			// Deletions also come from file watcher threads.
			if (InvokeRequired)
			{
				// BeginInvoke queues the call on the UI thread and returns without waiting.
				BeginInvoke(new EventHandler<PathsEventArgs>(RemoveDirectories), sender, e);
				return;
			}
			foreach (var path in e.Paths)
			{
				// Searching all levels removes expanded subdirectory nodes as well as roots.
				foreach (var node in directoryTree.Nodes.Find(path, true))
				{
					node.Remove();
				}
			}
			directoryTree.Visible = 0 < directoryTree.Nodes.Count;
		}

		protected override void OnParentFontChanged(EventArgs e)
		{
			base.OnParentFontChanged(e);
			directoryTree.Font = Font;
			statusLabel.Font = Font;
		}

		private void ActivateFilter(TreeNode node)
		{
			// The separator before "*" keeps "dir2" out of a filter for "dir".
			FilterActivate?.Invoke(this, new TextEventArgs("path=" + Path.Combine(node.Name, "*")));
		}

		/// <summary>
		/// ノードのサブディレクトリを読み直します。
		/// </summary>
		private static void LoadSubdirectories(TreeNode node)
		{
			TreeNode[] children;
			try
			{
				children = Directory.GetDirectories(node.Name).Select(path => CreateNode(path, Path.GetFileName(path))).ToArray();
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				// An unreadable directory ends up with no children, so its placeholder goes away.
				children = new TreeNode[0];
			}
			Array.Sort(children, comparer);
			node.Nodes.Clear();
			node.Nodes.AddRange(children);
		}

		/// <summary>
		/// サブディレクトリがあれば展開できるノードを作ります。
		/// </summary>
		private static TreeNode CreateNode(string path, string text)
		{
			var node = new TreeNode(text) { Name = path };
			try
			{
				// A placeholder child shows the expand button until the node is expanded.
				if (Directory.EnumerateDirectories(path).Any())
				{
					node.Nodes.Add(string.Empty);
				}
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
			}
			return node;
		}
	}
}
