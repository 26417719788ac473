/*
 * Custom formatter that picks a singular or plural noun for a count. It is passed to string.Format
 * as the provider, and GetFormat hands back this instance, so each format item is routed through
 * Format.
 */
using System;

namespace Alledor
{
	/// <summary>
	/// 定型化された文章を複数あるリソース文字列を基にして作成します。
	/// </summary>
	class PluralForms : IFormatProvider, ICustomFormatter
	{
		public static readonly PluralForms Default = new PluralForms();

		/// <summary>
		/// System.Object から派生するクラスの新しいインスタンスを初期化します。
		/// </summary>
		private PluralForms()
		{
		}

		/// <summary>
		/// PluralForms型オブジェクトを返します。
		/// </summary>
		public object? GetFormat(Type? formatType)
		{
			if (formatType != typeof(ICustomFormatter))
			{
				return null;
			}
			return this;
		}

		/// <summary>
		/// 指定した形式を使用して、指定したオブジェクトの値を書式設定した文字列表現を返します。
		/// </summary>
		/// <param name="format">「単数形;複数形」</param>
		/// <param name="arg"><see cref="int"/>型オブジェクト</param>
		/// <param name="formatProvider">使われていない</param>
		public string Format(string? format, object? arg, IFormatProvider? formatProvider)
		{
			int count = (int)arg!;
			if (format != null)
			{
				string[] forms = format.Split(new[] { ';' }, 2);
				if (forms.Length == 2)
				{
					// For the format "file;files", a count of 1 gives "1 file" and 1200 gives
					// "1,200 files" in a culture that groups digits with commas.
					string form = forms[count == 1 ? 0 : 1];
					return string.Format("{0:N0} {1}", count, form);
				}
			}
			return count.ToString("N0");
		}
	}
}
