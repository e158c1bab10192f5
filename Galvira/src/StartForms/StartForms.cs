using System;
using System.IO;
using Galvira.AppBase;
using Galvira.Forms;
using Galvira.SuperWallet;
using Galvira.Swat;

namespace Galvira.StartForms
{
	/// <summary>
	/// The start window: the wallet file to open, or to create when there is none of that name, and
	/// its password. Submitting hands both to the opener, which closes the window once the wallet is open.
	/// </summary>
	public class StartWalletPanel : FormPanelImpl
	{
		private readonly Action<WalletInfo, Action> m_fnOpen;
		private FormTextComponent m_aFileName;
		private FormPasswordComponent m_aPassword;

		public StartWalletPanel(Action<WalletInfo, Action> fnOpen)
		{
			m_fnOpen = fnOpen;
			FormTitle = Txt.Get("StartWalletPanel_FormTitle");
		}

		public override string FormSubmitButtonText => Txt.Get(File.Exists(m_aFileName?.Text) ? "StartWalletPanel_Open" : "StartWalletPanel_Create");

		/// <summary>The wallet file the window names; setting it clears the password.</summary>
		public string FileName
		{
			get { return m_aFileName.Text; }
			set
			{
				m_aFileName.Text = value;
				m_aPassword.Text = null;
			}
		}

		protected override void OnFormCreate()
		{
			AddHeader(Txt.Get("StartWalletPanel_Header"));
			m_aFileName = AddTextComponent(Txt.Get("StartWalletPanel_FileLabel"), FormTextInputMode.PlainText, FormAccessory.None);
			m_aFileName.Mandatory = true;
			m_aFileName.TextChanged += (sender, e) => UpdateAcceptable();
			m_aPassword = AddPasswordComponent(Txt.Get("StartWalletPanel_PasswordLabel"));
			m_aPassword.Mandatory = true;
		}

		protected override void OnFormFillIn(object aObject)
		{
			FileName = aObject as string;
		}

		/// <summary>A new wallet needs a password that WalletManager does not refuse.</summary>
		protected override string OnFormValidate(object aObject)
		{
			if (!File.Exists(m_aFileName.Text) && WalletManager.GetPasswordRating(m_aPassword.Text, out string sError, out string sHint) == WalletPasswordRating.None)
			{
				return sError;
			}
			return null;
		}

		protected override void OnFormSubmit(object aObject, bool fAddObject, Action fnCloseForm)
		{
			m_fnOpen(new WalletInfo(m_aFileName.Text, m_aPassword.Text), fnCloseForm);
		}
	}

	/// <summary>Takes a licence owner and key; only a key valid for the BANKING feature is kept.</summary>
	public class StartLicensePanel : FormPanelImpl
	{
		private readonly Action m_fnDone;
		private FormTextComponent m_aOwner;
		private FormTextComponent m_aKey;

		public StartLicensePanel(Action fnDone)
		{
			m_fnDone = fnDone;
			FormTitle = Txt.Get("StartLicensePanel_FormTitle");
		}

		protected override void OnFormCreate()
		{
			AddSmallText(Txt.Get("StartLicensePanel_Info"));
			m_aOwner = AddTextComponent(Txt.Get("StartLicensePanel_OwnerLabel"), FormTextInputMode.PlainText, FormAccessory.None);
			m_aOwner.Mandatory = true;
			m_aKey = AddTextComponent(Txt.Get("StartLicensePanel_KeyLabel"), FormTextInputMode.PlainText, FormAccessory.None);
			m_aKey.Mandatory = true;
		}

		protected override string OnFormValidate(object aObject)
		{
			AppLicenseFeature aFeature = App.Singleton.License.Policy.FindFeature("BANKING", null);
			return aFeature != null && aFeature.IsValidKey(m_aOwner.Text, m_aKey.Text) ? null : Txt.Get("StartLicensePanel_InvalidKey");
		}

		protected override void OnFormSubmit(object aObject, bool fAddObject, Action fnCloseForm)
		{
			AppLicenseFeature aFeature = App.Singleton.License.Policy.FindFeature("BANKING", null);
			aFeature.LicenseOwner = m_aOwner.Text;
			aFeature.LicenseKey = m_aKey.Text.Trim().ToUpperInvariant();
			fnCloseForm();
			m_fnDone?.Invoke();
		}
	}
}
