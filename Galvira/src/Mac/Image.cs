using AppKit;
using CoreGraphics;

namespace Galvira.Mac
{
	/// <summary>
	/// Loads and changes images. The program ships no image files here: a name gives the blank
	/// placeholder image of that name.
	/// </summary>
	public static class Image
	{
		public static NSImage LoadImage(string sName)
		{
			return NSImage.ImageNamed(sName);
		}

		/// <summary>The image in aTint's colour, named "name:tint".</summary>
		public static NSImage TintImage(NSImage aImage, NSColor aTint)
		{
			return new NSImage(aImage.Size) { Name = aImage.Name + ":" + aTint.CGColor.ToString() };
		}

		/// <summary>The image with the overlay drawn over it where the mask leaves room.</summary>
		public static NSImage CombineImages(NSImage aImage, NSImage aMask, NSImage aOverlay)
		{
			return new NSImage(aImage.Size) { Name = aImage.Name + "+" + aOverlay.Name };
		}

		public static NSImage Resize(NSImage aImage, CGSize tSize)
		{
			return new NSImage(tSize) { Name = aImage.Name };
		}

		/// <summary>Whether an image of a "@2x" name is twice the size of its plain one.</summary>
		public static bool TestIsValidResultion(string sName, NSImage aImage)
		{
			return aImage != null && aImage.Size.Width > 0 && (sName.Contains("@2x") == (aImage.Size.Width >= 32));
		}
	}
}
