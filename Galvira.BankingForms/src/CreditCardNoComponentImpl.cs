/*
 * Form component for entering a credit card number in a single text field with a
 * mandatory-indicator button. It forwards input, focus and key-view chaining to the text field,
 * and mirrors the enabled state and hint onto that field.
 */
using System;
using AppKit;
using Galvira.Forms;
using Galvira.Mac;

namespace Galvira.BankingForms
{
    public class CreditCardNoComponentImpl : CreditCardNoComponent
    {
        private NSTextField m_aTextField;
        private NSButton m_aMandatoryButton;

        public CreditCardNoComponentImpl(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
        {
            m_aTextField = FormComponentFactoryImpl.CreateTextField();
            m_aMandatoryButton = CreateMandatoryButton();

            SetUpMandatoryButton(m_aMandatoryButton);
            // The text field's edit events are wired through the base class, which then handles
            // changes to the typed value.
            SetupEditTextEvents(m_aTextField);

            SetComponentView(m_aTextField, m_aMandatoryButton);
            SetAccessibilty();
        }
        protected override void SetInput(string sInputText)
        {
            SetEditTextInput(sInputText);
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
            // Focus can only be moved once the field is in a window; before that the call does
            // nothing.
            if (m_aTextField != null && m_aTextField.Window != null)
            {
                m_aTextField.Window.MakeFirstResponder(m_aTextField);
            }
        }
        public override nfloat GetComponentHeight()
        {
            return m_aTextField.Frame.Height;
        }
        protected override void OnEnabledChanged(EventArgs e)
        {
            m_aTextField.Enabled = EffectiveEnabled;
            // A disabled field is also drawn without its bezel, so it reads as plain text.
            m_aTextField.Bezeled = EffectiveEnabled;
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
        protected override void OnHintChanged(EventArgs e)
        {
            // A null hint becomes an empty placeholder.
            m_aTextField.Cell.SetPlaceHolderColorText(Hint ?? string.Empty);
            base.OnHintChanged(e);
        }
    }
}
