/*
 * Runs each DataRow access inside ConcurrentDataSet.Read or Write, so catalog values, child rows
 * and errors are touched under its lock. Dotted names are turned into a DataColumnTracer or
 * DataRelationTracer. Trace walks that relation path from the root row, and GetValue and SetValue
 * use the tracer's column on the row it reaches. Reads turn a missing path, a missing row or
 * DBNull into default(T), while writes need the path to reach an existing row.
 */
using System;
using System.Data;

namespace Alledor
{
	/// <summary>
	/// カタログの行を<see cref="ConcurrentDataSet"/>のロックの下で読み書きする拡張メソッドです。
	/// 読み取りでは<see cref="DBNull"/>を<c>null</c>に、書き込みでは<c>null</c>を<see cref="DBNull"/>にします。
	/// </summary>
	internal static class ConcurrentDataRow
	{
		/// <summary>
		/// 列の値を取得します。
		/// </summary>
		public static T GetData<T>(this DataRow row, DataColumn column)
		{
			return ConcurrentDataSet.Read(() => ToValue<T>(row[column]));
		}

		/// <summary>
		/// ルート行から<c>format.duration</c>や<c>video.0.tags.title</c>のようなドット区切りの名前で値を取得します。
		/// 列や子行がなければ既定値を返します。
		/// </summary>
		public static T GetData<T>(this DataRow root, string fullName)
		{
			// The tracer is built inside the lock as well; an unknown relation makes it null,
			// which Trace turns into a default result.
			return ConcurrentDataSet.Read(() => GetValue<T>(root, DataColumnTracer.Create(root.Table.DataSet.Relations, fullName)));
		}

		/// <summary>
		/// ルート行から<paramref name="tracer"/>がたどる値を取得します。<paramref name="tracer"/>が<c>null</c>なら既定値を返します。
		/// </summary>
		public static T GetData<T>(this DataRow root, DataColumnTracer tracer)
		{
			return ConcurrentDataSet.Read(() => GetValue<T>(root, tracer));
		}

		/// <summary>
		/// 行自身のテーブルの列の値を取得します。
		/// </summary>
		public static T GetDataEx<T>(this DataRow row, string columnName)
		{
			return ConcurrentDataSet.Read(() => ToValue<T>(row[columnName]));
		}

		/// <summary>
		/// 列の値を設定します。
		/// </summary>
		public static void SetData<T>(this DataRow row, DataColumn column, T value)
		{
			ConcurrentDataSet.Write(() => row[column] = ToDBValue(value));
		}

		/// <summary>
		/// ルート行からドット区切りの名前でたどった列に値を設定します。
		/// </summary>
		public static void SetData<T>(this DataRow root, string fullName, T value)
		{
			ConcurrentDataSet.Write(() => SetValue(root, DataColumnTracer.Create(root.Table.DataSet.Relations, fullName), value));
		}

		/// <summary>
		/// ルート行から<paramref name="tracer"/>がたどる列に値を設定します。
		/// </summary>
		public static void SetData<T>(this DataRow root, DataColumnTracer tracer, T value)
		{
			ConcurrentDataSet.Write(() => SetValue(root, tracer, value));
		}

		/// <summary>
		/// 行自身のテーブルの列に値を設定します。
		/// </summary>
		public static void SetDataEx<T>(this DataRow row, string columnName, T value)
		{
			ConcurrentDataSet.Write(() => row[columnName] = ToDBValue(value));
		}

		/// <summary>
		/// 最初の子行を取得します。リレーションや子行がなければ<c>null</c>を返します。
		/// </summary>
		public static DataRow GetChildRow(this DataRow row, string relationName)
		{
			// ChildRelations gives null for an unknown name, and FirstChild then returns null.
			return ConcurrentDataSet.Read(() => FirstChild(row, row.Table.ChildRelations[relationName]));
		}

		/// <summary>
		/// 最初の子行を取得します。子行がなければ<c>null</c>を返します。
		/// </summary>
		public static DataRow GetChildRow(this DataRow row, DataRelation relation)
		{
			return ConcurrentDataSet.Read(() => FirstChild(row, relation));
		}

		/// <summary>
		/// 子行を追加された順に取得します。
		/// </summary>
		public static DataRow[] GetChildRowsEx(this DataRow row, string relationName)
		{
			// The rows come back as an array, so the caller can enumerate them after the lock is
			// left.
			return ConcurrentDataSet.Read(() => row.GetChildRows(relationName));
		}

		/// <summary>
		/// 子行を追加された順に取得します。
		/// </summary>
		public static DataRow[] GetChildRowsEx(this DataRow row, DataRelation relation)
		{
			return ConcurrentDataSet.Read(() => row.GetChildRows(relation));
		}

		public static bool HasChildRows(this DataRow row, DataRelation relation)
		{
			// Builds the whole child array only to test whether it holds any row.
			return ConcurrentDataSet.Read(() => 0 < row.GetChildRows(relation).Length);
		}

