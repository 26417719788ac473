/*
 * Filters the rows of a root DataTable by a search string and picks the matching mode from the
 * string's syntax: "name PRESENT", "name HAS ERRORS", "column op value", "/regex/", or plain
 * keywords, each optionally prefixed with '?' for a full search. Apply(string) parses the prefix,
 * stores the text and the fullSearch flag, and dispatches; Apply(source) reuses the stored text on
 * another row sequence. Column and table queries run against child tables, and their hits are
 * mapped back to root rows by GetRootRow. Most queries are lazy LINQ, and Compare reads fullSearch
 * when the query is enumerated, so a later Apply(string) call changes how an earlier query that
 * has not yet been enumerated behaves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Alledor
{
	internal class Filter
	{
		/// <summary>
		/// A leading '?' makes keyword and regex searches test every column of the root, child and
		/// grandchild rows instead of only the path and the first child chain.
		/// </summary>
		private const char FULL_SEARCH = '?';
		private const char WILD_CARD = '*';
		/// <summary>
		/// Quotes around the whole text keep it as one keyword, spaces included.
		/// </summary>
		private const char EXACT_MATCH = '"';
		public static Regex RegexWord => regexWord;
		/// <summary>
		/// Captures the text before the suffix, e.g. "tags PRESENT" yields "tags".
		/// </summary>
		private static readonly Regex presentExp = new Regex(@"^.+(?= PRESENT$)");
		private static readonly Regex errorExp = new Regex(@"^.+(?= HAS ERRORS$)");
		/// <summary>
		/// Group 1 is a column name without spaces or operator characters, group 2 the operator and
		/// group 3 the value, e.g. "size&gt;=100" gives "size", "&gt;=", "100"; "==" is listed
		/// before "=" so it is taken whole.
		/// </summary>
		private static readonly Regex stdExp = new Regex(@"^([^ =!<>]+) ?(==|=|!=|<>|<=|>=|<|>) ?(.+)$");
		/// <summary>
		/// Captures what lies between a leading and a trailing slash, e.g. "/ab+c/" yields "ab+c".
		/// </summary>
		private static readonly Regex regexWord = new Regex(@"(?<=^/).+(?=/$)");
		private static readonly char tagSeparator = Properties.Settings.Default.tagSeparator;
		/// <summary>
		/// Applied to every regex built from user input, so a slow pattern raises
		/// RegexMatchTimeoutException during enumeration instead of running on.
		/// </summary>
		private static readonly TimeSpan matchTimeout = TimeSpan.FromMilliseconds(Properties.Settings.Default.searchTimeout);
		private readonly DataTable rootTable;
		private string text;
		/// <summary>
		/// Holds a StringComparison value as an int so the setter can replace it with
		/// Interlocked.Exchange; readers cast it back.
		/// </summary>
		private int caseSensitive;
		public bool CaseSensitive
		{
			set => _ = Interlocked.Exchange(ref caseSensitive, value ? (int)StringComparison.Ordinal : (int)StringComparison.OrdinalIgnoreCase);
		}
		private bool fullSearch;
		public Filter(DataTable rootTable, bool caseSensitive)
		{
			this.rootTable = rootTable;
			this.caseSensitive = caseSensitive ? (int)StringComparison.Ordinal : (int)StringComparison.OrdinalIgnoreCase;
		}
		public IEnumerable<DataRow> Apply(string searchText)
		{
			// The length check keeps an empty string from being indexed; the prefix is stripped
			// before dispatch.
			if (0 < searchText.Length && searchText[0] == FULL_SEARCH)
			{
				fullSearch = true;
				text = searchText.Substring(1);// FULL_SEARCHと残りのテキストに分割
			}
			else
			{
				fullSearch = false;
				text = searchText;
			}

			return Apply(text, rootTable.AsEnumerable());
		}
		/// <summary>
		/// Uses the text stored by the last Apply(string); if none was stored it is null and every
		/// source row is returned.
		/// </summary>
		public IEnumerable<DataRow> Apply(IEnumerable<DataRow> source)
		{
			return Apply(text, source);
		}
		private IEnumerable<DataRow> Apply(string searchText, IEnumerable<DataRow> source)
		{
			IEnumerable<DataRow> query;
			if (string.IsNullOrWhiteSpace(searchText))
			{
				// Only this branch materialises the source at once; the others stay lazy.
				query = source.ToArray();
			}
			else
			{
				// The checks run in this order, so a string that fits stdExp never reaches the
				// regex branch, e.g. "/a=b/" is read as column "/a", operator "=", value "b/".
				var m = presentExp.Match(searchText);
				if (m.Success)//テキストが指定された項目を持つ項目
				{
					string tableName = GetCanonicalName(m.Value);
					// PRESENT and HAS ERRORS ignore the source and scan the whole named table
					// after resolving aliases.
					var targetTable = rootTable.DataSet.Tables[tableName] ?? throw new ArgumentException(string.Format(Properties.Resources.specifiedItemDoesNotExist, tableName));
					query = GetPresentExpQuery(targetTable);
				}
				else if ((m = errorExp.Match(searchText)).Success)//エラーを持つ項目
				{
					string tableName = GetCanonicalName(m.Value);
					var targetTable = rootTable.DataSet.Tables[tableName] ?? throw new ArgumentException(string.Format(Properties.Resources.specifiedItemDoesNotExist, tableName));
					query = GetErrorExpQuery(targetTable);
				}
				else if ((m = stdExp.Match(searchText)).Success)//列名=値
				{
					string fullName = GetCanonicalName(m.Groups[1].Value);
					string value = m.Groups[3].Value;
					var type = OperatorTypeFactory.Create(m.Groups[2].Value);
					// Column expressions also ignore the source and query the table found from the
					// name.
					query = GetStdExpQuery(rootTable.DataSet.Tables, fullName, type, value);
				}
				else if ((m = regexWord.Match(searchText)).Success)//正規表現
				{
					string pattern = m.Value;
					query = GetRegexWordQuery(source, pattern);
				}
				else
				{
					query = GetQuery(source, searchText);
				}
			}

			return query;
		}
		private static IEnumerable<DataRow> GetPresentExpQuery(DataTable table)
		{
			var relativesQuery = table.AsEnumerable().Select(row => GetRootRow(row, table.ParentRelations));
			return relativesQuery;
		}
		private static IEnumerable<DataRow> GetErrorExpQuery(DataTable table)
		{
			var relativesQuery = table.AsEnumerable().Where(row => row.HasErrors).Select(row => GetRootRow(row, table.ParentRelations));
			return relativesQuery;
		}
		private IEnumerable<DataRow> GetStdExpQuery(DataTableCollection tables, string fullName, OperatorType type, string value)
		{
			// The last dot-separated part is the column name; the table is looked up from all the
			// parts through DataRelationTracer.GetTableName.
			var names = fullName.Split('.');
			var table = tables[DataRelationTracer.GetTableName(names)];
			DataColumn column = null;
			if (table != null) ///do NOT invert
			{
				string columnName = names[names.Length - 1];
				column = table?.Columns[columnName];
			}
			if (column is null)
			{

				// A missing column called "error" gets a hint to use HAS ERRORS instead of the
				// generic not-found message.
				throw new ArgumentException(fullName == "error" || fullName.EndsWith(".error", StringComparison.Ordinal) ? string.Format(Properties.Resources.useInstead, "HAS ERRORS") : string.Format(Properties.Resources.specifiedItemDoesNotExist, fullName));
			}

			var rows = table.AsEnumerable();
			IEnumerable<DataRow> query;
			// The literal EMPTY tests for null, except for Thumbnails columns, where it tests
			// whether a thumbnail directory exists for the row's file_id.
			if (value == "EMPTY")
			{
				if (column.DataType == typeof(Thumbnails))
				{
					// Directory names are read once while the query is built; "42" adds 42 and
					// non-numeric names are skipped.
					var subdirectories = new List<int>();
					if (Thumbnails.ThumbDirectoryInfo.Exists)
					foreach (var subdirInfo in Thumbnails.ThumbDirectoryInfo.EnumerateDirectories())
					{
						if (int.TryParse(subdirInfo.Name, out int key))
						{
							subdirectories.Add(key);
						}
					}
					query = rows.Where(row => NotContains(row, subdirectories, type));

				}
				else
				{
					query = rows.Where(row => CompareToNull(row, column, type));
				}
			}
			else if (column.DataType == typeof(DateTime))
			{
				// Both sides are cut to whole seconds, so any stored time within the parsed second
				// counts as equal; a value that does not parse throws here, before enumeration.
				long second = DateTime.Parse(value).Ticks / TimeSpan.TicksPerSecond;
#pragma warning disable RCS1163 // Unused parameter.
				query = rows.Where(row => CompareToDateTime(row, column, type, second));
#pragma warning restore RCS1163 // Unused parameter.

			}
			else if (column.DataType != typeof(string))///値型,文字列で照合
			{
				// The value is converted to the column type while the query is built, so a value
				// that does not convert throws before any row is read.
				var converter = TypeDescriptor.GetConverter(column.DataType);
				object obj = converter.ConvertFromString(value);
#pragma warning disable RCS1163 // Unused parameter.
				query = rows.Where(row => CompareToObject(row, column, type, obj));
#pragma warning restore RCS1163 // Unused parameter.

			}
			else if (regexWord.Match(value) is Match m && m.Success)///正規表現
			{
				var opt = caseSensitive == (int)StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
				var regex = new Regex(m.Value, opt, matchTimeout);
#pragma warning disable RCS1163 // Unused parameter.
				query = rows.Where(row => CompareToRegex(row, column, type, regex));
#pragma warning restore RCS1163 // Unused parameter.

			}
			else if (value[value.Length - 1] == tagSeparator)///区切り文字で終わる文字列で照合するなら厳密な検索
			{
				string escaped = Regex.Escape(value.Remove(value.Length - 1));
				var opt = caseSensitive == (int)StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
				var regex = new Regex($"(^|{tagSeparator}){escaped}({tagSeparator}|$)", opt, matchTimeout);
#pragma warning disable RCS1163 // Unused parameter.
				query = rows.Where(row => CompareToRegex(row, column, type, regex));
#pragma warning restore RCS1163 // Unused parameter.

			}
			else///文字列で照合
			{
				Predicate<string> condition;
				bool beginWildcard = false;
				bool endWildcard = false;
				// Wildcards need at least two characters, so a lone "*" is compared literally;
				// "*ab*" means contains, "ab*" starts with, "*ab" ends with, and "**" leaves an
				// empty text that every non-null string contains.
				if (1 < value.Length)
				{
					beginWildcard = value[0] == WILD_CARD;
					endWildcard = value[value.Length - 1] == WILD_CARD;
				}

				var comparisonType = (StringComparison)caseSensitive;
				if (beginWildcard && endWildcard)
				{
					string text = value.Substring(1, value.Length - 2);
					condition = str => str.IndexOf(text, comparisonType) != -1;
				}
				else if (beginWildcard)
				{
					string text = value.Substring(1);
					condition = str => str.EndsWith(text, comparisonType);
				}
				else if (endWildcard)
				{
					string text = value.Remove(value.Length - 1);
					condition = str => str.StartsWith(text, comparisonType);
				}
				else
				{
					string text = value;
					condition = str => str.Equals(text, comparisonType);
				}
				query = rows.Where(row => CompareToString(row, column, type, condition));
			}


			// Each matching child row is mapped to its root, and Select does not merge duplicates,
			// so a root with several matching children appears once per match.
			var relativesQuery = query.Select(row => GetRootRow(row, table.ParentRelations));
			return relativesQuery;
		}
		/// <summary>
		/// A row removed or deleted while the query runs counts as not matching; only = and != are
		/// accepted with EMPTY.
		/// </summary>
		private static bool CompareToNull(DataRow row, DataColumn column, OperatorType ot)
		{
			object obj;
			try { obj = ConcurrentDataRow.GetData<object>(row, column); }
			catch (RowNotInTableException) { return false; }
			catch (DeletedRowInaccessibleException) { return false; }
			bool b = obj is null;
			return ot switch
			{
				OperatorType.Equal => b,
				OperatorType.Unequal => !b,
				_ => throw new ArgumentException(string.Format(Properties.Resources.notCapableIn, ot, "EMPTY"))
			};
		}
		private static bool CompareToRegex(DataRow row, DataColumn column, OperatorType ot, Regex regex)
		{
			string str;
			try { str = ConcurrentDataRow.GetData<string>(row, column); }
			catch (RowNotInTableException) { return false; }
			catch (DeletedRowInaccessibleException) { return false; }
			// A null cell never matches, even with !=.
			if (str is null) { return false; }
			bool b = regex.IsMatch(str);
			return ot switch
			{
				OperatorType.Equal => b,
				OperatorType.Unequal => !b,
				_ => throw new ArgumentException(string.Format(Properties.Resources.notCapableIn, ot, column.ColumnName))
			};
		}
		private static bool CompareToString(DataRow row, DataColumn column, OperatorType ot, Predicate<string> condition)
		{
			string str;
			try { str = ConcurrentDataRow.GetData<string>(row, column); }
			catch (RowNotInTableException) { return false; }
			catch (DeletedRowInaccessibleException) { return false; }
			if (str is null) { return false; }
			bool b = condition(str);
			return ot switch
			{
				OperatorType.Equal => b,
				OperatorType.Unequal => !b,
				_ => throw new ArgumentException(string.Format(Properties.Resources.notCapableIn, ot, column.ColumnName))
			};
		}
		/// <summary>
		/// Over means &gt;=, Below &lt;=, Above &gt; and Under &lt;, after both sides are cut to
		/// whole seconds.
		/// </summary>
		private static bool CompareToDateTime(DataRow row, DataColumn column, OperatorType ot, long second)
		{
			DateTime dt;
			try
			{
				if (row.IsNull(column))
				{
					return false;
				}
				dt = ConcurrentDataRow.GetData<DateTime>(row, column);
			}
			catch (RowNotInTableException) { return false; }
			catch (DeletedRowInaccessibleException) { return false; }
			long ticks = dt.Ticks / TimeSpan.TicksPerSecond;
			int compared = ticks.CompareTo(second);
			return ot switch
			{
				OperatorType.Equal => compared == 0,
				OperatorType.Unequal => compared != 0,
				OperatorType.Over => 0 <= compared,
				OperatorType.Below => compared <= 0,
				OperatorType.Above => 0 < compared,
				OperatorType.Under => compared < 0,
				_ => throw new NotImplementedException(string.Format("unexpected operator: {0}", ot))
			};
		}
		/// <summary>
		/// Called with an object argument, so T is object here and the stored value's own
		/// IComparable does the comparison; null cells never match.
		/// </summary>
		private static bool CompareToObject<T>(DataRow row, DataColumn column, OperatorType ot, T obj)
		{
			T result;
			try
			{
				if (row.IsNull(column))
				{
					return false;
				}
				result = ConcurrentDataRow.GetData<T>(row, column);
			}
			catch (RowNotInTableException) { return false; }
			catch (DeletedRowInaccessibleException) { return false; }
			int compared = ((IComparable)result).CompareTo(obj);
			return ot switch
			{
				OperatorType.Equal => compared == 0,
				OperatorType.Unequal => compared != 0,
				OperatorType.Over => 0 <= compared,
				OperatorType.Below => compared <= 0,
				OperatorType.Above => 0 < compared,
				OperatorType.Under => compared < 0,
				_ => throw new NotImplementedException(string.Format("unexpected operator: {0}", ot))
			};
		}
		/// <summary>
		/// True when no thumbnail directory is named after the row's file_id, so "EMPTY" with =
		/// selects rows without thumbnails.
		/// </summary>
		private static bool NotContains(DataRow row, ICollection<int> rootIds, OperatorType ot)
		{
			int id;
			try { id = ConcurrentDataRow.GetDataEx<int>(row, "file_id"); }
			catch (RowNotInTableException) { return false; }
			catch (DeletedRowInaccessibleException) { return false; }
			bool b = !rootIds.Contains(id);
			return ot switch
			{
				OperatorType.Equal => b,
				OperatorType.Unequal => !b,
				_ => throw new ArgumentException(string.Format(Properties.Resources.notCapableIn, ot, "EMPTY"))
			};
		}
		private IEnumerable<DataRow> GetRegexWordQuery(IEnumerable<DataRow> source, string pattern)
		{
			var opt = caseSensitive == (int)StringComparison.OrdinalIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
			var regex = new Regex(pattern, opt, matchTimeout);
#pragma warning disable RCS1163 // Unused parameter.
			// Each cell is tested through ToString, and null cells are skipped.
			bool condition(object obj) => obj != null && regex.IsMatch(obj.ToString());
			var query = source.Where(rootRow => Compare(rootRow, condition));
#pragma warning restore RCS1163 // Unused parameter.
			return query;
		}
		private IEnumerable<DataRow> GetQuery(IEnumerable<DataRow> source, string text)
		{
			string[] keywords;
			if (1 < text.Length && text[0] == EXACT_MATCH && text[text.Length - 1] == EXACT_MATCH)
			{
				var str = text.Substring(1, text.Length - 2);
				keywords = new string[] { str };
			}
			else
			{
				// An empty separator array splits on whitespace, so "a b" gives two keywords that
				// must all match.
				keywords = text.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
			}

			string keyword = null;
			var comparisonType = (StringComparison)caseSensitive;
#pragma warning disable RCS1163 // Unused parameter.
			// The local function reads the captured keyword at call time, which is why each Where
			// lambda assigns keyword before calling Compare.
			bool condition(object obj) => obj != null && obj.ToString().IndexOf(keyword, comparisonType) != -1;
			var query = 1 < keywords.Length
#pragma warning restore RCS1163 // Unused parameter.
? source.Where(_rootRow => { foreach (var str in keywords) { keyword = str; if (!Compare(_rootRow, condition)) return false; } return true; })
: source.Where(rootRow => { keyword = keywords[0]; return Compare(rootRow, condition); });
			return query;
		}
		/// <summary>
		/// A normal search tests the root's path, then the grandchild row reached through the first
		/// child relation of each row in the first child relation; a full search also tests every
		/// root cell and every row of every child relation. A row removed or deleted during the
		/// walk ends it with false.
		/// </summary>
		private bool Compare(DataRow rootRow, Predicate<object> condition)
		{
			try
			{
				if (fullSearch)
				{
					if (Array.Exists(rootRow.ItemArray, condition)) { return true; }
				}
				else
				{
					string path = ConcurrentDataRow.GetData<string>(rootRow, "path");
					if (condition(path)) { return true; }
				}

				var relations = fullSearch ? rootRow.Table.ChildRelations.Cast<DataRelation>() : new[] { rootRow.Table.ChildRelations[0] };
				foreach (var relation in relations)
				{
					var rows = ConcurrentDataRow.GetChildRowsEx(rootRow, relation);
					foreach (var row in rows)
					{
						if (fullSearch)
						{
							if (Array.Exists(row.ItemArray, condition)) { return true; }
						}
						if (0 < row.Table.ChildRelations.Count)
						{
							var next = row.Table.ChildRelations[0];
							var childRow = ConcurrentDataRow.GetChildRow(row, next);
							if (!object.ReferenceEquals(childRow, null) && Array.Exists(childRow.ItemArray, condition)) { return true; }
						}

					}
				}
			}
			catch (RowNotInTableException) { }
			catch (DeletedRowInaccessibleException) { }

			return false;
		}
		/// <summary>
		/// Climbs at most two levels through the first parent relation at each step, so rows of
		/// top, child and grandchild tables all map to a root row.
		/// </summary>
		private static DataRow GetRootRow(DataRow row, DataRelationCollection parentRelations)
		{
			if (parentRelations.Count == 0) { return row; }
			var parentRow = row.GetParentRow(parentRelations[0]);//parent

			var parentGrandRelations = parentRelations[0].ParentTable.ParentRelations;
			if (parentGrandRelations.Count == 0) { return parentRow; }
			var grandParentRow = parentRow.GetParentRow(parentGrandRelations[0]);//grand parent

			return grandParentRow;
		}
		/// <summary>
		/// Reverse alias lookup: the first key whose alias equals the name wins, and a name with no
		/// alias is returned unchanged.
		/// </summary>
		private static string GetCanonicalName(string name)
		{
			foreach (var pair in Config.Aliases)
			{
				if (pair.Value == name) { return pair.Key; }
			}
			return name;
		}
	}
}
