namespace Alledor
{
	/// <summary>
	/// ファイルを読み込む理由です。
	/// </summary>
	internal enum ReadMode
	{
		/// <summary>新しいファイル。メタデータとサムネイルを読み込みます。</summary>
		FileNew,
		/// <summary>ファイルが更新されました。</summary>
		FileUpdating,
		/// <summary>メタデータを読み直します。</summary>
		MetadataUpdating,
		/// <summary>サムネイルを作り直します。</summary>
		ThumbnailsUpdating
	}
}
