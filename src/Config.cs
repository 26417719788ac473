using System;
using System.Collections.Generic;

namespace Alledor
{
	/// <summary>
	/// 項目名の別名、メタデータの型、シェルのプロパティ名の対応表です。
	/// </summary>
	internal static class Config
	{
		/// <summary>
		/// 項目の正式名から、利用者に見せる別名への対応。検索では別名を正式名に戻します。
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> Aliases = new Dictionary<string, string>
		{
			["size"] = "サイズ",
			["created"] = "作成日時",
			["modified"] = "更新日時",
			["filename"] = "ファイル名",
			["format.duration"] = "再生時間",
			["format.tags.title"] = "タイトル",
			["format.tags.artist"] = "アーティスト",
			["format.tags.album"] = "アルバム",
			["format.tags.genre"] = "ジャンル",
			["video.0.width"] = "幅",
			["video.0.height"] = "高さ",
		};

		/// <summary>
		/// 「テーブル名.列名」(ストリーム番号なし)から、新しく作る列の型への対応。ないものは文字列です。
		/// <see cref="TimeSpan"/>は秒数の<see cref="double"/>として格納します。
		/// </summary>
		public static readonly IReadOnlyDictionary<string, Type> TypeMap = new Dictionary<string, Type>
		{
			["format.duration"] = typeof(TimeSpan),
			["format.size"] = typeof(long),
			["format.bit_rate"] = typeof(long),
			["video.duration"] = typeof(TimeSpan),
			["video.bit_rate"] = typeof(long),
			["video.width"] = typeof(int),
			["video.height"] = typeof(int),
			["audio.duration"] = typeof(TimeSpan),
			["audio.bit_rate"] = typeof(long),
			["audio.channels"] = typeof(int),
			["audio.sample_rate"] = typeof(int),
		};

		/// <summary>
		/// メタデータのキーから、Windowsシェルのプロパティの正式名への対応。
		/// </summary>
		public static readonly IReadOnlyDictionary<string, string> ShellkeyMap = new Dictionary<string, string>
		{
			[" title"] = "System.Title",
			[" artist"] = "System.Music.Artist",
			[" album"] = "System.Music.AlbumTitle",
			[" album_artist"] = "System.Music.AlbumArtist",
			[" genre"] = "System.Music.Genre",
			[" comment"] = "System.Comment",
			[" composer"] = "System.Music.Composer",
			[" track"] = "System.Music.TrackNumber",
		};
	}
}
