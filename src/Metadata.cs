/*
 * Gathers the edited values of a DataRow and renders them as -metadata command-line options.
 * Column names with one, three or four dot-separated parts select global or per-stream keys.
 * Values are escaped so that each one survives as a single quoted argument.
 */
namespace Alledor;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

internal class Metadata : Dictionary<string, string>
{
    public Metadata()
    {
    }

    private Metadata(int capacity) : base(capacity)
    {
    }
    /// <summary>
    /// Only writable columns whose Original value differs from the current one are kept. For
    /// example, "x.y.title" becomes " title", giving -metadata title="…". "video.0.tags.title"
    /// becomes ":s:v:0 title", giving -metadata:s:v:0 title="…". Four-part names that start with
    /// neither video nor audio are skipped, as are other part counts.
    /// </summary>
    public static Metadata Create(DataRow row)
    {
        DataColumnCollection columns = row.Table.Columns;
        var metadata = new Metadata(columns.Count);
        foreach (DataColumn column in columns)
        {
            if (!column.ReadOnly)
            {
                object original = row[column, DataRowVersion.Original];
                object modified = row[column, DataRowVersion.Default];
                if (!object.Equals(original, modified))
                {
                    string[] splits = column.ColumnName.Split('.');
                    string key;
                    string tag = splits[splits.Length - 1];
                    if (splits.Length == 1)
                    {
                        key = tag;
                    }
                    else if (splits.Length == 3)
                    {
                        key = " " + tag;
                    }
                    else if (splits.Length == 4)
                    {
                        string streamSpecifier = splits[0] switch
                        {
                            "video" => "v",
                            "audio" => "a",
                            _ => null,
                        };
                        if (streamSpecifier == null)
                        {
                            continue;
                        }
                        string index = splits[1];
                        key = $":s:{streamSpecifier}:{index} {tag}";
                    }
                    else
                    {
                        continue;
                    }
                    metadata.Add(key, modified.ToString());
                }
            }
        }
        return metadata;
    }
    public string Opts
    {
        get
        {
            var pairs = new List<string>(Count);
            foreach (KeyValuePair<string, string> kvp in this)
            {
                string field = kvp.Key;
                string value = EscapeArgument(kvp.Value);
                pairs.Add($"-metadata{field}=\"{value}\"");
            }
            return string.Join(" ", pairs);
        }
    }
    /// <summary>
    /// Backslashes stay literal unless they precede a quote or the end of the value. Before a quote
    /// they are doubled plus one, so a\"b becomes a\\\"b. At the end they are doubled, so a
    /// trailing \ becomes \\ and cannot escape the closing quote Opts adds.
    /// </summary>
    private static string EscapeArgument(string value)
    {
        var sb = new StringBuilder(value.Length);
        int backslashes = 0;
        foreach (char c in value)
        {
            if (c == '\\')
            {
                backslashes++;
                continue;
            }
            sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
            backslashes = 0;
            sb.Append(c);
        }
        sb.Append('\\', backslashes * 2);
        return sb.ToString();
    }
    public void Replace(char oldChar, char newChar)
    {
        // Iterates a copy of the keys, because assigning through the indexer during enumeration of
        // Keys would invalidate the enumerator.
        foreach (string key in this.Keys.ToArray())
        {
            string value = this[key];
            if (value != null)
            {
                this[key] = value.Replace(oldChar, newChar);
            }
        }
    }
}
