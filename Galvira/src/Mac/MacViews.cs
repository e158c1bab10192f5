using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.AppBase;

namespace Galvira.Mac
{
	/// <summary>
	/// The scroll view of the program's lists.
	/// </summary>
	public class ScrollView : NSScrollView
	{
		public ScrollView()
		{
		}

		public ScrollView(CGRect tFrame) : base(tFrame)
		{
		}
	}

	/// <summary>
	/// A titled utility window beside a form, such as a picker.
	/// </summary>
	public class Panel : NSPanel
	{
		public Panel() : base(new CGRect(0, 0, 350, 350), NSWindowStyle.Titled | NSWindowStyle.Utility, NSBackingStore.Buffered, false)
		{
		}
	}

	public static class TextFieldCellExtensions
	{
		/// <summary>Shows sText as the placeholder of an empty field, in the theme's secondary text colour.</summary>
		public static void SetPlaceHolderColorText(this NSTextFieldCell aCell, string sText)
		{
			NSDictionary aAttributes = NSDictionary.FromObjectsAndKeys(new NSObject[] { AppThemeImpl.Singleton.ShinyColorTextSecondary }, new NSObject[] { NSStringAttributeKey.ForegroundColor });
			aCell.PlaceholderAttributedString = new NSAttributedString(sText, aAttributes);
		}
	}
}
