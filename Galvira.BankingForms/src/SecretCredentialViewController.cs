/*
 * Builds the credential part of the secret dialog in two passes. The first pass collects only the
 * rows that apply to this credential and sums their heights. The second pass places the rows from
 * the top down in one container that stretches with the window. The controls it keeps in fields
 * (user name, secret, save checkbox) are assigned only when their row is built. The user name and
 * checkbox fields stay unset by this call when the credential has no user name or no save option.
 */
using System.Collections.Generic;
using AppKit;
using CoreGraphics;
using Galvira.AuthUI;
using Galvira.Forms;

namespace Galvira.BankingForms
{
    /// <summary>
    /// The credential part of the dialog: the prompt, the user name, the secret field and the
    /// option to save the secret, stacked from the top.
    /// </summary>
    public partial class SecretCredentialViewController
    {
        private NSView _CreateCredentialView(AuthCredential aCredential)
        {
            // Rows span the window width, less VMARGIN on each side.
            nfloat fWidth = m_fWindowWidth - 2 * VMARGIN;
            List<NSView> vRows = new List<NSView>();

            if (!string.IsNullOrEmpty(aCredential.Prompt))
            {
                vRows.Add(ElementFactory.CreateReadOnlyTextView(aCredential.Prompt, fWidth));
            }

            // The user name is shown only when the credential has one, and can be changed only
            // when the flag allows it.
            if (aCredential.UserNameValue != null)
            {
                m_aUserNameLabel = ElementFactory.CreateLabel(Txt.Get("SecretCredentialViewController_UserName"), false);
                m_aUserTextBox = FormComponentFactoryImpl.CreateTextField();
                m_aUserTextBox.StringValue = aCredential.UserNameValue;
                m_aUserTextBox.Editable = aCredential.Flags.HasFlag(AuthCredentialFlags.EditableUsername);
                m_aUserTextBox.AccessibilityLabel = m_aUserNameLabel.StringValue;
                m_aUserTextBox.SetFrameSize(new CGSize(fWidth, TEXTFIELDHEIGHT));
                vRows.Add(m_aUserNameLabel);
                vRows.Add(m_aUserTextBox);
            }

            m_aSecretTextLabel = ElementFactory.CreateLabel(aCredential.SecretLabel, false);
            m_aSecretTextField = FormComponentFactoryImpl.CreateSecureTextField();
            m_aSecretTextField.AccessibilityLabel = m_aSecretTextLabel.StringValue;
            m_aSecretTextField.SetFrameSize(new CGSize(fWidth, TEXTFIELDHEIGHT));
            // OnSecretTextFieldChange is called on each edit of the secret.
            m_aSecretTextField.Changed += OnSecretTextFieldChange;
            vRows.Add(m_aSecretTextLabel);
            vRows.Add(m_aSecretTextField);

            // The checkbox exists only with the save option; _Validate checks the secret only then.
            if ((aCredential.Flags & AuthCredentialFlags.SaveSecretOption) != 0)
            {
                m_aSaveSecretCheckbox = new NSButton();
                m_aSaveSecretCheckbox.SetButtonType(NSButtonType.Switch);
                m_aSaveSecretCheckbox.Title = Txt.Get("SecretCredentialViewController_SaveSecret");
                // The checkbox starts from the choice already stored in the credential.
                m_aSaveSecretCheckbox.State = aCredential.SaveSecretValue ? NSCellStateValue.On : NSCellStateValue.Off;
                m_aSaveSecretCheckbox.SetFrameSize(new CGSize(fWidth, BUTTONHEIGHT));
                m_aSaveOptionDisclaimer = ElementFactory.CreateReadOnlyTextView(Txt.Get("SecretCredentialViewController_SaveSecretDisclaimer"), fWidth);
                vRows.Add(m_aSaveSecretCheckbox);
                vRows.Add(m_aSaveOptionDisclaimer);
            }

            // Starting at -PADDING puts one PADDING between neighbouring rows but none after the
            // last. Rows 20, 22 and 17 high with PADDING 8 give -8 + 28 + 30 + 25 = 75, which is
            // 59 plus two gaps. The secret label and field are always added, so the list is never
            // empty.
            nfloat fHeight = -PADDING;
            foreach (NSView aRow in vRows)
            {
                fHeight += aRow.Frame.Height + PADDING;
            }

            // AppKit's y axis grows upwards, so placing starts at the top and lowers fY by each
            // row and its padding. In the example, the rows land at y 55, 25 and 0, so the last
            // row ends exactly at the bottom.
            NSView aView = new NSView(new CGRect(0, 0, View.Frame.Width, fHeight));
            aView.AutoresizingMask = NSViewResizingMask.WidthSizable;
            nfloat fY = fHeight;
            foreach (NSView aRow in vRows)
            {
                // Every row is forced to the full width fWidth but keeps its own height. That is
                // why the text fields and checkbox set their frame size before this loop.
                aRow.Frame = new CGRect(VMARGIN, fY - aRow.Frame.Height, fWidth, aRow.Frame.Height);
                aRow.AutoresizingMask = NSViewResizingMask.WidthSizable;
                aView.AddSubview(aRow);
                fY -= aRow.Frame.Height + PADDING;
            }
            return aView;
        }
    }
}