		public static bool HasChildRows(this DataRow row, string relationName)
		{
			return ConcurrentDataSet.Read(() => 0 < row.GetChildRows(relationName).Length);
		}

		/// <summary>
		/// ドット区切りの名前でたどった値が<c>null</c>でなければ<c>true</c>を返します。
		/// </summary>
		public static bool Exists(this DataRow root, string fullName)
		{
			// A missing path, a missing child row and a DBNull value all read as null here, so
			// each of them gives false.
			return root.GetData<object>(fullName) != null;
		}

		public static string GetRowError(this DataRow row)
		{
			return ConcurrentDataSet.Read(() => row.RowError);
		}

		/// <summary>
		/// 最後の部分を除いた名前でたどった行のエラーを取得します。<c>error</c>はルート行、<c>video.0.error</c>は最初の映像行です。
		/// </summary>
		public static string GetRowError(this DataRow root, string fullName)
		{
			// A missing child row gives null here, not an empty string.
			return ConcurrentDataSet.Read(() => Trace(root, DataRelationTracer.Create(root.Table.DataSet.Relations, fullName))?.RowError);
		}

		public static string GetRowError(this DataRow root, DataRelationTracer tracer)
		{
			return ConcurrentDataSet.Read(() => Trace(root, tracer)?.RowError);
		}

		/// <summary>
		/// ドット区切りの名前でたどった列のエラーを取得します。列でない名前には空文字列を返します。
		/// </summary>
		public static string GetColumnErrorEx(this DataRow root, string fullName)
		{
			return ConcurrentDataSet.Read(() =>
			{
				var tracer = DataColumnTracer.Create(root.Table.DataSet.Relations, fullName);
				// Gives an empty string for an unresolvable name or a missing row; GetColumnError
				// itself gives an empty string when the column has no error.
				return (tracer == null ? null : Trace(root, tracer)?.GetColumnError(tracer.Column)) ?? string.Empty;
			});
		}

		/// <summary>
		/// 行のエラーを設定します。<c>null</c>で消去します。
		/// </summary>
		public static void SetRowError(this DataRow row, string error)
		{
			ConcurrentDataSet.Write(() => row.RowError = error);
		}

		public static void SetColumnErrorEx(this DataRow row, DataColumn column, string error)
		{
			ConcurrentDataSet.Write(() => row.SetColumnError(column, error));
		}

		/// <summary>
		/// 行のエラーと列のエラーをすべて消去します。
		/// </summary>
		public static void ClearAllErrors(this DataRow row)
		{
			ConcurrentDataSet.Write(() => row.ClearErrors());
		}

		public static void BeginEditEx(this DataRow row)
		{
			ConcurrentDataSet.Write(() => row.BeginEdit());
		}

		/// <summary>
		/// 編集を終えて変更を確定します。
		/// </summary>
		public static void AcceptChangesEx(this DataRow row)
		{
			// AcceptChanges also ends an edit begun with BeginEditEx.
			ConcurrentDataSet.Write(() => row.AcceptChanges());
		}

		private static T ToValue<T>(object value)
		{
			// DBNull reads as default(T): null for reference and nullable types, 0 for int, so use
			// int? to tell a missing value from zero. The cast unboxes, so T must match the stored
			// type exactly; an int column read as long throws InvalidCastException.
			return value is DBNull ? default : (T)value;
		}

		private static object ToDBValue<T>(T value)
		{
			// A null reference or an empty nullable boxes to null and is stored as DBNull.Value.
			return (object)value ?? DBNull.Value;
		}

		private static DataRow FirstChild(DataRow row, DataRelation relation)
		{
			if (relation == null)
			{
				return null;
			}
			var rows = row.GetChildRows(relation);
			// Only the first child is used when there are several.
			return 0 < rows.Length ? rows[0] : null;
		}

		/// <summary>
		/// 最初のリレーションではStreamIndex番目の子行、以降は最初の子行をたどります。子行がなければ<c>null</c>です。
		/// </summary>
		private static DataRow Trace(DataRow root, DataRelationTracer tracer)
		{
			if (tracer == null)
			{
				return null;
			}
			var row = root;
			var relations = tracer.Relations;
			// Stops as soon as a step finds no row, leaving null.
			for (var i = 0; row != null && i < relations.Count; i++)
			{
				var rows = row.GetChildRows(relations[i]);
				// The stream index applies only to the first step: audio.1.tags.language takes the
				// second audio row, then its first tags row.
				var index = i == 0 ? tracer.StreamIndex : 0;
				// An index past the end gives null instead of throwing.
				row = index < rows.Length ? rows[index] : null;
			}
			return row;
		}

		private static T GetValue<T>(DataRow root, DataColumnTracer tracer)
		{
			var row = Trace(root, tracer);
			return row == null ? default : ToValue<T>(row[tracer.Column]);
		}

		private static void SetValue<T>(DataRow root, DataColumnTracer tracer, T value)
		{
			// Unlike reads, a write requires every row on the path to exist already; no child rows
			// are created here.
			Trace(root, tracer)[tracer.Column] = ToDBValue(value);
		}
	}
}
