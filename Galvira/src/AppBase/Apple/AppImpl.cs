using System;
using System.IO;
using Foundation;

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

		/// <summary>The system gives a sandboxed program the ID of its container.</summary>
		public override bool AppSandboxed => Environment.GetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID") != null;

		/// <summary>Info.plist: the bundle identifier and the licence feature (GalviraLicenseFeature, GalviraLicenseSKU).</summary>
		protected override AppManifest ReadManifest()
		{
			NSBundle aBundle = NSBundle.MainBundle;
			string sFeature = aBundle.ObjectForInfoDictionary("GalviraLicenseFeature")?.ToString();
			string sSKU = aBundle.ObjectForInfoDictionary("GalviraLicenseSKU")?.ToString();
			return new AppManifest(aBundle.BundleIdentifier, sFeature == null ? [] : [(sFeature, sSKU)]);
		}
	}
}
