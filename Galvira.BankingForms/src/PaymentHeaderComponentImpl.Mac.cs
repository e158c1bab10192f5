/*
 * Passes the payment header component's values to a PaymentHeaderView on macOS. Each change
 * handler copies the updated value (amount text, date, payee or text lines) into the view before
 * calling base. The amount is coloured with the theme's plus or minus colour according to its
 * sign. Changes that can alter the view's height trigger a form layout, which then asks
 * GetComponentHeight for the view's fitting height.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;
using Galvira.AppBase;
using Galvira.BankingForms;
using Galvira.Forms;

namespace Galvira.BankingForms;

public class PaymentHeaderComponentImpl : PaymtHeaderComponent
{
    private NSColor m_aPlusColor;
    private NSColor m_aMinusColor;

    private PaymentHeaderView m_aPaymtHeaderView;

    public PaymentHeaderComponentImpl(FormPanelImpl aPanel)
        : base(aPanel)
    {
        m_aPaymtHeaderView = new PaymentHeaderView();
        SetComponentView(m_aPaymtHeaderView, null, null, null);

        // The colours are fetched once at construction; a value of zero counts as plus, because
        // the test is >= 0.
        m_aPlusColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPlusAmount;
        m_aMinusColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextMinusAmount;

        m_aPaymtHeaderView.ValueText = this.ValueText;
        m_aPaymtHeaderView.ValueColor(this.Value >= 0 ? m_aPlusColor : m_aMinusColor);
        m_aPaymtHeaderView.DateText = this.DateText;
    }

    public override bool HasReadOnlyView => false;

    protected override void OnValueChanged(EventArgs e)
    {
        m_aPaymtHeaderView.ValueText = this.ValueText;
        m_aPaymtHeaderView.ValueColor(this.Value >= 0 ? m_aPlusColor : m_aMinusColor);
        base.OnValueChanged(e);
    }

    protected override void OnCurrencyChanged(EventArgs e)
    {
        // A currency change alters only the formatted text and not the sign, so the colour is left
        // as it is.
        m_aPaymtHeaderView.ValueText = this.ValueText;
        base.OnCurrencyChanged(e);
    }

    protected override void OnDateChanged(EventArgs e)
    {
        m_aPaymtHeaderView.DateText = this.DateText;
        base.OnDateChanged(e);
    }

    protected override void OnPayeeNameChanged(EventArgs e)
    {
        m_aPaymtHeaderView.PayeeText = this.PayeeName;
        base.OnPayeeNameChanged(e);
        // The payee and text lines change the header's height, so the form is laid out again after
        // base has handled the change.
        _InvalidateSize();
    }

    protected override void OnTextLinesChanged(EventArgs e)
    {
        // The lines are joined with newlines into one multi-line label string; null stays null,
        // and the view turns that into an empty string and hides the text block.
        m_aPaymtHeaderView.TextLines = (this.TextLines != null) ? string.Join("\n", this.TextLines) : null;
        base.OnTextLinesChanged(e);
        _InvalidateSize();
    }

    private void _InvalidateSize()
    {
        Form.Layout();
    }

    public override NFloat GetComponentHeight()
    {
        NFloat nHeight = m_aPaymtHeaderView.FittingSize.Height;
        // Resizes the view to its fitting height while keeping its current width, and marks it for
        // layout so the subviews are placed for the new size.
        m_aPaymtHeaderView.SetFrameSize(new CGSize(m_aPaymtHeaderView.Frame.Width, nHeight));
        m_aPaymtHeaderView.NeedsLayout = true;
        return nHeight;
    }

    public override NSView GetControl()
    {
        // Returns null because the header has no input control of its own.
        return null;
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        m_aPaymtHeaderView.Hidden = !Visible;
        Form.Layout();
        base.OnVisibleChanged(e);
    }
}
