/*
 * Draws a payment header: a coloured card at the top with a right-aligned date row above a larger
 * amount row, followed by an optional payee line and an optional multi-line text block. Fonts and
 * their line heights are measured once in the static constructor and shared by every instance.
 * Each setter stores its text and calls _Layout, which places the subviews from the top down and
 * hides empty optional rows. _GetRequiredHeight applies the same empty-string tests to report the
 * height used by IntrinsicContentSize and FittingSize.
 */
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Galvira.AppBase;
using Galvira.Forms;
using Galvira.Mac;

namespace Galvira.BankingForms;

public class PaymentHeaderView : NSView
{
    private const float c_nINNERMARGIN = 0;
    private const float c_nMARGIN = c_nPADDING;
    private const float c_nPADDING = 8;
    private const float c_nSMALLPADDING = 4;

    private static NSFont g_aAmountFont;
    private static NSFont g_aInfoFont;
    private static NSFont g_aNormalFont;
    /// <summary>
    /// The int casts truncate line heights to whole points, so 17.6 becomes 17.
    /// </summary>
    private static int g_nAmountHeight;
    private static int g_nInfoHeight;
    private static int g_nNormalHeight;
    /// <summary>
    /// Card height is margin + margin + date row + amount row + small padding; for example, an info
    /// height of 15 and an amount height of 29 give 8 + 8 + 15 + 29 + 4 = 64.
    /// </summary>
    private static NFloat g_nHeightCard;

    private NSTextField m_aAmountField;
    private NSTextField m_aDateField;
    private NSView m_aCardView;
    private NSTextField m_aPrimaryTextField = null;
    private NSTextField m_aTextLines;

    #region Referenzen

    internal void ValueColor(NSColor aColor)
    {
        m_aAmountField.TextColor = aColor;
    }

    internal string ValueText
    {
        set
        {
            m_aAmountField.StringValue = value ?? string.Empty;
            _Layout();
        }
    }

    internal string DateText
    {
        set
        {
            m_aDateField.StringValue = value ?? string.Empty;
            _Layout();
        }
    }

    internal string PayeeText
    {
        set
        {
            m_aPrimaryTextField.StringValue = value ?? string.Empty;
            // The payee and the text lines change the required height, so the intrinsic size is
            // invalidated before relaying out; amount and date sit in the fixed-height card and do
            // not.
            InvalidateIntrinsicContentSize();
            _Layout();
        }
    }

    internal string TextLines
    {
        set
        {
            m_aTextLines.StringValue = value ?? string.Empty;
            InvalidateIntrinsicContentSize();
            _Layout();
        }
    }

    #endregion Referenzen
    #region Overrides

    /// <summary>
    /// Flipped coordinates put the origin at the top-left, so the y values in _Layout grow downward
    /// and the card sits at the top.
    /// </summary>
    public override bool IsFlipped => true;

    #endregion Overrides
    #region Other methods

    static PaymentHeaderView()
    {
        g_aAmountFont = AppThemeImplBase<NSColor>.Singleton.GetFont(AppThemeFonts.HeaderPayAmount);
        g_aInfoFont = AppThemeImplBase<NSColor>.Singleton.GetFont(AppThemeFonts.Exceptional);
        g_aNormalFont = AppThemeImplBase<NSColor>.Singleton.GetFont(AppThemeFonts.Normal);

        // The layout manager is used here only to measure the default line height of the three
        // fonts.
        var aLayoutManager = new NSLayoutManager();
        g_nAmountHeight = (int) aLayoutManager.DefaultLineHeightForFont(g_aAmountFont);
        g_nInfoHeight = (int) aLayoutManager.DefaultLineHeightForFont(g_aInfoFont);
        g_nNormalHeight = (int) aLayoutManager.DefaultLineHeightForFont(g_aNormalFont);

        // The date row in the info font, then the amount row.
        g_nHeightCard = c_nMARGIN + c_nMARGIN + g_nInfoHeight + g_nAmountHeight + c_nSMALLPADDING;
    }

