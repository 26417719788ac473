using System.Runtime.InteropServices;

namespace Alledor
{
	/// <summary>
	/// シェル項目を表す COM インターフェイス。ShellItem が SHCreateItemFromParsingName に渡す GUID はここから取られます。
	/// </summary>
	[ComImport]
	[Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	internal interface IShellItem
	{
	}
}
