/*
 * Dockable panel that lists the words found in chosen columns of the current data rows, with how
 * often each occurs, and lets the user filter, copy or activate them. The constructor builds one
 * word regex from the configured patterns and fills the search box history. Init must then receive
 * the data relations so the configured columns can be resolved. The fields hold state shared with
 * the update path: rootRows, columns and condition are swapped atomically and read by background
 * tasks, and updatingTask holds the latest one.
 */
using System;
using System.Collections.Generic;
using Linq=System.Linq;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using Regex=System.Text.RegularExpressions.Regex;
using RegexOptions=System.Text.RegularExpressions.RegexOptions;
using System.Web;
using System.Threading.Tasks;
using System.Collections.Specialized;
using CancellationTokenSource=System.Threading.CancellationTokenSource;
using CancellationToken=System.Threading.CancellationToken;
using System.Threading;
using Path=System.IO.Path;
using System.Text;
using Encoding=System.Text.Encoding;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Linq;

namespace Alledor
{
	/// <summary>
	/// パネルのコンテンツを提供します。
	/// </summary>
	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
	partial class WordsForm : CmdKeyDockContent
	{
		/// <summary>
		/// フィルター文字列の比較に使われる<see cref="StringComparison"/>。
		/// </summary>
		static readonly StringComparison caseSensitivity = StringComparison.OrdinalIgnoreCase;

		/// <summary>
		/// 文字列分析の文法を表す正規表現文字列を反復処理する<see cref="IEnumerable{T}"/>。
		/// </summary>
		readonly IEnumerable<string> patterns;

		/// <summary>
		/// 単語を検索する正規表現の<see cref="Regex"/>。
		/// </summary>
		readonly Regex analysisRegex;

		/// <summary>
		/// 文字分類部分文字列を検索する正規表現の<see cref="Regex"/>。
		/// </summary>
		readonly Regex categoryRegex;

		/// <summary>
		/// 厳密なフィルター機能を使うなら<c>true</c>。
		/// </summary>
		readonly bool strictfilter = Properties.Settings.Default.wordsStrictfilter;

		/// <summary>
		/// 最後に起動されたリスト更新の<see cref="Task"/>。
		/// </summary>
		Task? updatingTask = null;

		/// <summary>
		/// リスト更新中に<see cref="DataRow"/>を取得元とした<see cref="DataRelation"/>の親子関係を反映するための<see cref="DataRelationCollection"/>。
		/// </summary>
		DataRelationCollection? relations = null;

		/// <summary>
		/// 親子関係を表す<see cref="DataRelation"/>を参照する<see cref="DataColumnTracer"/>の配列。
		/// </summary>
		DataColumnTracer[] columns = null!;

		/// <summary>
		/// リスト更新中にKeywordを取得元とした親子関係を表す<see cref="DataRow"/>を反復処理する<see cref="IEnumerable{T}"/>。
		/// </summary>
		IReadOnlyCollection<DataRow> rootRows = new List<DataRow>();

		/// <summary>
		/// Wordとする文字列を判定するのに使われる<see cref="Predicate{T}"/>。
		/// </summary>
		Predicate<string>? condition = str => true;

		/// <summary>
		/// 初期化を行います。
		/// </summary>
		public WordsForm()
		{
			InitializeComponent();
			patterns = Properties.Settings.Default.wordsPattern.Cast<string>();
			// The patterns are joined as alternatives, so at each position the first listed
			// pattern that matches wins. The configured timeout bounds each match and raises
			// RegexMatchTimeoutException, a TimeoutException, when exceeded.
			analysisRegex = new Regex(string.Join("|", patterns), RegexOptions.Compiled, TimeSpan.FromMilliseconds(Properties.Settings.Default.searchTimeout));
			// Only strict filtering uses this regex, which picks out runs of \p{...} category
			// classes from a pattern.
			categoryRegex = strictfilter ? new Regex(@"(?:\\p\{[a-zA-Z]+\})+", RegexOptions.Compiled) : null!;
			StringCollection filters = Properties.Settings.Default.wordsFilter;
			string[] items = new string[filters.Count];
			filters.CopyTo(items, 0);
			searchText.Items.AddRange(items);
		}

		/// <summary>
		/// メモリ内のデータ型スキーマにおける<see cref="DataRelationCollection"/>を設定します。
		/// </summary>
		public void Init(DataRelationCollection newRelations)
		{
			relations = newRelations;
			// The saved column list can only be resolved now that relations are set.
			UpdateColumns(Properties.Settings.Default.wordsColumns);
		}
	}
}
