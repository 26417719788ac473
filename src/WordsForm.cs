using System;
using System.Collections.Generic;
using Linq=System.Linq;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Data;
using Regex=System.Text.RegularExpressions.Regex;
using RegexOptions=System.Text.RegularExpressions.RegexOptions;
using System.Web;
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
		/// 初期化を行います。
		/// </summary>
		public WordsForm()
		{
			InitializeComponent();
			// The patterns are kept as a sequence so that ActivateItem can later find which single
			// pattern matched a word.
			patterns = Properties.Settings.Default.wordsPattern.Cast<string>();
			// All patterns are joined as alternatives, so where two could match at the same
			// position the earlier one wins.
			analysisRegex = new Regex(string.Join("|", patterns), RegexOptions.Compiled, TimeSpan.FromMilliseconds(Properties.Settings.Default.searchTimeout));
			// Reads strictfilter, which is set by its field initializer before this constructor
			// body runs.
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
			// Columns can only be resolved once the relations are known, so this must follow the
			// assignment above.
			UpdateColumns(Properties.Settings.Default.wordsColumns);
		}
	}
}
