namespace Alledor
{
	/// <summary>
	/// 元に戻す・やり直しの結果です。
	/// </summary>
	internal enum Progress
	{
		/// <summary>すべて戻しました。</summary>
		Complete,
		/// <summary>戻せませんでした。位置は変わりません。</summary>
		Partial,
		/// <summary>戻す状態がありません。</summary>
		Nothing
	}
}
