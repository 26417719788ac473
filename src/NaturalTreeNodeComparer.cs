/*
 * Orders TreeNodes by their Text via NativeMethods.StrCmpLogicalW; null nodes throw.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Alledor
{
	class NaturalTreeNodeComparer : IComparer<TreeNode>
	{
		// Methods

		public int Compare(TreeNode x, TreeNode y)
		{
			return NativeMethods.StrCmpLogicalW(x.Text, y.Text);
		}
	}
}
