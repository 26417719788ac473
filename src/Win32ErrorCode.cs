namespace Alledor
{
	/// <summary>
	/// Win32のエラーコードです。
	/// </summary>
	internal enum Win32ErrorCode
	{
		ERROR_SHARING_VIOLATION = 32
	}
}
