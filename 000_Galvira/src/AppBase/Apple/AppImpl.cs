using System;
using System.IO;

namespace Galvira.AppBase.Apple
{
	/// <summary>
	/// The application on macOS.
	/// </summary>
	public class AppImpl : App
	{
		public AppImpl()
		{
			AppThemeImplBase.Singleton = new AppThemeImpl();
			Clipboard = new AppClipboardImpl();
		}

		protected override string GetAppDataFolder()
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), ProductName);
		}
	}
}
