using System;
using System.IO;
using System.Linq;
using AppKit;
using CoreGraphics;
using Galvira.BankingForms;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.InAppPurchase;
using Galvira.SuperWallet;
using Galvira.Swat;

namespace Galvira.Banking4
{
	/// <summary>Opens a wallet, or creates it when its file does not exist, into its main window.</summary>
	public static class MainController
	{
		/// <summary>aOnCompletion gets the main window, or null after the alert that says why the wallet did not open.</summary>
		public static void Create(NSWindow aParentWindow, WalletInfo aWalletInfo, Action<NSWindow> aOnCompletion)
		{
			Model aModel = null;
			string sText = null;
			try
			{
				if (File.Exists(aWalletInfo.FileName))
				{
					aModel = Model.Open(aWalletInfo.FileName, aWalletInfo.Password);
				}
				// A new wallet needs a password that WalletManager does not refuse, as in the start window.
				else if (WalletManager.GetPasswordRating(aWalletInfo.Password, out sText, out string sHint) != WalletPasswordRating.None)
				{
					aModel = new Model();
					aModel.Save(aWalletInfo.FileName, aWalletInfo.Password);
				}
			}
			catch (Exception aEx) when (aEx is WalletPasswordException || aEx is IOException || aEx is UnauthorizedAccessException || aEx is InvalidDataException)
			{
				aModel = null;
				sText = aEx is WalletPasswordException ? Txt.Get("MainController_WrongPassword") : aEx.Message;
			}
			if (aModel == null)
			{
				new FormHost(aParentWindow).ShowAlert(Txt.Format("MainController_OpenFailed", aWalletInfo.FileName), sText, null);
				aOnCompletion(null);
				return;
			}
			BankingMainWindowController aController = new BankingMainWindowController(aModel, aWalletInfo.Password);
			aController.Window.MakeKeyAndOrderFront(null);
			aOnCompletion(aController.Window);
		}
	}

	/// <summary>
	/// The main window of the open wallet, titled with its name, showing the model's notifications
	/// and, while the program is unlicensed, the way in to the licence dialog of the App Store build.
	/// It makes the wallet the session's; closing it saves the wallet and ends the session.
	/// </summary>
	public class BankingMainWindowController
	{
		private readonly Model m_aModel;
		private string m_sPassword;
		private readonly NSTextField m_aNotifications;
		private readonly NSButton m_aEnterLicense;

		public BankingMainWindowController(Model aModel, string sPassword)
		{
			m_aModel = aModel;
			m_sPassword = sPassword;
			Window = new NSWindow(new CGRect(0, 0, 640, 400), NSWindowStyle.Titled | NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Resizable, NSBackingStore.Buffered, false);
			Window.Title = Path.GetFileNameWithoutExtension(aModel.FileName);
			NSTextField aHeader = ElementFactory.CreateLabel(Txt.Get("BankingMainWindowController_Notifications"), true);
			aHeader.SetFrameOrigin(new CGPoint(20, 360));
			m_aNotifications = ElementFactory.CreateMultiLineLabel(null);
			m_aNotifications.AccessibilityLabel = aHeader.StringValue;
			m_aNotifications.Frame = new CGRect(20, 60, 600, 290);
			m_aEnterLicense = ElementFactory.CreateTextButton(Txt.Get("BankingMainWindowController_EnterLicense"));
			m_aEnterLicense.SetFrameOrigin(new CGPoint(20, 20));
			m_aEnterLicense.Activated += (sender, e) => InAppStore.Singleton.StartLicenseCode(new FormHost(Window));
			Window.ContentView.AddSubview(aHeader);
			Window.ContentView.AddSubview(m_aNotifications);
			Window.ContentView.AddSubview(m_aEnterLicense);
			Window.WillClose += _WindowWillClose;
			m_aModel.NotificationsChanged += _ModelNotificationsChanged;

			ModelSession.Singleton = new ModelSession(aModel);
			Shared = this;
			RefreshModelNotifications();
		}

		/// <summary>The controller of the open wallet's window; null while none is open.</summary>
		public static BankingMainWindowController Shared { get; private set; }

		public NSWindow Window { get; }

		/// <summary>Has the model make its notifications anew, which the window then shows.</summary>
		public void RefreshModelNotifications()
		{
			m_aModel.ProduceNotifications();
		}

		/// <summary>
		/// Runs an online script in the docket, a sheet over the wallet's window, and returns while
		/// it runs; fnClosed is called once the user has closed the docket.
		/// </summary>
		public void RunOnlineScript(string sCaption, OnlineScript aScript, Action fnClosed)
		{
			NSWindow aSheet = new NSWindow(new CGRect(0, 0, 560, 420), NSWindowStyle.Titled | NSWindowStyle.Resizable, NSBackingStore.Buffered, false);
			OnlineDocketViewController aDocket = new OnlineDocketViewController(new CGRect(0, 0, 560, 420), sCaption);
			aDocket.Title = sCaption;
			aSheet.ContentViewController = aDocket;
			Window.BeginSheet(aSheet, nCode => { });
			aDocket.RunScript(aScript, fnClosed);
		}

		private void _ModelNotificationsChanged(object sender, EventArgs e)
		{
			ModelNotification[] vNotifications = m_aModel.Notifications;
			m_aNotifications.StringValue = vNotifications.Length == 0 ? Txt.Get("BankingMainWindowController_NoNotifications") : string.Join("\n", vNotifications.Select(aNotification => aNotification.Text));
			// While unlicensed, a store that takes licence codes is the way in to the licence dialog.
			m_aEnterLicense.Hidden = ModelLicense.Singleton == null || ModelLicense.Singleton.IsLicensed || InAppStore.Singleton?.CanStartLicenseCode != true;
		}

		private void _WindowWillClose(object sender, EventArgs e)
		{
			m_aModel.NotificationsChanged -= _ModelNotificationsChanged;
			try
			{
				m_aModel.Save(m_aModel.FileName, m_sPassword);
			}
			catch (Exception aEx) when (aEx is IOException || aEx is UnauthorizedAccessException)
			{
				Txt.ShowError("BankingMainWindowController_SaveFailed", m_aModel.FileName, aEx.Message);
			}
			m_sPassword = null;
			if (ModelSession.Singleton?.Model == m_aModel)
			{
				ModelSession.Singleton = null;
			}
			if (Shared == this)
			{
				Shared = null;
			}
		}
	}
}
