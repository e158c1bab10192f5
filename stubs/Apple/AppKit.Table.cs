// Stand-in for Apple's AppKit tables (macOS only): columns and the table view hold their state.
using System;
using System.Runtime.InteropServices;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public class NSTableColumn : NSObject
	{
		public NSTableColumn()
		{
		}

		public NSTableColumn(string sIdentifier)
		{
			Identifier = sIdentifier;
		}

		public NSTableColumn(NativeHandle aHandle) : base(aHandle)
		{
		}

		public string Identifier { get; set; }
		public string Title { get; set; } = string.Empty;
		public NFloat Width { get; set; } = 100;
		public NFloat MinWidth { get; set; } = 10;
		public NFloat MaxWidth { get; set; } = 100000;
		public bool Hidden { get; set; }
		public bool Editable { get; set; }
	}
}
