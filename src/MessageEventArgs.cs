/*
 * Event data pairing a file path with message text, both set once in the constructor and read-only
 * afterwards.
 */
using System;

namespace Alledor
{
	/// <summary>
	/// ファイルのパスとメッセージを渡すイベントデータです。
	/// </summary>
	internal class MessageEventArgs : EventArgs
	{
		private readonly string path;
		private readonly string text;

		public MessageEventArgs(string path, string text)
		{
			this.path = path;
			this.text = text;
		}

		public string Path
		{
			get { return path; }
		}

		public string Text
		{
			get { return text; }
		}
	}
}
