using System.Diagnostics.Contracts;
using System.Text;
using System.Windows.Forms;

namespace Alledor;

// https://learn.microsoft.com/en-us/previous-versions//ms160693(v=vs.100)
// Customize data formatting for clipboard output
internal class ClipboardCell : DataGridViewTextBoxCell
{
	/// <summary>
	/// Supplies text, comma-separated and HTML clipboard formats per cell; any other format returns
	/// null so the grid omits it.
	/// </summary>
	protected override object? GetClipboardContent(int rowIndex, bool firstCell, bool lastCell, bool inFirstRow, bool inLastRow, string? format)
	{
		Contract.Assert(this.OwningColumn != null);
		bool comma = string.Equals(format, DataFormats.CommaSeparatedValue, System.StringComparison.OrdinalIgnoreCase);
		if (comma ||
			string.Equals(format, DataFormats.Text, System.StringComparison.OrdinalIgnoreCase) ||
			string.Equals(format, DataFormats.UnicodeText, System.StringComparison.OrdinalIgnoreCase))
		{
			StringBuilder str = new(64);

			// Overriding the value ensures a cell value can be copied to the clipboard.
			// The cell editor or string formatter is used to acquire a string representation
			// of the value. Use the Value property of the cell if the Value property must be copied.
			object? value = this.GetEditedFormattedValue(rowIndex, DataGridViewDataErrorContexts.Formatting | DataGridViewDataErrorContexts.ClipboardContent);
			if (value is string text)
			{
				if (comma)
				{
					// An empty value is written as a quoted empty field so the column count stays
					// intact.
					if (text.Length == 0)
					{
						str.Append("\"\"");
					}
					else if (text.IndexOf('"') != -1)
					{
						// Embedded quotes are doubled inside a quoted field, so a"b becomes
						// "a""b".
						str.AppendFormat("\"{0}\"", text.Replace("\"", "\"\""));
					}
					else if (text.IndexOf(',') != -1 || text.IndexOf("\r\n", System.StringComparison.Ordinal) != -1)
					{
						// Commas or CRLF inside the value would split the field or row, so the
						// value is quoted.
						str.AppendFormat("\"{0}\"", text);
					}
					else
					{
						str.Append(text);
					}
				}
				else
				{
					str.Append(text);
				}
			}

			// Delimiters follow every cell but the last in a row, and CRLF follows only rows
			// before the last, so the block carries no trailing separator.
			if (!lastCell)
			{
				str.Append(comma ? ',' : '\t'); // add the delimiter.
			}
			else
			{
				// If this cell is in the last column, must determine
				// whether it is also in the last row.
				if (!inLastRow) // cell is not in the last row
				{
					str.Append("\r\n"); // because this cell is in the last
					// column, add a carriage return and linefeed to
					// end the row.
				}
			}
			return str.ToString(); // return the string representation of
			// the specified cell.
		}
		else if (string.Equals(format, DataFormats.Html, System.StringComparison.OrdinalIgnoreCase))
		{
			object? value = base.GetClipboardContent(rowIndex, firstCell, lastCell, inFirstRow, inLastRow, format);
			if (value is not null)
			{
				StringBuilder sb = new(value.ToString());
				// Marks each HTML line break so a spreadsheet keeps the lines in one cell instead
				// of spreading them down rows.
				sb.Replace("<br>", "<br style='mso-data-placement:same-cell'>");
				return sb.ToString();
			}
		}

		// Return null for all unsupported formats
		return null;
	}
}
