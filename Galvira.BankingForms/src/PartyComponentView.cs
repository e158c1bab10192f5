/*
 * Lays out one row for a party: an optional image column on the left, where a round avatar or a
 * card image sits at the same spot, and two stacked text lines for primary and secondary text. The
 * constructor fixes every frame from the given width, the OS version and ModelOEM.NoAvatar.
 * SetPayee then fills the text and picks which image view to show from the payee tool and type,
 * while SetPayer sets only the text. The Avatar properties forward to the avatar view.
 */
using System;
using AppKit;
using CoreGraphics;
using Galvira.AppBase;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.Mac;

namespace Galvira.BankingForms
{
    public sealed class PartyComponentView : Galvira.Forms.View
    {
        #region Data

        /// <summary>
        /// Used only for the initial frame height; the vertical positions of the subviews are
        /// computed from the static Height property.
        /// </summary>
        private static float HEIGHT = 48;

        private const int HMARGIN = 12;
        private const int VPADDING = 8;
        private const int HPADDING = 8;
        private const int ICONSIZE = 48;
        private const int MAINITEMHEIGHT = 18;
        private const int SUBITEMHEIGHT = 14;
        private const int BALANCEWIDTH = 180;
        private const int AVATARHEIGHT = 36;
        /// <summary>
        /// Width of the image column: the 36-point avatar plus 20, so 56 points.
        /// </summary>
        private const int IMAGECONTAINERWIDTH = AVATARHEIGHT + 20;
        private const int CARDHEIGHT = 30;
        private const int CARDWIDTH = 44;

        private readonly NSTextField m_aSubTitle;
        private readonly NSTextField m_aMainTitle;
        private Galvira.Forms.AvatarView m_aAvatarView;
        private NSImageView m_aCardView;

        #endregion

        #region C'tor 

        public PartyComponentView(nfloat fWidth)
          : base(new CGRect(0, 0, fWidth, HEIGHT))
        {
            // Example on Big Sur or later, with avatars and fWidth 300: the text width is 300 - 12
            // - 36 = 252 and the text x is 56. Before Big Sur everything starts 12 points further
            // right and the width loses another 12.
            nfloat nTotalWidth = fWidth - HMARGIN;
            nfloat nDynamicX = 0;

            if (!MacVersion.IsBigSurOrHigher())
            {
                nDynamicX = HMARGIN;
                nTotalWidth = nTotalWidth - HMARGIN;
            }

            if (!ModelOEM.NoAvatar)
            {
                nTotalWidth -= AVATARHEIGHT;

                m_aCardView = new NSImageView();
                // Both image views are centred in the 56-point column using integer halves and
                // Height 52. The card's x is nDynamicX + 28 - 22 = +6 and its y is 26 - 15 = 11.
                // The avatar's x is nDynamicX + 28 - 18 = +10 and its y is 26 - 18 = 8.
                m_aCardView.Frame = new CGRect(nDynamicX + IMAGECONTAINERWIDTH / 2 - CARDWIDTH / 2, (Height / 2) - (CARDHEIGHT / 2), CARDWIDTH, CARDHEIGHT);
                m_aCardView.Hidden = true;
                AddSubview(m_aCardView);

                m_aAvatarView = new Galvira.Forms.AvatarView();
                m_aAvatarView.Frame = new CGRect(nDynamicX + IMAGECONTAINERWIDTH / 2 - AVATARHEIGHT / 2, Height / 2f - AVATARHEIGHT / 2f, AVATARHEIGHT, AVATARHEIGHT);
                m_aAvatarView.Hidden = true;
                AddSubview(m_aAvatarView);

                nDynamicX += IMAGECONTAINERWIDTH;
            }

            // With Height 52, nMainY is 26 - 14 = 12. The subtitle spans y 12 to 26 and the main
            // title runs from 26 to 44, so the line between the two texts lies on the row's
            // vertical midline.
            nfloat nMainY = Height / 2f - SUBITEMHEIGHT;
            m_aMainTitle = new NSTextField(new CGRect(nDynamicX, nMainY + SUBITEMHEIGHT, nTotalWidth, MAINITEMHEIGHT));
            m_aMainTitle.Selectable = false;
            m_aMainTitle.Editable = false;
            m_aMainTitle.BackgroundColor = NSColor.Clear;
            m_aMainTitle.Bordered = false;
            m_aMainTitle.Font = AppTheme.GetFont(AppThemeFonts.ListPrimary);
            m_aMainTitle.TextColor = AppTheme.ShinyColorTextPrimary;
            AddSubview(m_aMainTitle);

            m_aSubTitle = new NSTextField(new CGRect(nDynamicX, nMainY, nTotalWidth, SUBITEMHEIGHT));
            m_aSubTitle.Selectable = false;
            m_aSubTitle.Editable = false;
            m_aSubTitle.BackgroundColor = NSColor.Clear;
            m_aSubTitle.Bordered = false;
            // Single-line mode keeps a long secondary text on one line instead of wrapping inside
            // the 14-point height.
            m_aSubTitle.Cell!.UsesSingleLineMode = true;
            m_aSubTitle.Font = AppTheme.GetFont(AppThemeFonts.ListSecondary);
            m_aSubTitle.TextColor = AppTheme.ShinyColorTextSecondary;
            AddSubview(m_aSubTitle);

            AutoresizingMask = NSViewResizingMask.WidthSizable;
            AutoresizesSubviews = true;
            DrawBorders = BorderSides.None;             // Cell borders are not needed here, since we have cell view lines
            BorderColor = AppTheme.ShinyColorDivider;
            Border = true;
        }

