using System;
using System.IO;
using AppKit;
using Galvira.AppBase;
using Galvira.AppBase.Apple;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvira.Banking4.Tests
{
	/// <summary>
	/// Starts the program's parts as AppDelegate.Main does, with the user's data in a new folder.
	/// </summary>
	public static class Program
	{
		public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "galvira-tests-" + Guid.NewGuid().ToString("N"));

		static Program()
		{
			Directory.CreateDirectory(DataFolder);
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
			Environment.SetEnvironmentVariable("HOME", DataFolder);
			NSApplication.Init();
			Start();
		}

		/// <summary>Installs a new app singleton, which reads the settings file again.</summary>
		public static void Start()
		{
			App.SetAppSingleton(new AppImpl(), typeof(Txt).Assembly);
		}

		public static void Init()
		{
		}
	}
}
