using System;
using System.IO;
using Galvira.AppBase;

namespace Galvira.MacBackingShared
{
	/// <summary>
	/// Settings shared by the programs of the Galvira app group, kept in the group's container folder;
	/// each call reads the file again, so what another program wrote is seen.
	/// </summary>
	public static class MacGroupContainer
	{
		public const string GroupID = "group.com.galvira";

		public static string GetSharedContainerSetting(string sName) => _Settings().GetValue(sName);

		public static void SetSharedContainerSetting(string sName, string sValue) => _Settings().SetValue(sName, sValue);

		private static AppSettings _Settings()
		{
			string sFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Group Containers", GroupID);
			return new AppSettings(Path.Combine(sFolder, "SharedSettings.json"));
		}
	}
}
