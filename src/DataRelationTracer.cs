/*
 * Resolves a dotted full name into the DataRelations leading from the root table to the table that
 * holds its column, plus a stream index taken from a numeric part. The last part is the column
 * name and is never looked up; each other non-numeric part is appended to the relation name built
 * so far. GetTableName strips the same parts to name the table, with file standing for the root.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Alledor
{
	/// <summary>
	/// ルートテーブルからドット区切りの名前(最後の部分は列名)が指すテーブルまでのリレーションの並びです。
	/// 数字の部分はストリームの番号です。
	/// </summary>
	internal class DataRelationTracer
	{
		protected readonly int index;
		private readonly IReadOnlyList<DataRelation> relations;

		protected DataRelationTracer(IReadOnlyList<DataRelation> relations, int index)
		{
			this.relations = relations;
			this.index = index;
		}

		/// <summary>
		/// ルートから順のリレーション。空ならルートテーブルです。
		/// </summary>
		public IReadOnlyList<DataRelation> Relations
		{
			get { return relations; }
		}

		/// <summary>
		/// 最初のリレーションでたどる子行の番号(既定は0)。
		/// </summary>
		public int StreamIndex
		{
			get { return index; }
		}

		/// <summary>
		/// 最後の部分を除いた名前からリレーションをたどります。リレーションのない名前があれば<c>null</c>を返します。
		/// 例: <c>video.0.tags.language</c>は[video, video.tags]、<c>size</c>は[]です。
		/// </summary>
		public static DataRelationTracer Create(DataRelationCollection relations, string[] relationNames)
		{
			var list = new List<DataRelation>();
			var streamIndex = 0;
			string relationName = null;
			// Length - 1 leaves out the column name; an empty name splits to one part, so the loop
			// does nothing and the root is returned.
			for (var i = 0; i < relationNames.Length - 1; i++)
			{
				var name = relationNames[i];
				if (IsIndex(name))
				{
					streamIndex = int.Parse(name, CultureInfo.InvariantCulture);
					continue;
				}
				// Relations are named after their child tables, e.g. "video" then "video.tags".
				relationName = relationName == null ? name : relationName + "." + name;
				var relation = relations[relationName];
				if (relation == null)
				{
					return null;
				}
				list.Add(relation);
			}
			// Without a numeric part the stream index stays 0, so video.width reads from the first
			// video row.
			return new DataRelationTracer(list, streamIndex);
		}

		public static DataRelationTracer Create(DataRelationCollection relations, string fullName)
		{
			return Create(relations, fullName.Split('.'));
		}

		/// <summary>
		/// 最後の部分と数字の部分を除いたテーブル名を返します。例: <c>audio.1.tags.language</c>は<c>audio.tags</c>、<c>size</c>は<c>file</c>です。
		/// </summary>
		public static string GetTableName(string[] names)
		{
			var tableName = string.Join(".", names.Take(names.Length - 1).Where(name => !IsIndex(name)));
			return tableName.Length == 0 ? "file" : tableName;
		}

		public static string GetTableName(string fullName)
		{
			return GetTableName(fullName.Split('.'));
		}

		private static bool IsIndex(string name)
		{
			// NumberStyles.None accepts digits only, so -1 or a part with spaces is not an index
			// and is looked up as a relation name.
			return int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out _);
		}
	}
}
