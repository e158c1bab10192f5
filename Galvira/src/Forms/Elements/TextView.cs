using System.Runtime.InteropServices;
using AppKit;
using Foundation;

namespace Galvira.Forms.Elements
{
	/// <summary>
	/// A read-only block of wrapped text.
	/// </summary>
	public class TextView : NSTextField
	{
		public string Value
		{
			get { return StringValue; }
			set { StringValue = value; }
		}

		/// <summary>Makes the view as high as its text needs at its width.</summary>
		public void AdjustLayout()
		{
			SetFrameSize(new CoreGraphics.CGSize(Frame.Width, HeightOfText(Value, Frame.Width, Font)));
		}

		/// <summary>
		/// The height sText needs when wrapped at nWidth; a null font is the system font.
		/// </summary>
		public static NFloat HeightOfText(string sText, NFloat nWidth, NSFont aFont)
		{
			NSDictionary aAttributes = NSDictionary.FromObjectsAndKeys(new NSObject[] { aFont ?? NSFont.SystemFontOfSize(NSFont.SystemFontSize) }, new NSObject[] { NSStringAttributeKey.Font });
			return new NSString(sText ?? string.Empty).BoundingRectWithSize(new CoreGraphics.CGSize(nWidth, 0), NSStringDrawingOptions.UsesLineFragmentOrigin, aAttributes).Height;
		}
	}
}
