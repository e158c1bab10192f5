using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;

namespace Galvira.Forms
{
	/// <summary>
	/// Creates the standard elements of the forms.
	/// </summary>
	public static class ElementFactory
	{
		public static NSTextField CreateLabel(string sText, bool fBold)
		{
			NSTextField aLabel = new NSTextField();
			aLabel.StringValue = sText ?? string.Empty;
			aLabel.Editable = false;
			aLabel.Bordered = false;
			aLabel.Bezeled = false;
			aLabel.DrawsBackground = false;
			aLabel.Font = fBold ? NSFont.BoldSystemFontOfSize(NSFont.SystemFontSize) : NSFont.SystemFontOfSize(NSFont.SystemFontSize);
			aLabel.SetFrameSize(aLabel.SizeThatFits(CGSize.Empty));
			return aLabel;
		}

		public static NSTextField CreateMultiLineLabel(string sText)
		{
			NSTextField aLabel = CreateLabel(sText, false);
			aLabel.LineBreakMode = NSLineBreakMode.ByWordWrapping;
			aLabel.UsesSingleLineMode = false;
			return aLabel;
		}

		public static NSPopUpButton CreateNSPopUpButton() => FormComponentFactoryImpl.CreateNSPopUpButton();

		/// <summary>A label with room for an image left of its text.</summary>
		public static TextFieldImage CreateImageTextField()
		{
			TextFieldImage aField = new TextFieldImage();
			aField.Editable = false;
			aField.Bordered = false;
			aField.DrawsBackground = false;
			return aField;
		}

		/// <summary>
		/// A push button as wide as its title needs, at least 80 points.
		/// </summary>
		public static NSButton CreateTextButton(string sTitle)
		{
			NSButton aButton = new NSButton();
			aButton.Title = sTitle ?? string.Empty;
			CGSize tSize = NSStringMetrics.Measure(aButton.Title, aButton.Font, 0);
			aButton.Frame = new CGRect(0, 0, NFloat.Max(80, tSize.Width + 24), 32);
			return aButton;
		}
	}
}
