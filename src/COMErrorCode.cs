/*
 * Gives names to HRESULT values; unchecked casts let hex constants above int.MaxValue, all with
 * the high bit set, become negative values of this int-based enum.
 */
namespace Alledor
{
	/// <summary>
	/// メッセージに名前を添えるHRESULTです。
	/// </summary>
	internal enum COMErrorCode : int
	{
		E_UNEXPECTED = unchecked((int)0x8000FFFF),
		E_FAIL = unchecked((int)0x80004005),
		E_ACCESSDENIED = unchecked((int)0x80070005),
		E_OUTOFMEMORY = unchecked((int)0x8007000E),
		E_INVALIDARG = unchecked((int)0x80070057),
		CLIPBRD_E_CANT_OPEN = unchecked((int)0x800401D0),
		CLIPBRD_E_CANT_SET = unchecked((int)0x800401D2)
	}
}
