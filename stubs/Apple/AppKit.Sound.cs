// Stand-in for Apple's AppKit (macOS only): the system sounds. A sound played writes one line with
// its name to standard output: that is what a person hears of the program here.
using System;
using Foundation;

namespace AppKit
{
	public class NSSound : NSObject
	{
		NSSound(string sName)
		{
			Name = sName;
		}

		public string Name { get; }

		/// <summary>The system sound of that name, such as "Glass" or "Basso".</summary>
		public static NSSound FromName(string sName) => string.IsNullOrEmpty(sName) ? null : new NSSound(sName);

		public bool Play()
		{
			Console.WriteLine("Sound: " + Name);
			return true;
		}
	}
}