    public PaymentHeaderView()
    {
        m_aAmountField = ElementFactory.CreateLabel("", false);
        m_aAmountField.Font = g_aAmountFont;
        m_aAmountField.Selectable = true;
        m_aAmountField.Alignment = NSTextAlignment.Right;

        m_aDateField = ElementFactory.CreateLabel("", false);
        m_aDateField.Font = g_aInfoFont;
        m_aDateField.Alignment = NSTextAlignment.Right;
        m_aDateField.Selectable = true;
        m_aDateField.TextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextSecondary;

        m_aCardView = new NSView();
        m_aCardView.WantsLayer = true;
        m_aCardView.Layer.BackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackgroundPanel.CGColor;
        // Corners are rounded only on Big Sur or later; older systems keep square corners.
        if (MacVersion.IsBigSurOrHigher())
        {
            m_aCardView.Layer.CornerRadius = 4;
        }

        m_aCardView.AddSubview(m_aAmountField);
        m_aCardView.AddSubview(m_aDateField);

        this.AddSubview(m_aCardView);

        m_aPrimaryTextField = ElementFactory.CreateLabel("", false);
        m_aPrimaryTextField.Font = g_aNormalFont;
        m_aPrimaryTextField.Alignment = NSTextAlignment.Left;
        m_aPrimaryTextField.Selectable = true;
        m_aPrimaryTextField.TextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary;

        this.AddSubview(m_aPrimaryTextField);

        m_aTextLines = ElementFactory.CreateMultiLineLabel(string.Empty);
        m_aTextLines.TextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextSecondary;
        m_aTextLines.Font = g_aNormalFont;
        m_aTextLines.Selectable = true;

        this.AddSubview(m_aTextLines);
    }

    public override void Layout()
    {
        base.Layout();
        _Layout();
    }

    public override CGSize IntrinsicContentSize
    {
        get
        {
            NFloat nHeight = _GetRequiredHeight();
            return new CGSize(base.Bounds.Width, nHeight);
        }
    }

    public override CGSize FittingSize
    {
        get
        {
            NFloat nHeight = _GetRequiredHeight();
            return new CGSize(base.Bounds.Width, nHeight);
        }
    }

    private NFloat _GetRequiredHeight()
    {
        // Starts from the card plus one margin above and one below; each non-empty optional row
        // adds its height. For example, a card of 64, a normal height of 17, a payee set and no
        // text lines give 8 + 64 + 8 + 17 + 4 = 101.
        NFloat nTotalHeight = c_nMARGIN + g_nHeightCard + c_nMARGIN;

        if (!string.IsNullOrEmpty(m_aPrimaryTextField.StringValue))
        {
            nTotalHeight += g_nNormalHeight + c_nSMALLPADDING;
        }

        if (!string.IsNullOrEmpty(m_aTextLines.StringValue))
        {
            // The height of the wrapped text block is measured for the view's current frame width.
            CGSize aSize = m_aTextLines.SizeThatFits(new CGSize(this.Frame.Width, 0));
            nTotalHeight += aSize.Height;
        }

        return nTotalHeight;
    }

    private void _Layout()
    {
        var nWidth = base.Bounds.Width;

        // The card spans the full width from the top; inside it the date row is placed first and
        // the amount row below it, separated by the small padding.
        m_aCardView.Frame = new CGRect(0, 0, nWidth, g_nHeightCard);
        m_aDateField.Frame = new CGRect(c_nMARGIN, c_nMARGIN, m_aCardView.Frame.Width - c_nMARGIN - c_nMARGIN, g_nInfoHeight);
        m_aAmountField.Frame = new CGRect(c_nMARGIN, c_nMARGIN + g_nInfoHeight + c_nSMALLPADDING, m_aCardView.Frame.Width - c_nMARGIN - c_nMARGIN, g_nAmountHeight);

        // Optional rows start one margin below the card and stack downward; an empty row is hidden
        // and takes no space.
        NFloat nNextY = m_aCardView.Frame.Bottom + c_nMARGIN;
        if (!string.IsNullOrEmpty(m_aPrimaryTextField.StringValue))
        {
            m_aPrimaryTextField.Frame = new CGRect(0, nNextY, nWidth, g_nNormalHeight);
            m_aPrimaryTextField.Hidden = false;
            nNextY += g_nNormalHeight + c_nSMALLPADDING;
        }
        else
        {
            m_aPrimaryTextField.Hidden = true;
        }

        if (!string.IsNullOrEmpty(m_aTextLines.StringValue))
        {
            // The text block height comes from the same SizeThatFits measure that
            // _GetRequiredHeight uses, so the frame matches the reported height.
            var aTextLinesSize = m_aTextLines.SizeThatFits(new CGSize(this.Frame.Width, 0));
            m_aTextLines.Frame = new CGRect(0, nNextY, nWidth, aTextLinesSize.Height);
            m_aTextLines.Hidden = false;
        }
        else
        {
            m_aTextLines.Hidden = true;
        }
    }

    #endregion
}
