/*
 * Small macOS helpers: a colour built from byte RGBA values, and checks of the running system's
 * version read from NSProcessInfo.
 */
using AppKit;
using Foundation;

namespace Galvira.Mac
{
	public static class Color
	{
		public static NSColor FromRGBA(byte r, byte g, byte b, byte a)
		{
			return NSColor.FromRgba(r, g, b, a);
		}
	}

	/// <summary>
	/// The version of macOS the program runs on.
	/// </summary>
	public static class MacVersion
	{
		public static bool IsVersion(int nMajor, int nMinor, int nPatch)
		{
			NSOperatingSystemVersion tVersion = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
			// All three parts must match exactly, so 10.15.7 matches (10, 15, 7) but not (10, 15,
			// 0).
			return tVersion.Major == nMajor && tVersion.Minor == nMinor && tVersion.PatchVersion == nPatch;
		}

		public static bool IsHighSierraOrHigher() => _IsAtLeast(10, 13);
		public static bool IsMojaveOrHigher() => _IsAtLeast(10, 14);
		public static bool IsBigSurOrHigher() => _IsAtLeast(11, 0);

		private static bool _IsAtLeast(int nMajor, int nMinor)
		{
			NSOperatingSystemVersion tVersion = NSProcessInfo.ProcessInfo.OperatingSystemVersion;
			// Major is compared first, then minor. 11.2 passes _IsAtLeast(10, 14) because 11 > 10,
			// while 10.13 fails it because 13 < 14.
			return tVersion.Major > nMajor || tVersion.Major == nMajor && tVersion.Minor >= nMinor;
		}
	}
}
