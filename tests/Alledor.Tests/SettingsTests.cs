using System;
using System.IO;
using System.Linq;
using Alledor.Properties;
using Xunit;

namespace Alledor.Tests
{
	public class SettingsTests
	{
		/// <summary>
		/// A value assigned and a collection changed in place are both saved to user.config in the
		/// working folder and read back by a new instance.
		/// </summary>
		[Fact]
		public void SavedSettingsComeBackInANewInstance()
		{
			var folder = TestWorkspace.NewFolder("settings");
			Environment.CurrentDirectory = folder;
			try
			{
				var settings = new Settings();
				settings.searchHistoryLimit = 7;
				settings.searchFilters.Add("size>1");
				settings.Save();
				Assert.Contains("searchHistoryLimit", File.ReadAllText(Path.Combine(folder, "user.config")));

				var reloaded = new Settings();
				Assert.Equal(7, reloaded.searchHistoryLimit);
				Assert.Contains("size>1", reloaded.searchFilters.Cast<string>());
			}
			finally
			{
				TestWorkspace.Enter();
			}
		}
	}
}
