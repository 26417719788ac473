namespace Alledor
{
	/// <summary>
	/// 検索式の比較演算子です。
	/// </summary>
	internal enum OperatorType
	{
		/// <summary><c>=</c>, <c>==</c></summary>
		Equal,
		/// <summary><c>!=</c>, <c>&lt;&gt;</c></summary>
		Unequal,
		/// <summary><c>&gt;=</c></summary>
		Over,
		/// <summary><c>&lt;=</c></summary>
		Below,
		/// <summary><c>&gt;</c></summary>
		Above,
		/// <summary><c>&lt;</c></summary>
		Under
	}
}
