/*
 * Puts text on the general pasteboard. It clears the pasteboard first so the text is its only
 * content, and stores null as an empty string.
 */
using AppKit;

namespace Galvira.AppBase.Apple
{
	/// <summary>The clipboard on macOS: the general pasteboard.</summary>
	public class AppClipboardImpl : AppClipboard
	{
		public override void SetText(string sText)
		{
			NSPasteboard aPasteboard = NSPasteboard.GeneralPasteboard;
			aPasteboard.ClearContents();
			aPasteboard.SetStringForType(sText ?? string.Empty, NSPasteboard.NSPasteboardTypeString);
		}
	}
}
