/*
 * Hosts an IBAN entry field on macOS: a text field with a mandatory-marker button and an edit
 * accessory button, all registered with the base component as one view. The enabled and visible
 * state of the component is copied onto the native controls. The accessory button opens an IBAN
 * helper sheet seeded with the current text, then applies the helper's result. The mandatory
 * button shows the current error text in a popover.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreGraphics;

using Galvira.AppBase;
using Galvira.BankingForms;
using Galvira.Forms;

namespace Galvira.BankingForms;

public class IbanComponentImpl : IbanComponent
{
    private NSTextField m_aTextField;
    private NSButton m_aMandatoryButton;
    private NSButton m_aAccessoryButton;

    public IbanComponentImpl(FormPanelImpl aParentFormPanel)
        : base(aParentFormPanel)
    {
        m_aTextField = FormComponentFactoryImpl.CreateTextField();
        m_aMandatoryButton = CreateMandatoryButton();
        // The accessory button is created with the Edit accessory and is wired below to open the
        // helper sheet.
        m_aAccessoryButton = CreateAccessoryButton(FormAccessory.Edit);

        SetComponentView(m_aTextField, m_aMandatoryButton, m_aAccessoryButton, null);
        SetupEditTextEvents(m_aTextField);
        m_aAccessoryButton.Activated += AccessoryButton_Clicked;

		m_aAccessoryButton.AccessibilityTitle = Txt.Get("IbanComponentImpl_AccessoryButton");

		SetUpMandatoryButton(m_aMandatoryButton);

		SetAccessibilty();
	}

    protected override void Dispose(bool fDisposing)
    {
        if (m_aAccessoryButton != null)
        {
            // Detaching the click handler before base disposal means the button no longer calls
            // back into this component.
            m_aAccessoryButton.Activated -= AccessoryButton_Clicked;
        }
        base.Dispose(fDisposing);
    }

    protected override void SetInput(string sInputText)
    {
        // The edit text is set first and then Text, so both the native field and the component
        // value hold the new input.
        SetEditTextInput(sInputText);
        this.Text = sInputText;
    }

    public override NSView GetKeyView()
    {
        return m_aTextField;
    }

    public override void SetNextKeyView(NSView aView)
    {
        m_aTextField.NextKeyView = aView;
    }

    public override void Select()
    {
        // Focus is moved only when the field is already in a window, because without a window
        // there is no first responder to change.
        if (m_aTextField != null && m_aTextField.Window != null)
        {
            m_aTextField.Window.MakeFirstResponder(m_aTextField);
        }
    }

    public override NFloat GetComponentHeight()
    {
        return m_aTextField.Frame.Height;
    }

    public override NSButton GetAccessoryButton()
    {
        return m_aAccessoryButton;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        m_aTextField.Editable = this.EffectiveEnabled;
        // The field stays selectable even when disabled, so the IBAN can still be copied; only
        // editing and the bezel follow the enabled state.
        m_aTextField.Selectable = true;
        m_aTextField.Bezeled = this.EffectiveEnabled;
        m_aAccessoryButton.Enabled = this.EffectiveEnabled;
        // The button is shown only when the component is both visible and enabled;
        // OnVisibleChanged uses the same rule, so either change keeps the two consistent.
        m_aAccessoryButton.Hidden = !(Visible && EffectiveEnabled);
        base.OnEnabledChanged(e);
    }

    public override NSView GetControl()
    {
        return m_aTextField;
    }

    protected override void SetAccessibilty()
    {
        base.SetAccessibilty();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        m_aAccessoryButton.Hidden = !(Visible && EffectiveEnabled);
        Form.Layout();
        base.OnVisibleChanged(e);
    }

    private void AccessoryButton_Clicked(object? sender, EventArgs e)
    {
        // The cast throws if the hosting form is not a BankingPanelImpl, and the helper panel is
        // built from that panel's Model.
        var aFormImplBase = (BankingPanelImpl) Form;
        var aIbanHelperObject = new IbanHelperObject(Text);
        var aIbanHelperPanel = new IbanHelperPanel(aFormImplBase.Model);

        Form.ShowForm(aIbanHelperPanel, aIbanHelperObject, FormMode.Sheet);

        // The helper object is read back only after ShowForm returns.
        SelectionFromIbanHelper(aIbanHelperObject);
    }

    private void MandatoryButton_Clicked(object? sender, EventArgs e)
    {
        string message = ErrorText;
        // Without error text there is nothing to explain, so no popover is shown.
        if (message == null)
        {
            return;
        }

        var aPopover = PopoverHelper.GetMandatoryPopover(message);

        aPopover.Show(new CGRect(), (NSButton) sender, NSRectEdge.MaxXEdge);
    }
}
