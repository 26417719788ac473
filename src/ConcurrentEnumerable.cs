/*
 * Runs deferred LINQ queries over catalog rows to completion inside ConcurrentDataSet.Read and
 * hands back a list, a single row or a dictionary, so no enumeration happens outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Alledor
{
	/// <summary>
	/// カタログの行の遅延クエリを<see cref="ConcurrentDataSet"/>の読み取りロックの下で列挙する拡張メソッドです。
	/// 列挙中に他のスレッドが行を追加や削除しても、コレクションは変わりません。
	/// </summary>
	internal static class ConcurrentEnumerable
	{
		public static List<DataRow> ToListEx(this IEnumerable<DataRow> source)
		{
			return ConcurrentDataSet.Read(() => source.ToList());
		}

		public static DataRow FirstOrDefaultEx(this IEnumerable<DataRow> source)
		{
			return ConcurrentDataSet.Read(() => source.FirstOrDefault());
		}

		public static Dictionary<TKey, TElement> ToDictionaryEx<TSource, TKey, TElement>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector, Func<TSource, TElement> elementSelector)
		{
			// ToDictionary throws ArgumentException when two elements share a key.
			return ConcurrentDataSet.Read(() => source.ToDictionary(keySelector, elementSelector));
		}
	}
}