        #endregion

        #region Methods

        public static float Height { get {return 52; } }

        public void SetPayee(PayeeWrapper aPayeeWrapper)
        {
            m_aMainTitle.StringValue = aPayeeWrapper.ListPrimaryText ?? string.Empty;
            m_aSubTitle.StringValue = aPayeeWrapper.ListSecondaryText ?? string.Empty;

            // Entries whose PayeeTool is not None show their OverrideImage as a rounded, unscaled
            // avatar on the branding background.
            if (aPayeeWrapper.PayeeTool != PayeeTool.None)
            {
                if (!ModelOEM.NoAvatar)
                {
                    m_aAvatarView.Hidden = false;
                    m_aCardView.Hidden = true;
                    AvatarImage = aPayeeWrapper.OverrideImage;
                    AvatarDrawBackgroundUnconditionally = true;
                    AvatarRounded = true;
                    AvatarUIViewContentMode = NSImageScale.None;
                    AvatarBackground = AppTheme.ShinyColorBranding;
                }
            }
            else
            {
                // Without avatars only the text is set. Both image view fields are null in that
                // case, which is why each branch checks NoAvatar.
                if (!ModelOEM.NoAvatar)
                {
                    switch (aPayeeWrapper.PayeeType)
                    {
                        case PayeeTypes.DigitalPayment:    
                            m_aCardView.Image = aPayeeWrapper.LoadAvatarImage();
                            m_aAvatarView.Hidden = true;
                            m_aCardView.Hidden = false;
                            break;

                        case PayeeTypes.Private:
                        case PayeeTypes.Company:
                        case PayeeTypes.Employee:
                            // Without a Payee object no image or initials are set, so the avatar
                            // is shown with whatever it held before.
                            if (aPayeeWrapper.Payee != null)
                            {
                                AvatarImage = aPayeeWrapper.LoadAvatarImage();
                                AvatarIntials = aPayeeWrapper.Payee.Initials;    
                                AvatarRounded = aPayeeWrapper.Payee.PayeeType == PayeeTypes.DigitalPayment ? false : true;
                            }

                            m_aAvatarView.Hidden = false;
                            m_aCardView.Hidden = true;
                            break;
                        default:
                            m_aCardView.Hidden = true;
                            m_aAvatarView.Hidden = true;
                            break;
                    }
                }
            }
        }

        public void SetPayer(PayerWrapper aPayerWrapper)
        {

            m_aMainTitle.StringValue = aPayerWrapper.ListPrimaryText ?? string.Empty;
            m_aSubTitle.StringValue = aPayerWrapper.ListSecondaryText ?? string.Empty;
        }

        /// <summary>
        /// The initials and image accessors skip a missing avatar view, but the other avatar
        /// properties dereference it directly and so need ModelOEM.NoAvatar to be false.
        /// </summary>
        public string? AvatarIntials { get => m_aAvatarView?.PlaceHolder; set { if (m_aAvatarView != null) m_aAvatarView.PlaceHolder = value; } }
        public NSImage? AvatarImage { get => m_aAvatarView?.Image; set { if (m_aAvatarView != null) m_aAvatarView.Image = value; } }
        public bool AvatarRounded { get => m_aAvatarView.AvatarRounded; set => m_aAvatarView.AvatarRounded = value; }
        public bool AvatarDrawBackgroundUnconditionally { get => m_aAvatarView.DrawBackgroundUnconditionally; set => m_aAvatarView.DrawBackgroundUnconditionally = value; }
        public NSImageScale AvatarUIViewContentMode { get => m_aAvatarView.AvatarUIViewContentMode; set => m_aAvatarView.AvatarUIViewContentMode = value; }
        public NSColor AvatarBackground { get => m_aAvatarView.AvatarBackgroundColor; set => m_aAvatarView.AvatarBackgroundColor = value; }

        public void SetSelected(bool fSelected)
        {
            m_aMainTitle.TextColor = AppTheme.ShinyColorTextPrimary;                
            m_aSubTitle.TextColor = AppTheme.ShinyColorTextSecondary;               
        }

        #endregion
    }
}
