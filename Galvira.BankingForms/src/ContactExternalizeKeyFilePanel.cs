/*
 * Shows a form that exports an online contact's key file to a file the user picks, protected by a
 * new file password, and passes the externalize check box on to the contact as a flag.
 * ExternalizeKeyFile opens the form only for a contact that allows it; OnFormCreate builds the
 * fields, OnFormFillIn suggests a file name, and OnFormAcceptable and OnFormValidate gate the two
 * new-password fields. OnFormSubmit captures the passwords and hands the file save component a
 * callback, which runs _ExportToPath with the chosen path. Typing in the contact password field
 * overwrites both new-password fields with the same text.
 */
namespace Galvira.BankingForms
{
  using System;

  using Galvira.AppTool;
  using Galvira.Forms;
  using Galvira.FinModel;

  public sealed class ContactExternalizeKeyFilePanel : BankingPanelImpl
  {
    #region Private Fields
    //──────────────────────────────────────────────────────────────────────
    //  Private Fields
    //──────────────────────────────────────────────────────────────────────

    private FormPasswordComponent m_aContactPasswordTextBox;
    private FormPasswordComponent m_aNewFilePasswordTextBox;
    private FormPasswordComponent m_aRepeatTextBox;
    private FormCheckBoxComponent m_aExternalizeKeyFileCheckBox;
    private FormFileSaveComponent m_aFileSaveComp;

    #endregion
    #region Public Properties
    //──────────────────────────────────────────────────────────────────────
    //  Public Properties
    //──────────────────────────────────────────────────────────────────────

    public static string Caption => Txt.Get("ContactExternalizeKeyFilePanel_Caption");

    #endregion
    #region Public Methods
    //──────────────────────────────────────────────────────────────────────
    //  Public Methods
    //──────────────────────────────────────────────────────────────────────

    public static void ExternalizeKeyFile(IFormHost aFormHost, OnlineContact aContact)
    {
      // A null contact or one that cannot externalize its key file gets no form and no message.
      if (aContact != null && aContact.CanExternalizeKeyFile)
      {
        ContactExternalizeKeyFilePanel aPanel = new ContactExternalizeKeyFilePanel(aContact.Model);
        aFormHost.ShowForm(aPanel, aContact, FormMode.Normal);
      }
    }

    #endregion
    #region FormPanel methods
    //───────────────────────────────
    //  FormPanel methods
    //───────────────────────────────

    public ContactExternalizeKeyFilePanel(Model aModel) : base(aModel)
    {
      FormTitle = Caption;
    }

    protected override void OnFormCreate()
    {
      AddHeader(Txt.Get("ContactExternalizeKeyFilePanel_ExportHeading"));
      AddSmallText(Txt.Get("ContactExternalizeKeyFilePanel_ExportInfo"));
      m_aContactPasswordTextBox = AddPasswordComponent(Txt.Get("ContactExternalizeKeyFilePanel_PasswordLabel"));
      m_aContactPasswordTextBox.Mandatory = true;
      // Each edit of the contact password copies it into both new-password fields, so by default
      // the file gets the same password.
      m_aContactPasswordTextBox.TextChanged += ContactPasswordTextBox_TextChanged;

      AddSmallText(Txt.Get("ContactExternalizeKeyFilePanel_KeyFilePasswordText"));
      m_aNewFilePasswordTextBox = AddPasswordComponent(Txt.Get("ContactExternalizeKeyFilePanel_NewPasswordLabel"));
      m_aNewFilePasswordTextBox.Mandatory = true;
      // Both new-password fields need at least 6 characters; whether they match is checked in
      // OnFormAcceptable and OnFormValidate.
      m_aNewFilePasswordTextBox.MinLength = 6;
      m_aRepeatTextBox = AddPasswordComponent(Txt.Get("ContactExternalizeKeyFilePanel_RepeatLabel"));
      m_aRepeatTextBox.Mandatory = true;
      m_aRepeatTextBox.MinLength = 6;

      AddHeader(Txt.Get("ContactExternalizeKeyFilePanel_ExternalizeHeading"));
      AddSmallText(Txt.Get("ContactExternalizeKeyFilePanel_ExternalizeInfo"));
      m_aExternalizeKeyFileCheckBox = AddCheckBoxComponent(null, Txt.Get("ContactExternalizeKeyFilePanel_ExternalizeCheckBox"));
      m_aFileSaveComp = AddFileSaveComponent(Txt.Get("ContactExternalizeKeyFilePanel_FileNameLabel"));
      m_aFileSaveComp.DefaultFileNameExtension = KeyFiles.DefaultKeyFileSuffix;
      m_aFileSaveComp.Mandatory = true;
    }

