/*
 * Shows the saved search filter lines from settings as a flat tree, swapping each line's leading
 * field token for its alias when one is configured. Clicking a node, or pressing Enter on the
 * selected one, raises FilterActivate with the node's shown text. The edit button opens a text
 * editor over the same settings collection and rebuilds the tree when the lines were changed.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Alledor.Properties;

namespace Alledor
{
  internal partial class SearchFiltersForm : CmdKeyDockContent
  {
    public event EventHandler<TextEventArgs> FilterActivate;
    /// <summary>
    /// {0} takes the field pattern, and the doubled braces become the quantifier {1,2}. The
    /// lookahead needs the field to be followed by " PRESENT" or " HAS ERRORS" at line end, or by
    /// an optional space and one or two of = ! &lt; &gt;.
    /// </summary>
    private static readonly string Format = "^{0}(?= PRESENT\r?$| HAS ERRORS\r?$| ?[=!<>]{{1,2}})";

    public SearchFiltersForm()
    {
      InitializeComponent();
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      var filters = Settings.Default.searchFilters;

      if (0 < filters.Count)
      {
        filterTree.BeginUpdate();
        // Mono raises Load again when Reset layout moves the pane to another parent.
        filterTree.Nodes.Clear();
        foreach (string text in filters)
        {
          filterTree.Nodes.Add(GetDisplayText(text));
        }
        filterTree.EndUpdate();
        return;
      }

      statusLabel.Text = Resources.noItems;
      filterTree.Visible = false;
    }

    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      editButton.Click += new EventHandler(EditFilter);
      filterTree.NodeMouseClick += (object sender, TreeNodeMouseClickEventArgs _e) =>
      {
        // A right click also moves the selection to the clicked node; every button activates it.
        if (_e.Button.HasFlag(MouseButtons.Right))
          filterTree.SelectedNode = _e.Node;
        ActivateFilter(_e.Node);
      };
      filterTree.KeyDown += (object sender, KeyEventArgs _e) =>
      {
        if (_e.KeyData == Keys.Return)
        {
          TreeNode treeNode = filterTree.SelectedNode;
          if (treeNode != null)
          {
            ActivateFilter(treeNode);
            // Only suppressed when a node was activated, so Return goes no further in the tree.
            _e.SuppressKeyPress = true;
          }
        }
      };
      return;
    }

    protected override void OnParentFontChanged(EventArgs e)
    {
      base.OnParentFontChanged(e);
      toolBar.Font = this.Font;
      filterTree.Font = this.Font;
      statusLabel.Font = this.Font;
    }

    private void ActivateFilter(TreeNode node)
    {
      // Sends the shown text, which may hold an alias instead of the stored field token.
      FilterActivate.Invoke(this, new TextEventArgs(node.Text));
    }
    private void EditFilter(object sender, EventArgs e)
    {
      var filters = Settings.Default.searchFilters;
      using (var form = new TextAreaForm(Resources.filters, filters, Format))
        if (form.ShowDialog(this) == DialogResult.OK && form.Modified)
        {
          var lines = form.Lines;
          // The settings collection is refilled in place, so later reads see the edited lines.
          filters.Clear();
          filters.AddRange(lines);
          filterTree.BeginUpdate();
          filterTree.Nodes.Clear();
          if (0 < lines.Length)
          {
            foreach (string text in lines)
            {
              filterTree.Nodes.Add(GetDisplayText(text));
            }
            filterTree.Visible = true;
          }
          else
          {
            statusLabel.Text = Resources.noItems;
            filterTree.Visible = false;
          }
          filterTree.EndUpdate();
        }
    }

    private static string GetDisplayText(string text)
    {
      // The match is anchored at the start, so only a leading token such as "abc" in "abc = 1" can
      // be replaced; with alias "X" it shows as "X = 1".
      var match = Regex.Match(text, string.Format(Format, @"[^ =!<>]+"));
      if (match.Success && Config.Aliases.TryGetValue(match.Value, out var alias))
        return text.Remove(match.Index, match.Length).Insert(match.Index, alias);
      return text;
    }
  }
}
