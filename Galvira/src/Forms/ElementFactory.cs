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

		/// <summary>A label in the header font; a null font is the bold system font.</summary>
		public static NSTextField CreateHeader(string sText, NSFont aFont)
		{
			NSTextField aLabel = CreateLabel(sText, true);
			aLabel.Font = aFont ?? aLabel.Font;
			aLabel.SetFrameSize(aLabel.SizeThatFits(CGSize.Empty));
			return aLabel;
		}

		/// <summary>A block of text wrapped at nWidth, as high as the text needs.</summary>
		public static Elements.TextView CreateReadOnlyTextView(string sText, NFloat nWidth)
		{
			Elements.TextView aTextView = new Elements.TextView();
			aTextView.Editable = false;
			aTextView.Bordered = false;
			aTextView.Bezeled = false;
			aTextView.DrawsBackground = false;
			aTextView.LineBreakMode = NSLineBreakMode.ByWordWrapping;
			aTextView.Frame = new CGRect(0, 0, nWidth, 0);
			aTextView.Value = sText;
			aTextView.AdjustLayout();
			return aTextView;
		}

		/// <summary>
		/// A push button as wide as its title needs, at least 80 points.
		/// </summary>
		public static NSButton CreateTextButton(string sTitle)
		{
			NSButton aButton = new NSButton();
			aButton.Title = sTitle ?? string.Empty;
			CGSize tSize = aButton.SizeThatFits(CGSize.Empty);
			aButton.Frame = new CGRect(0, 0, NFloat.Max(80, tSize.Width + 24), 32);
			return aButton;
		}
	}
}
