/*
 * Orders ListView items by the text of one subitem column, using either a natural-order comparer
 * or the default string comparer, with the result negated for descending order. Setting Column to
 * the current column flips the direction, and any other column resets it to ascending, so repeated
 * header clicks toggle.
 */
namespace Alledor;

using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

internal class ListViewItemComparer(int column, bool naturalOrder) : IComparer
{
    public ListViewItemComparer(int column) : this(column, false)
    {
    }

    private int column = column;
    private SortOrder sortOrder = SortOrder.Ascending;
    public int Column
    {
        set
        {
            if (column == value)
            {
                sortOrder = sortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            }
            else
            {
                column = value;
                sortOrder = SortOrder.Ascending;
            }
        }
    }

    private readonly IComparer<string> comparer = naturalOrder ? new NaturalStringComparer() : System.Collections.Generic.Comparer<string>.Default;
    public int Compare(object x, object y)
    {
        ListViewItem.ListViewSubItemCollection xi = ((ListViewItem)x).SubItems;
        ListViewItem.ListViewSubItemCollection yi = ((ListViewItem)y).SubItems;
        // Throws if either item has fewer subitems than the column index.
        int result = this.comparer.Compare(xi[column].Text, yi[column].Text);
        return this.sortOrder == SortOrder.Ascending ? result : -result;
    }
}
