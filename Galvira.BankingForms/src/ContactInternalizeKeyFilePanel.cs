/*
 * Shows a form that asks for a password and, on submit, has the online contact internalize its key
 * file with it. InternalizeKeyFile opens the form only for a contact that allows it, and there is
 * nothing to pre-fill. On submit a null or empty result closes the form, while any other text is
 * shown as an alert and the form stays open so the user can enter another password.
 */
namespace Galvira.BankingForms
{
  using System;

  using Galvira.AppTool;
  using Galvira.Forms;
  using Galvira.FinModel;

  public sealed class ContactInternalizeKeyFilePanel : BankingPanelImpl
  {
    #region Private Fields
    //──────────────────────────────────────────────────────────────────────
    //  Private Fields
    //──────────────────────────────────────────────────────────────────────

    private FormPasswordComponent m_aPasswordTextBox;

    #endregion
    #region Public Properties
    //──────────────────────────────────────────────────────────────────────
    //  Public Properties
    //──────────────────────────────────────────────────────────────────────

    public static string Caption => Txt.Get("ContactInternalizeKeyFilePanel_Caption");

    #endregion
    #region Public Methods
    //──────────────────────────────────────────────────────────────────────
    //  Public Methods
    //──────────────────────────────────────────────────────────────────────

    public static void InternalizeKeyFile(IFormHost aFormHost, OnlineContact aContact)
    {
      // A null contact or one that cannot internalize its key file gets no form and no message.
      if (aContact != null && aContact.CanInternalizeKeyFile)
      {
        ContactInternalizeKeyFilePanel aPanel = new ContactInternalizeKeyFilePanel(aContact.Model);
        aFormHost.ShowForm(aPanel, aContact, FormMode.Normal);
      }
    }

    #endregion
    #region FormPanel methods
    //───────────────────────────────
    //  FormPanel methods
    //───────────────────────────────

    public ContactInternalizeKeyFilePanel(Model aModel) : base(aModel)
    {
      FormTitle = Caption;
    }

    protected override void OnFormCreate()
    {
      AddHeader(Txt.Get("ContactInternalizeKeyFilePanel_Heading"));
      AddSmallText(Txt.Get("ContactInternalizeKeyFilePanel_InfoText"));

      // The password is not marked mandatory, so an empty field can be submitted and reaches the
      // contact as an empty string.
      m_aPasswordTextBox = AddPasswordComponent(Txt.Get("ContactInternalizeKeyFilePanel_PasswordLabel"));
    }

    protected override void OnFormFillIn(object aObject)
    {
    }

    public override string FormSubmitButtonText => Txt.Get("ContactInternalizeKeyFilePanel_Button");

    protected override void OnFormSubmit(object aObject, bool fAddObject, Action fnCloseForm)
    {
      this.FormReadOut(fAddObject);
      OnlineContact aContact = (OnlineContact) aObject;
      string sPassword = m_aPasswordTextBox.Text ?? string.Empty;
      string sErrorMessage = aContact.InternalizeKeyFile(sPassword);
      // Null and empty are both treated as success; only non-empty text is an error.
      if (string.IsNullOrEmpty(sErrorMessage))
      {
        fnCloseForm();
      }
      else
      {
        this.ShowAlert(FormTitle, sErrorMessage, null);
      }
    }

    #endregion
  }
}
