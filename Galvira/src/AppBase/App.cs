using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace Galvira.AppBase
{
	/// <summary>
	/// The running application: its command line and its settings. The platform part derives from
	/// it and is installed once with SetAppSingleton.
	/// </summary>
	public abstract partial class App
	{
		#region Data

		private static App g_aSingleton;

		private Assembly m_aAssembly;
		private AppArgs m_aArgs;
		private AppSettings m_aSettings;

		#endregion

		#region Singleton

		public static App Singleton
		{
			get { return g_aSingleton; }
		}

		public static void SetAppSingleton(App aApp, Assembly aAssembly)
		{
			aApp.m_aAssembly = aAssembly;
			aApp.m_aArgs = new AppArgs(Environment.GetCommandLineArgs().Skip(1).ToArray());
			aApp.m_aSettings = new AppSettings(Path.Combine(aApp.GetAppDataFolder(), "Settings.json"));
			g_aSingleton = aApp;
		}

		#endregion

		#region Properties

		public string ProductName
		{
			get { return m_aAssembly.GetName().Name; }
		}

		public AppArgs Args
		{
			get { return m_aArgs; }
		}

		public AppSettings Settings
		{
			get { return m_aSettings; }
		}

		public AppThemeImplBase<AppKit.NSColor> Theme
		{
			get { return AppThemeImplBase.Singleton; }
		}

		/// <summary>The system's clipboard, which the platform part sets.</summary>
		public AppClipboard Clipboard { get; protected set; }

		#endregion

		#region Platform

		/// <summary>
		/// The folder of this user's application data for the product.
		/// </summary>
		protected abstract string GetAppDataFolder();

		#endregion
	}

	/// <summary>
	/// The options of the command line, such as "-Cmd".
	/// </summary>
	public sealed class AppArgs
	{
		private readonly string[] m_vsArgs;

		public AppArgs(string[] vsArgs)
		{
			m_vsArgs = vsArgs;
		}


		public bool GetBoolOption(string sOption)
		{
			return m_vsArgs.Any(s => string.Equals(s, sOption, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The value that follows the option, e.g. the file of "-Wallet file"; null without one.</summary>
		public string GetOption(string sOption)
		{
			int nIndex = Array.FindIndex(m_vsArgs, s => string.Equals(s, sOption, StringComparison.OrdinalIgnoreCase));
			return nIndex >= 0 && nIndex + 1 < m_vsArgs.Length ? m_vsArgs[nIndex + 1] : null;
		}
	}

	/// <summary>
	/// Named text values of the user, kept in a plain file that each change rewrites.
	/// </summary>
	public sealed class AppSettings
	{
		private readonly string m_sFile;
		private readonly Dictionary<string, string> m_vValues;

		public AppSettings(string sFile)
		{
			m_sFile = sFile;
			m_vValues = File.Exists(sFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(sFile)) : new Dictionary<string, string>();
		}

		public string GetValue(string sName)
		{
			string sValue;
			lock (m_vValues)
			{
				return m_vValues.TryGetValue(sName, out sValue) ? sValue : null;
			}
		}

		public void SetValue(string sName, string sValue)
		{
			lock (m_vValues)
			{
				if (sValue == null)
				{
					m_vValues.Remove(sName);
				}
				else
				{
					m_vValues[sName] = sValue;
				}
				Directory.CreateDirectory(Path.GetDirectoryName(m_sFile));
				File.WriteAllText(m_sFile, JsonSerializer.Serialize(m_vValues));
			}
		}
	}
}
