/*
 * Draws one docket row: a status icon at the top left, a read-only but selectable text view, and a
 * background view that fills the row. SetDocketItem picks the text, color, font and icon from the
 * item's OnlineDocketIcon and flags the view for layout. Layout places the subviews from the
 * current bounds. GetHeight measures the wrapped label at a given width. The static
 * GetBackgroundColor and GetImage let the table delegate style rows without a cell instance.
 */
using System;

using AppKit;
using CoreGraphics;
using Foundation;

using Galvira.AppBase;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.Forms.Elements;

namespace Galvira.BankingForms
{
	public class OnlineDocketCell : NSView	
	{
		private NSTextView			m_aLabel;
		private NSImageView			m_aImageView;
		private NSView				m_aBackGroundView;	

		/// <summary>
		/// Icon edge and inset in points. Layout removes one ICONSIZE and two PADDINGs from the
		/// width available to the text.
		/// </summary>
		private	float ICONSIZE = 16;
		private	float PADDING = 8;
		private	float MARGIN = 8;
		private	float IMAGEOFFSET = -4;	

		public OnlineDocketCell() : base()
		{
			_Init();
		}

		public OnlineDocketCell(CGRect aFrame) : base(aFrame)
		{
			_Init();
		}

		private void _Init()
		{
			m_aBackGroundView = new NSView();
			m_aBackGroundView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			AddSubview(m_aBackGroundView);

			m_aLabel = new NSTextView();
			m_aLabel.BackgroundColor = NSColor.Clear;
			m_aLabel.AutoresizingMask = NSViewResizingMask.WidthSizable;
			m_aLabel.Editable = false;
			m_aLabel.Selectable = true;
			_ = m_aLabel.LayoutManager.TextContainers;

			AddSubview(m_aLabel);

			m_aImageView = new NSImageView();
			m_aImageView.ImageScaling = NSImageScale.None;
			AddSubview(m_aImageView);

			// Runs once with the initial frame, so the subviews have frames before any item is
			// set.
			Layout();
		}

		/// <summary>
		/// Group start and end rows get the panel background; every other icon uses the standard
		/// shiny background.
		/// </summary>
		public static NSColor GetBackgroundColor(OnlineDocketListItem aItem)
		{
			NSColor aBackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground;

			switch(aItem.Icon)
			{
				case OnlineDocketIcon.GroupStart:
				case OnlineDocketIcon.GroupEnd:
				{
					aBackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackgroundPanel;
					break;
				}
			}

			return aBackgroundColor;
		}

		public void SetDocketItem(OnlineDocketListItem aItem)
		{
			NSColor aTextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary;
			switch(aItem.Icon)
			{
				case OnlineDocketIcon.GroupStart:
				case OnlineDocketIcon.GroupEnd:
				{
					aTextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextSecondary;
					break;
				}
			}
			
			m_aLabel.Value = aItem.Text ?? string.Empty;
			m_aLabel.TextColor = aTextColor;
			// Only GroupStart rows are bold; GroupEnd shares the secondary text color but keeps
			// the regular font.
			m_aLabel.Font = (aItem.Icon == OnlineDocketIcon.GroupStart) ? NSFont.BoldSystemFontOfSize(NSFont.SystemFontSize) : NSFont.SystemFontOfSize(NSFont.SystemFontSize);	
			m_aImageView.Image = GetImage(aItem.Icon);

			// Frames are not recomputed here. They are set on the next layout pass, or when a
			// caller invokes Layout directly, as the table delegate does.
			NeedsLayout = true;
		}

		public override void Layout()
		{
			nfloat width = Bounds.Width;
			nfloat height = Bounds.Height;

			// With a 300-point width, the text gets 300 - 16 - 8 - 8 = 268 points.
			nfloat textWidth = width - ICONSIZE - PADDING - PADDING;
			nfloat textHeight = TextView.HeightOfText(m_aLabel.Value, textWidth, m_aLabel.Font);

			m_aBackGroundView.Frame = new CGRect(0, 0, width, height);

			m_aLabel.SizeToFit();
			// The label starts at x 32 and is centred vertically using its size-to-fit height. For
			// example, a 40-point row and an 18-point label give y = 11.
			m_aLabel.Frame = new CGRect(32, 
				height / 2 -m_aLabel.Frame.Height / 2, 
				textWidth,
				m_aLabel.Frame.Height );

			// In AppKit's bottom-up coordinates, this puts the icon PADDING below the top edge; a
			// 40-point row gives y = 40 - 16 - 8 = 16.
			m_aImageView.Frame = new CGRect(PADDING,
										height - ICONSIZE - PADDING, 
										ICONSIZE, 
										ICONSIZE);

			base.Layout();
		}

		/// <summary>
		/// Sets the label to the given width with a 14-point starting height and lets SizeToFit
		/// grow it to the wrapped text. It then adds ICONSIZE and floors the result at 32. A
		/// 14-point label gives 30, so 32 is returned; a 50-point label returns 66. The label's
		/// frame is changed as a side effect.
		/// </summary>
		public nfloat GetHeight(nfloat fWidth)
		{
			// initial autofit to fix height
			m_aLabel.SetFrameSize(new CGSize(fWidth, 14));
			m_aLabel.SizeToFit();

			nfloat h = m_aLabel.Frame.Size.Height + ICONSIZE;
			if(h < 32)
			{
				return 32;
			}

			return h;
		}

		/// <summary>
		/// GroupStart, GroupEnd, None and any other unlisted value all fall back to the docket's
		/// own empty icon.
		/// </summary>
		public static NSImage GetImage(OnlineDocketIcon nIcon)
		{
			NSImage aImage = null;

			switch(nIcon)
			{
				case OnlineDocketIcon.Success:
				{
					aImage = FormsImages.StatusSuccessIcon;
					break;
				}
				case OnlineDocketIcon.Info:
				{
					aImage = FormsImages.StatusInfoIcon;
					break;
				}
				case OnlineDocketIcon.Warning:
				{
					aImage = FormsImages.StatusWarnIcon;
					break;
				}
				case OnlineDocketIcon.Error:
				{
					aImage = FormsImages.StatusFailIcon;
					break;
				}
				case OnlineDocketIcon.None:
				default:
				{
					aImage = BankingFormImages.DocketNoneIcon;
					break;
				}
			}

			return aImage;
		}
	}
}
