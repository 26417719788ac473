/*
 * Shows items as KeyValuePair<string, int> pairs in an owner-drawn list, with the string key as a
 * path on the left and the integer as a grouped count on the right. A left click or Enter raises
 * ItemActivate with the selected item's key. Left and right mouse presses both move the selection
 * to the item under the pointer. SetDataSource rebinds the items and tries to keep the previous
 * selection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Windows.Forms;

namespace Alledor;

internal class CountListBox : ListBox
{
	public event EventHandler<TextEventArgs> ItemActivate = null!;

	public CountListBox()
	{
		this.DrawMode = DrawMode.OwnerDrawFixed;
	}

	protected override void OnHandleCreated(System.EventArgs e)
	{
		base.OnHandleCreated(e);

		// リストボックスの高さを調整
		this.ItemHeight = this.Font.Height + 2;
	}

	protected override void OnDrawItem(DrawItemEventArgs e)
	{
		Contract.Assert(e != null);
		base.OnDrawItem(e);
		if (e.Index == -1)
		{
			return;
		}

		System.Drawing.Color textColor;
		// An unfocused list paints its selected row with the plain Control background and the
		// list's own text colour, so the selection looks muted until the list has focus.
		if (!this.Focused && e.State.HasFlag(DrawItemState.Selected))
		{
			// unselect
			textColor = this.ForeColor;
			using System.Drawing.Brush fill = new System.Drawing.SolidBrush(System.Drawing.SystemColors.Control);
			{
				e.Graphics.FillRectangle(fill, e.Bounds);
			}
		}
		else
		{
			textColor = e.ForeColor;
			e.DrawBackground();
		}

		// Every item must be a KeyValuePair<string, int>, or this cast throws; OnItemActivate
		// relies on the same shape.
		KeyValuePair<string, int> pair = (KeyValuePair<string, int>)this.Items[e.Index];
		string count_text = pair.Value.ToString("N0");

		System.Drawing.Rectangle path_rect = e.Bounds;
		// The path area loses the count's measured width, so the ellipsis cuts the path before it
		// can run under the right-aligned count.
		path_rect.Width -= System.Windows.Forms.TextRenderer.MeasureText(count_text, e.Font).Width; // Width less counter

		// Counter
		TextRenderer.DrawText(e.Graphics, count_text, e.Font, e.Bounds, textColor, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
		// Path
		TextRenderer.DrawText(e.Graphics, pair.Key, e.Font, path_rect, textColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
		e.DrawFocusRectangle();
	}

	protected override void OnResize(System.EventArgs e)
	{
		base.OnResize(e);
		this.Invalidate();
	}

	protected override void OnMouseDown(MouseEventArgs e)
	{
		Contract.Assert(e != null);
		base.OnMouseDown(e);

		if (e.Button.HasFlag(MouseButtons.Left) || e.Button.HasFlag(MouseButtons.Right))
		{
			// A right click also selects the item under the pointer, so a context menu acts on
			// that row.
			int index = this.IndexFromPoint(e.Location);
			if (index != this.SelectedIndex)
			{
				if (index == ListBox.NoMatches)
				{
					this.ClearSelected();
					if (this.SelectedIndex != -1)
					{
						this.ClearSelected();
						return;
					}
				}
				else
				{
					this.SelectedIndex = index;
				}
			}
		}
	}

	protected override void OnClick(System.EventArgs e)
	{
		Contract.Assert(e != null);
		base.OnClick(e);
		this.OnItemActivate();
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		Contract.Assert(e != null);
		base.OnKeyDown(e);
		if (e.KeyData == Keys.Enter)
		{
			this.OnItemActivate();
		}
	}

	private void OnItemActivate()
	{
		object? item = this.SelectedItem;
		if (item != null)
		{
			string path = ((KeyValuePair<string, int>)item).Key;
			this.ItemActivate.Invoke(this, new TextEventArgs(path));
		}
	}

	public void SetDataSource(object data)
	{
		// Preserving SelectedItem when the contents are reconfigured

		object? prev_select_item = this.SelectedItem;
		int prev_select_index = this.SelectedIndex;
		this.BeginUpdate();
		this.DataSource = data;
		int new_select_index = -1;
		if (prev_select_item != null)
		{
			new_select_index = this.Items.IndexOf(prev_select_item);
			// If the previous item is gone, the old index is clamped to the new list; for example,
			// old index 5 and a new count of 3 give index 2, and an empty list gives -1, which
			// means no selection.
			if (new_select_index == -1)
			{
				// just before index
				new_select_index = System.Math.Min(prev_select_index, this.Items.Count - 1);
			}
		}
		this.SelectedIndex = new_select_index;
		this.EndUpdate();
	}
}
