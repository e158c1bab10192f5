/*
 * Draws a single row that shows an optional image at the left, followed by a title and, when the
 * text is left-aligned, an optional subtitle. The image is held in a subview that Layout centres
 * vertically. The text is not held in any subview: DrawRect measures it and draws it directly. It
 * measures each string with an attribute dictionary built from a font and a colour, then centres
 * it vertically. Setters that change text, font or colour request a redraw, while setters that
 * change the image or margin request a layout pass.
 */
using System;
using System.Drawing;
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using Galvira.AppBase;

namespace Galvira.BankingForms
{
    public class CategoryIconNameCell : NSView
    {
        private string m_sTitle;
        private string m_sSubTitle;
        private NSTextAlignment m_aTextAlignment;
        private NSFont m_aTitleFont = NSFont.SystemFontOfSize(12);
        private NSColor m_aTitleColor = AppThemeImpl.Singleton.ShinyColorTextSecondary;
        private NSFont m_aSubTitleFont = NSFont.SystemFontOfSize(12);
        private NSColor m_aSubTitleColor = AppThemeImpl.Singleton.ShinyColorTextPrimary.ThemeDisabled();
        private NSImageView m_aImageView;
        private nfloat m_nLeftMargin= 8;

        internal const float WIDTH = 200;
        internal const float HEIGHT = 24;
        internal const float TEXTFIELDHEIGHT = 21;

        public CategoryIconNameCell(NativeHandle aPtr) : base(aPtr)
        {
            _InitCell();
        }
        public CategoryIconNameCell()
        {
            _InitCell();
        }
        private void _InitCell()
        {
            // The cell starts 200 wide and 24 high and grows in width with its superview. Its
            // height stays fixed unless something else changes it.
            Frame = new RectangleF(0, HEIGHT, WIDTH, HEIGHT);
            AutoresizingMask = NSViewResizingMask.WidthSizable;
            AutoresizesSubviews = true;

            m_aImageView = new NSImageView();
            m_aImageView.Hidden = true;
            // This square HEIGHT×HEIGHT frame is only a placeholder; once an image is set, Layout
            // replaces it with the image's own size.
            m_aImageView.Frame = new CGRect(m_nLeftMargin, 0, HEIGHT, HEIGHT);
            m_aImageView.ImageAlignment = NSImageAlignment.Center;
            m_aImageView.ImageScaling = NSImageScale.None;
            m_aImageView.AutoresizingMask = NSViewResizingMask.MaxXMargin;
            m_aImageView.AccessibilityElement = false;
            AddSubview(m_aImageView);
        }
        public override void Layout()
        {
            if (m_aImageView.Image != null)
            {
                // This centres the image vertically, truncated to whole points. For example, a
                // 24-high frame with an 18-high image gives 12 − 9 = 3, and a 17-high image gives
                // 3.5, which truncates to 3.
                var y = (int)(Frame.Height / 2 - m_aImageView.Image.Size.Height / 2);
                m_aImageView.Frame = new CGRect(m_nLeftMargin, y, m_aImageView.Image.Size.Width, m_aImageView.Image.Size.Height);
            }
            base.Layout();
        }
        public NSFont Font
        {
            get
            {
                return m_aTitleFont;
            }
            set
            {
                m_aTitleFont = value;
                SetNeedsDisplayInRect(Bounds);
            }
        }
        public NSColor TextColor
        {
            get
            {
                return m_aTitleColor;
            }
            set
            {
                m_aTitleColor = value;
                SetNeedsDisplayInRect(Bounds);
            }
        }
        public NSTextAlignment Alignment
        {
            get
            {
                return m_aTextAlignment;
            }
            set
            {
                m_aTextAlignment = value;
            }
        }
        public int SpacingIfFakeImage
        {
            get;
            set;
        }
        public nfloat LeftMargin
        {
            get
            {
                return m_nLeftMargin;
            }
            set
            {
                m_nLeftMargin = value;
                NeedsLayout = true;
            }
        }
        public void SetText(string sValue)
        {
            // A null title becomes empty, so the accessibility label and the drawn text never see
            // null.
            m_sTitle = sValue ?? string.Empty;
            AccessibilityLabel = m_sTitle;
            SetNeedsDisplayInRect(Bounds);
        }
        public void SetText(string sValue, string sSubText)
        {
            m_sTitle = sValue ?? string.Empty;
            // The subtitle is stored as given, including null; DrawRect skips it when it is null
            // or whitespace.
            m_sSubTitle = sSubText;
            AccessibilityLabel = m_sTitle;
            SetNeedsDisplayInRect(Bounds);
        }
        private void SetAccessibilty()
        {
            AccessibilityValue = new NSString(m_sTitle);
        }
        public void SetImage(NSImage aImage)
        {
            // Showing the image view makes DrawRect start the title 8 points to the right of the
            // image's right edge instead of at the left margin.
            m_aImageView.Image = aImage;
            m_aImageView.Hidden = false;
            NeedsLayout = true;
        }

