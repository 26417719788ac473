using System.IO;
using System.Text;

namespace Alledor
{
	/// <summary>
	/// <see cref="Encoding"/>プロパティをオーバーライドしている<see cref="StringWriter"/>
	/// </summary>
	/// <seealso cref="StringWriter"/>
	class OptionalStringWriter : StringWriter
	{
		/// <summary>
		/// 使われる<see cref="Encoding"/>。
		/// </summary>
		Encoding encoding;

		/// <summary>
		/// 文字列を書き込む新しいインスタンスを初期化します。
		/// </summary>
		/// <param name="encoding">日本語ファイル用<see cref="Encoding"/>。</param>
		public OptionalStringWriter(Encoding encoding)
		{
			// StringWriter otherwise reports UTF-16; this lets XML or other writers declare the
			// given encoding instead.
			this.encoding = encoding;
		}

		/// <summary>
		/// 返す<see cref="Encoding"/>オブジェクトを取得します。
		/// </summary>
		/// <returns>日本語ファイル用<see cref="Encoding"/>。</returns>
		public override Encoding Encoding
		{
			get { return encoding; }
		}
	}
}
