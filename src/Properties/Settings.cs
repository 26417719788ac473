using System.Configuration;

namespace Alledor.Properties
{
	/// <summary>
	/// ユーザー設定を作業フォルダーの user.config に保存するアプリケーション設定。
	/// </summary>
	[SettingsProvider(typeof(CurrentDirectoryProvider))]
	internal sealed partial class Settings
	{
	}
}