        public override void DrawRect(CGRect dirtyRect)
        {
            base.DrawRect(dirtyRect);
            try
            {
                // Left alignment starts after the visible image or at the margin. The right and
                // centre cases below overwrite x without regard to the image.
                nfloat x = m_aImageView.Hidden ? m_nLeftMargin : m_aImageView.Frame.Right + 8;
                NSString sText = new NSString(m_sTitle ?? string.Empty);
                NSDictionary dict = CreateDict(m_aTitleFont, m_aTitleColor);
                CGRect textSize = SizeForString(sText, dict);
                if (m_aTextAlignment == NSTextAlignment.Right)
                {
                    // For example, a bounds width of 200, text width of 60 and margin of 8 give x
                    // = 132; centring the same text gives 100 − 30 = 70.
                    x = Bounds.Width - textSize.Size.Width - m_nLeftMargin;
                }
                if (m_aTextAlignment == NSTextAlignment.Center)
                {
                    x = Bounds.Width / 2 - textSize.Size.Width / 2;
                }
                // The text is vertically centred using its measured height, so a different font
                // size stays centred within the 24-point row.
                CGRect textDrawRect = new CGRect(x, (Bounds.Height - textSize.Size.Height) / 2, textSize.Size.Width, textSize.Size.Height);
                DrawString(sText, dict, textDrawRect);

                // subtitle
                if (!string.IsNullOrWhiteSpace(m_sSubTitle) && m_aTextAlignment == NSTextAlignment.Left)
                {
                    // The subtitle is drawn 4 points after the title's measured right edge with
                    // its own font and colour. It is centred on its own height, so titles and
                    // subtitles of different sizes still line up on the row's middle.
                    NSString sSubText = new NSString(m_sSubTitle ?? string.Empty);
                    NSDictionary dictSub = CreateDict(m_aSubTitleFont, m_aSubTitleColor);
                    CGRect subTextSize = SizeForString(sSubText, dictSub);
                    CGRect textDrawSubRect = new CGRect(textDrawRect.Right + 4, (Bounds.Height - subTextSize.Size.Height) / 2, subTextSize.Size.Width, subTextSize.Size.Height);
                    DrawString(sSubText, dictSub, textDrawSubRect);
                }
            }
            catch (Exception)
            {
                // nothing special
            }
        }

        private void DrawString(NSString aNSString, NSDictionary aDict, CGRect aRect)
        {
            aNSString.DrawInRect(aRect, aDict);
        }

        private static CGRect SizeForString(NSString aNSString, NSDictionary aDict)
        {
            // The 9999×9999 limit acts as unbounded space, so a single-line string measures to its
            // natural width instead of wrapping.
            CGSize size = new CGSize(9999, 9999);
            return aNSString.BoundingRectWithSize(size, NSStringDrawingOptions.UsesLineFragmentOrigin, aDict);
        }

        private static NSDictionary CreateDict(NSFont aFont, NSColor aColor)
        {
            NSObject[] values = { aFont, aColor };
            NSObject[] keys = { NSStringAttributeKey.Font, NSStringAttributeKey.ForegroundColor };
            // Values and keys are paired by index, so the font maps to the font attribute and the
            // colour to the foreground-colour attribute.
            return NSDictionary.FromObjectsAndKeys(values, keys);
        }
    }
}
