// Stand-in for Apple's AppKit pasteboard (macOS only): the general pasteboard holds its strings by
// type in this process.
using System.Collections.Generic;
using Foundation;

namespace AppKit
{
	public class NSPasteboard : NSObject
	{
		readonly Dictionary<string, string> m_vStrings = new Dictionary<string, string>();

		public static NSPasteboard GeneralPasteboard { get; } = new NSPasteboard();

		public static readonly string NSPasteboardTypeString = "public.utf8-plain-text";

		public nint ClearContents()
		{
			m_vStrings.Clear();
			return 0;
		}

		public bool SetStringForType(string sString, string sType)
		{
			m_vStrings[sType] = sString;
			return true;
		}

		public string GetStringForType(string sType) => m_vStrings.TryGetValue(sType, out string sString) ? sString : null;
	}
}