    protected override void OnFormFillIn(object aObject)
    {
      OnlineContact aContact = (OnlineContact) aObject;
      // The contact name is used without its extension, e.g. "Main.Office" gives "Main"; if
      // nothing remains, the user ID is used instead.
      string sFileName = System.IO.Path.GetFileNameWithoutExtension(aContact.ContactName);
      if (string.IsNullOrEmpty(sFileName))
      {
        sFileName = aContact.UserID;
      }
      m_aFileSaveComp.Text = sFileName;
    }

    protected override bool OnFormAcceptable()
    {
      // Only lengths are compared here, e.g. 8 and 7 characters keep the form unacceptable; the
      // exact text match is left to OnFormValidate.
      int nPasswordLength = m_aNewFilePasswordTextBox.TextLength;
      int nRepeatLength = m_aRepeatTextBox.TextLength;
      return nPasswordLength == nRepeatLength && base.OnFormAcceptable();
    }

    protected override string OnFormValidate(object aObject)
    {
      string sPassword = m_aNewFilePasswordTextBox.Text ?? string.Empty;
      string sRepeat = m_aRepeatTextBox.Text ?? string.Empty;
      // On a mismatch both fields are cleared and focus moves to the first so the user retypes
      // both, and the mismatch message is returned.
      if (sPassword != sRepeat)
      {
        m_aNewFilePasswordTextBox.Text = null;
        m_aRepeatTextBox.Text = null;
        m_aNewFilePasswordTextBox.Select();
        return Txt.Get("ContactExternalizeKeyFilePanel_PasswordMismatch");
      }

      // For this one OEM name the new password must also get a rating other than None; otherwise
      // the rating's security hint is returned as the error.
      if (ModelOEM.OEMName == "OBDEVAN")
      {
        string sErrorMessage, sFmtSecurityHint;
        if (Galvira.Swat.WalletManager.GetPasswordRating(sPassword, out sErrorMessage, out sFmtSecurityHint) == Galvira.Swat.WalletPasswordRating.None)
        {
          return sFmtSecurityHint;
        }
      }

      return base.OnFormValidate(aObject);
    }

    protected override void OnFormSubmit(object aObject, bool fAddObject, Action fnCloseForm)
    {
      this.FormReadOut(fAddObject);
      OnlineContact aContact = (OnlineContact) aObject;
      // Both passwords are read now, before the save dialog; the check box is read later inside
      // the callback, once the path is known.
      string sPassword = m_aContactPasswordTextBox.Text ?? string.Empty;
      string sFilePassword = m_aNewFilePasswordTextBox.Text ?? string.Empty;

      // SaveFile receives the export as a callback that returns true on success, along with the
      // close action.
      m_aFileSaveComp.SaveFile
      (
        sFilePath =>
        {
          bool fAdoptKeyFile = m_aExternalizeKeyFileCheckBox.Checked;
          return _ExportToPath(aContact, sPassword, sFilePath, sFilePassword, fAdoptKeyFile);
        },
        fnCloseForm
      );
    }

    /// <summary>
    /// The submit label follows the check box's current state.
    /// </summary>
    public override string FormSubmitButtonText => m_aExternalizeKeyFileCheckBox.Checked ? Txt.Get("ContactExternalizeKeyFilePanel_ExternalizeButton") : Txt.Get("ContactExternalizeKeyFilePanel_ExportButton");

    #endregion
    #region Private Methods
    //──────────────────────────────────────────────────────────────────────
    //  Private Methods
    //──────────────────────────────────────────────────────────────────────

    private void ContactPasswordTextBox_TextChanged(object sender, EventArgs e)
    {
      m_aRepeatTextBox.Text = m_aNewFilePasswordTextBox.Text = m_aContactPasswordTextBox.Text;
    }

    private bool _ExportToPath(OnlineContact aContact, string sPassword, string sFilePath, string sFilePassword, bool fAdoptKeyFile)
    {
      // The contact reports the outcome as a string: null is success, an empty string is failure
      // with nothing to show, and any other text is shown to the user and also counts as failure.
      string sErrorMessage = aContact.ExternalizeKeyFile(sFilePath, sPassword, sFilePassword, fAdoptKeyFile);
      if (sErrorMessage == null)
      {
        return true;
      }
      else
      {
        if (sErrorMessage == string.Empty)
        {
          return false;
        }
        else
        {
          this.ShowInfo(null, sErrorMessage, null);
          return false;
        }
      }
    }

    #endregion
  }
}
