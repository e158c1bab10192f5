using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Galvira.AppBase;

namespace Galvira.Forms
{
	/// <summary>
	/// Popovers of the forms.
	/// </summary>
	public static class PopoverHelper
	{
		/// <summary>A popover that tells why a mandatory value is not acceptable; it closes on the next click elsewhere.</summary>
		public static NSPopover GetMandatoryPopover(string sMessage)
		{
			NSTextField aLabel = ElementFactory.CreateMultiLineLabel(sMessage);
			aLabel.SetFrameSize(aLabel.SizeThatFits(new CGSize(240, 0)));
			aLabel.SetFrameOrigin(new CGPoint(12, 8));
			NSViewController aController = new NSViewController { Title = sMessage };
			aController.View = new NSView(new CGRect(0, 0, aLabel.Frame.Width + 24, aLabel.Frame.Height + 16));
			aController.View.AddSubview(aLabel);
			NSPopover aPopover = new NSPopover();
			aPopover.Behavior = NSPopoverBehavior.Transient;
			aPopover.ContentSize = aController.View.Frame.Size;
			aPopover.ContentViewController = aController;
			return aPopover;
		}
	}

	/// <summary>
	/// A text field with an image left of its text.
	/// </summary>
	public class TextFieldImage : NSTextField
	{
		private const float c_nIMAGESPACING = 4;

		public NSImage LeftImage { get; set; }

		public override CGSize SizeThatFits(CGSize tSize)
		{
			CGSize tText = base.SizeThatFits(tSize);
			if (LeftImage == null)
			{
				return tText;
			}
			return new CGSize(LeftImage.Size.Width + c_nIMAGESPACING + tText.Width, NFloat.Max(LeftImage.Size.Height, tText.Height));
		}
	}

	[Flags]
	public enum BorderSides
	{
		None = 0,
	}

	/// <summary>
	/// A view that can draw borders on some of its sides, with the theme at hand.
	/// </summary>
	public class View : NSView
	{
		public View()
		{
		}

		public View(CGRect tFrame) : base(tFrame)
		{
		}

		protected AppThemeImpl AppTheme => AppThemeImpl.Singleton;

		/// <summary>The sides a border is drawn on while Border is on.</summary>
		public BorderSides DrawBorders { get; set; }

		public NSColor BorderColor { get; set; }

		public bool Border { get; set; }
	}

	/// <summary>
	/// The picture of a person or firm: the image when there is one, else the initials given as
	/// placeholder, on a background that is round when AvatarRounded is on.
	/// </summary>
	public class AvatarView : NSView
	{
		private readonly NSImageView m_aImageView = new NSImageView();
		private readonly NSTextField m_aInitials = ElementFactory.CreateLabel(string.Empty, true);

		public AvatarView()
		{
			m_aInitials.Alignment = NSTextAlignment.Center;
			AddSubview(m_aImageView);
			AddSubview(m_aInitials);
		}

		public override CGRect Frame
		{
			get { return base.Frame; }
			set
			{
				base.Frame = value;
				m_aImageView.Frame = m_aInitials.Frame = new CGRect(CGPoint.Empty, value.Size);
			}
		}

		public NSImage Image
		{
			get { return m_aImageView.Image; }
			set
			{
				m_aImageView.Image = value;
				_Update();
			}
		}

		public string PlaceHolder
		{
			get { return m_aInitials.StringValue; }
			set
			{
				m_aInitials.StringValue = value;
				_Update();
			}
		}

		public bool AvatarRounded { get; set; }

		/// <summary>The background is drawn behind an image too, not only behind the initials.</summary>
		public bool DrawBackgroundUnconditionally { get; set; }

		public NSImageScale AvatarUIViewContentMode
		{
			get { return m_aImageView.ImageScaling; }
			set { m_aImageView.ImageScaling = value; }
		}

		public NSColor AvatarBackgroundColor { get; set; }

		private void _Update()
		{
			m_aImageView.Hidden = m_aImageView.Image == null;
			m_aInitials.Hidden = !m_aImageView.Hidden;
		}
	}
}
