/*
 * Drives the banking program end to end. In-process tests start its window program through the
 * private Main of AppDelegate and act on its menus, Apple events and windows. Out-of-process tests
 * launch the built assembly with the test host's own executable and read its output and exit code.
 * _RunProgram hands a test's steps to Ui.Next, runs the program's main loop until the steps
 * terminate it, and rethrows any failure afterwards, so asserts made inside the loop still fail
 * the test. Wallets are temporary files saved under one shared password, and each test puts back
 * the settings, licence keys and environment variables it changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AppKit;
using Foundation;
using Galvira.AppBase;
using Galvira.FinModel;
using Galvira.InAppPurchase;
using Galvira.MacBackingShared;
using StoreKitTest;
using Xunit;

namespace Galvira.Banking4.Tests
{
	public class AppDelegateTests
	{
		/// <summary>
		/// Every wallet the tests create is saved and opened with this password, which is longer
		/// than the six-character minimum that the too-short alert reports.
		/// </summary>
		const string c_sPASSWORD = "Wallet-pw-1";

		public AppDelegateTests()
		{
			// xUnit makes a new instance for every test, so Program.Init runs before each test's
			// program code.
			Program.Init();
		}

		[Fact]
		public void NibStartLocalisesTheEditMenuAndQuitEndsTheProgram()
		{
			string[] vsEdit = null, vsWindow = null;
			_RunProgram(() =>
			{
				NSMenu aMain = NSApplication.SharedApplication.MainMenu;
				// Index 1 of the main menu is the Edit menu; index 0 is the application menu,
				// which holds Quit.
				NSMenuItem aEdit = aMain.Items[1];
				// The menu title and the submenu title come first, then every non-separator item
				// in menu order, matching the key list below.
				vsEdit = new[] { aEdit.Title, aEdit.Submenu.Title }.Concat(aEdit.Submenu.Items.Where(aItem => !aItem.IsSeparatorItem).Select(aItem => aItem.Title)).ToArray();
				vsWindow = NSApplication.SharedApplication.WindowsMenu.Items.Select(aItem => aItem.Title).ToArray();
				Assert.IsType<AppDelegate>(NSApplication.SharedApplication.Delegate);
				// Quit is found by its key equivalent rather than its title. After its action the
				// application is no longer running, which is checked before _RunProgram's own
				// Terminate.
				aMain.Items[0].Submenu.Items.Single(aItem => aItem.KeyEquivalent == "q").PerformAction();
				Assert.False(NSApplication.SharedApplication.IsRunning);
			});
			// The two empty suffixes make the menu title and the submenu title both come from the
			// bare key AppDelegate_MenuItemEdit.
			string[] vsKeys = { "", "", "Undo", "Redo", "Cut", "Copy", "Paste", "Delete", "SelectAll" };
			Assert.Equal(vsKeys.Select(sKey => Txt.Get("AppDelegate_MenuItemEdit" + sKey)), vsEdit);
			Assert.Equal(new[] { "Lock Wallet", "Minimize" }, vsWindow);
		}

		[Fact]
		public void OpenFileAndUrlOpenWalletsAsTheCommandLineDoes()
		{
			// Only the first wallet holds an invoice, and it is due in the past, so that wallet's
			// notifications report it as overdue.
			string sFirst = _NewWallet("First", aModel => aModel.Invoices.Add(new Invoice(aModel) { InvoiceNo = "R7", PayeeName = "Power Co", Amount = 80, CurrencyCode = "EUR", DueDate = new DateTime(2020, 3, 1) }));
			string sSecond = _NewWallet("Second", null);

			// The command line opens the wallet at once; the program stays until it is told to quit. An empty name is no wallet.
			Assert.Equal("Window opened: First" + Environment.NewLine + "Window closed: First", _LaunchAndQuit("-Wallet", sFirst, "-Password", c_sPASSWORD));
			// With an empty wallet name the run opens the start window instead, and that is the
			// only line in its output.
			Assert.Equal("Window opened: Open Wallet", _LaunchAndQuit("-Wallet", "", "-Password", c_sPASSWORD));

			// sNew names a wallet file beside the second one that does not exist yet; it must
			// still not exist once the run ends.
			string sNotifications = null, sOpen = null, sNew = Path.Combine(Path.GetDirectoryName(sSecond), "New.gvw");
			// Starts true so that the assertion after the run fails if the steps never reached the
			// check.
			bool fLicenceOffered = true;
			string sOutput = Ui.Output(() => _RunProgram(() =>
			{
				// The same arguments in a URL; without the App Store the wallet's window offers no licence dialog.
				_SendUrl("galvira-banking4://open?Wallet=" + Uri.EscapeDataString(sFirst) + "&Password=" + c_sPASSWORD);
				sNotifications = Ui.Control<NSTextField>(Ui.Window("First"), "Notifications").StringValue;
				fLicenceOffered = Ui.All(Ui.Window("First").ContentView).OfType<NSButton>().Any(aButton => !aButton.Hidden);

				// No wallet name, or a new wallet with too short a password: the open wallet stays as it is, with its changes.
				ModelSession.Singleton.Model.Invoices.Add(new Invoice(ModelSession.Singleton.Model) { InvoiceNo = "R8" });
				_SendUrl("galvira-banking4://open?Wallet=&Password=" + c_sPASSWORD);
				_SendUrl("galvira-banking4://open?Wallet=" + Uri.EscapeDataString(sNew) + "&Password=");
				// Both refused URLs leave the first wallet loaded, with the unsaved R8 still in
				// it; the reload after the run shows it reached the file.
				Assert.Equal(sFirst, ModelSession.Singleton.Model.FileName);

				// A file from the Finder: the start window asks its password.
				Assert.True(NSApplication.SharedApplication.Delegate.OpenFile(NSApplication.SharedApplication, sSecond));
				NSWindow aStart = Ui.Window("Open Wallet");
				Assert.Equal(sSecond, Ui.Control<NSTextField>(aStart, "Wallet file").StringValue);
				// A wrong password leaves the start window visible and raises an alert. The right
				// one, typed over it, then opens the wallet.
				Ui.Control<NSSecureTextField>(aStart, "Password").TypeText("wrong-pw");
				Ui.Button(aStart, "Open").PerformClick(null);
				Assert.True(aStart.IsVisible);
				Ui.Control<NSSecureTextField>(aStart, "Password").TypeText(c_sPASSWORD);
				Ui.Button(aStart, "Open").PerformClick(null);
				sOpen = ModelSession.Singleton.Model.FileName;
			}));

			Assert.Equal(sSecond, sOpen);
			Assert.False(fLicenceOffered);
			Assert.False(File.Exists(sNew));
			// Reopening the first wallet from disk shows that the invoice added during the run was
			// saved with it.
			Assert.Equal(new[] { "R7", "R8" }, Model.Open(sFirst, c_sPASSWORD).Invoices.Select(aInvoice => aInvoice.InvoiceNo));
			Assert.Contains("not licensed", sNotifications);
			Assert.Contains("Invoice R7 to Power Co over 80.00 EUR was due on", sNotifications);
			// This is the whole sequence of window events and alerts, in order. The first URL's
			// wallet replaces the start window, and the empty name prints nothing. The too-short
			// password gives an alert, and the Finder file brings the start window back before the
			// second wallet replaces the first.
			Assert.Equal(new[] { "Window opened: Open Wallet", "Window opened: First", "Window closed: Open Wallet", "Alert: The wallet " + sNew + " could not be opened. - The password is too short; it needs at least 6 characters.", "Window opened: Open Wallet", "Alert: The wallet " + sSecond + " could not be opened. - The password is wrong.", "Window opened: Second", "Window closed: First", "Window closed: Open Wallet", "Window closed: Second" },
				sOutput.Trim().Split(Environment.NewLine));
		}

		[Fact]
		public void KeepAliveHoldsOffTheLock()
		{
			string sWallet = _NewWallet("Kept", null);
			// fOpenWhileKept starts true because each pass of the loop ANDs its result into it.
			// The other two start at the opposite of what the test expects.
			bool fOpenWhileKept = true, fOpenWhileStopped = false, fLocked = false;
			_RunProgram(() =>
			{
				// A one-second lock timeout makes each 1.5-second wait below longer than the
				// timeout.
				App.Singleton.Settings.SetValue("Swat.LockTimeoutSeconds", "1");
				_SendUrl("galvira-banking4://open?Wallet=" + Uri.EscapeDataString(sWallet) + "&Password=" + c_sPASSWORD);

				// A person types, then clicks, in a window of the program for longer than the timeout.
				NSWindow aWindow = new NSWindow(new CoreGraphics.CGRect(0, 0, 200, 100), NSWindowStyle.Titled, NSBackingStore.Buffered, false);
				NSTextField aField = new NSTextField();
				NSButton aButton = new NSButton();
				aWindow.ContentView.AddSubview(aField);
				aWindow.ContentView.AddSubview(aButton);
				aWindow.MakeKeyAndOrderFront(null);
				foreach (Action fnUser in new Action[] { () => aField.TypeText("a"), () => aButton.PerformClick(null) })
				{
					// Fires every 0.1 seconds, about 15 times over the 1.5-second wait, so no
					// quiet gap reaches the one-second timeout.
					NSTimer aUser = NSTimer.CreateRepeatingScheduledTimer(0.1, aTimer => fnUser());
					_Wait(1.5);
					aUser.Invalidate();
					fOpenWhileKept &= BankingMainWindowController.Shared != null;
				}
				aWindow.Close();

				// After StopTimeOut(true) the wallet stays open even with no activity for longer
				// than the timeout.
				AppDelegate.Singleton.StopTimeOut(true);
				_Wait(1.5);
				fOpenWhileStopped = BankingMainWindowController.Shared != null;

				// After KeepAlive(true) and 2.5 seconds with no activity, the wallet is locked:
				// its window and session are gone and the start window shows.
				AppDelegate.Singleton.KeepAlive(true);
				_Wait(2.5);
				fLocked = BankingMainWindowController.Shared == null && ModelSession.Singleton == null && Ui.Window("Open Wallet").IsVisible;
				// The setting is cleared inside the steps, so it is put back only when nothing
				// above threw.
				App.Singleton.Settings.SetValue("Swat.LockTimeoutSeconds", null);
			});
			Assert.True(fOpenWhileKept);
			Assert.True(fOpenWhileStopped);
			Assert.True(fLocked);
		}

		[Fact]
		public void ConsoleModeRoundTripsAWalletWithItsExitCodes()
		{
			// The wallet file does not exist yet; the first console run creates it.
			string sWallet = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Cmd.gvw");
			string[] vsOpen = { "-Cmd", "-Wallet", sWallet, "-Password", c_sPASSWORD };

			// Each result is the exit code, standard output and standard error, with lines joined
			// by \n whatever the platform's newline is.
			Assert.Equal((0, "Wallet created: " + sWallet + "\nAccount added: Household", ""), _Cmd(vsOpen.Append("-AddAcct").Append("Household").ToArray()));
			// The second run opens the same file and adds to it. An account without options is a
			// current account in EUR, and the lower-case crypto and btc give Crypto Wallet and
			// BTC.
			Assert.Equal((0, "Wallet opened: " + sWallet + "\nAccount added: Coins\nHousehold · Current Account · EUR\nCoins · Crypto Wallet · BTC", ""),
				_Cmd(vsOpen.Concat(new[] { "-AddAcct", "Coins", "-AcctType", "crypto", "-Currency", "btc", "-ListAccts" }).ToArray()));

			// Exit code 2 is a wrong password, reported on standard error with nothing on standard
			// output.
			Assert.Equal((2, "", "The password does not open the wallet " + sWallet + "."), _Cmd("-Cmd", "-Wallet", sWallet, "-Password", "wrong-pw", "-ListAccts"));
			// Exit code 1 covers refused arguments: a second account named Coins, an empty account
			// name, no password and an empty wallet name. The reload below shows none of them
			// changed the file.
			Assert.Equal(1, _Cmd(vsOpen.Concat(new[] { "-AddAcct", "Coins", "-AcctType", "crypto" }).ToArray()).Item1);
			Assert.Equal(1, _Cmd(vsOpen.Concat(new[] { "-AddAcct", "" }).ToArray()).Item1);
			Assert.Equal(1, _Cmd("-Cmd", "-Wallet", sWallet).Item1);
			Assert.Equal(1, _Cmd("-Cmd", "-Wallet", "", "-Password", c_sPASSWORD).Item1);
			Assert.Equal(new[] { "Household", "Coins" }, Model.Open(sWallet, c_sPASSWORD).Accts.Select(aAcct => aAcct.AcctName));
			// A file that is not a wallet, here the program's own assembly, gives exit code 3.
			Assert.Equal(3, _Cmd("-Cmd", "-Wallet", typeof(AppDelegate).Assembly.Location, "-Password", c_sPASSWORD).Item1);

			// A key file opened as a wallet fails in the console's work: the run says so in its exit code.
			string sKeyFile = Path.ChangeExtension(sWallet, "gkey");
			OnlineContact aContact = new OnlineContact(new Model());
			// SetKeys and ExternalizeKeyFile write a real key file under the wallet password, so
			// its exit code 4 is told apart from the 3 of an arbitrary non-wallet file.
			aContact.SetKeys(new byte[] { 1, 2, 3 }, c_sPASSWORD);
			aContact.ExternalizeKeyFile(sKeyFile, c_sPASSWORD, c_sPASSWORD, false);
			Assert.Equal(4, _Cmd("-Cmd", "-Wallet", sKeyFile, "-Password", c_sPASSWORD).Item1);
		}

		[Fact]
		public void AppStoreMakesALicenceOnlyFromAValidReceiptAndMigrateSharesIt()
		{
			// The product identifier that makes a licence. sShared is the prefix under which the
			// group container keeps the licence key and owner.
			const string c_sSKU = "com.galvira.Banking4.SingleLicense";
			string sShared = "com.galvira.Banking4BANKINGB4MAC";
			// A fresh licence object, so no licence from an earlier test is counted.
			ModelLicense.Singleton = new ModelLicenseImpl();
			AppLicenseFeature aFeature = App.Singleton.License.Policy.FindFeature("BANKING", null);
			Banking4AppStore aStore = new Banking4AppStore();
			SKTestSession aSession = new SKTestSession();
			// Everything this test sets up is undone in the finally block, even when an assertion
			// fails.
			try
			{
				// Unpaid, declined, or another product: no licence.
				aStore.OnChange(null, EventArgs.Empty);
				// With failing transactions switched on, this purchase of the right product is
				// declined.
				aSession.FailTransactionsEnabled = true;
				aSession.BuyProduct(c_sSKU);
				aSession.FailTransactionsEnabled = false;
				aSession.BuyProduct("com.galvira.Banking4.Other");
				Assert.Null(aFeature.LicenseKey);
				Assert.False(ModelLicense.Singleton.IsLicensed);

				aSession.BuyProduct(c_sSKU);
				Assert.True(ModelLicense.Singleton.IsLicensed);
				// A licence made from a receipt takes the store transaction's identifier as its
				// owner, and its key is also written to the group container.
				Assert.Equal(StoreKit.SKPaymentQueue.DefaultQueue.Transactions.Last().TransactionIdentifier, aFeature.LicenseOwner);
				Assert.Equal(aFeature.LicenseKey, MacGroupContainer.GetSharedContainerSetting(sShared + "LicenseKey"));

				// Another program of the group, without a key, takes it from the group container.
				string sKey = aFeature.LicenseKey, sOwner = aFeature.LicenseOwner;
				// Key and owner are cleared before Program.Start, so MigrateLicense can only find
				// them in the group container.
				aFeature.LicenseKey = null;
				aFeature.LicenseOwner = null;
				Program.Start();
				Banking4AppStore.MigrateLicense();
				aFeature = App.Singleton.License.Policy.FindFeature("BANKING", null);
				Assert.Equal((sOwner, sKey), (aFeature.LicenseOwner, aFeature.LicenseKey));
				Assert.True(ModelLicense.Singleton.IsLicensed);

				// Unlicensed, the App Store build's wallet window opens the licence dialog, which keeps only a key the program made.
				aSession.ClearTransactions();
				aFeature.LicenseKey = null;
				string sWallet = _NewWallet("Store", null), sNotifications = null, sKeyEntered = null;
				bool fOfferedAfter = true;
				// This variable marks the run as the App Store build; the finally block clears it
				// again.
				Environment.SetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID", "com.galvira.Banking4");
				_RunProgram(() =>
				{
					_SendUrl("galvira-banking4://open?Wallet=" + Uri.EscapeDataString(sWallet) + "&Password=" + c_sPASSWORD);
					NSWindow aWallet = Ui.Window("Store");
					NSButton aWayIn = Ui.Button(aWallet, "Enter Licence…");
					Ui.Next(() =>
					{
						NSWindow aWindow = Ui.Window("Licence");
						Ui.Control<NSTextField>(aWindow, "Licence owner").TypeText(sOwner);
						NSTextField aKey = Ui.Control<NSTextField>(aWindow, "Licence key");
						// Only the last character changes, to 1 if it was 0 and to 0 otherwise, so
						// the key is one character off the valid one whatever it ends in.
						aKey.TypeText(sKey.Substring(0, sKey.Length - 1) + (sKey.EndsWith("0") ? "1" : "0"));
						Assert.Contains("This licence key is not valid.", Ui.Output(() => Ui.Button(aWindow, "OK").PerformClick(null)));
						Assert.True(aWindow.IsVisible);
						Assert.False(ModelLicense.Singleton.IsLicensed);
						// Typed with a leading space and in lower case.
						aKey.TypeText(" " + sKey.ToLowerInvariant());
						Ui.Button(aWindow, "OK").PerformClick(null);
						// The dialog closes only once the key is accepted; the spaced, lower-case
						// form of the valid key is taken.
						Assert.False(aWindow.IsVisible);
					});
					aWayIn.PerformClick(null);
					sNotifications = Ui.Control<NSTextField>(aWallet, "Notifications").StringValue;
					// fOfferedAfter starts true, so the assertion fails unless the button was read
					// as hidden after the licence was entered.
					fOfferedAfter = !aWayIn.Hidden;
					// The program started from the test host keeps its settings apart.
					AppLicenseFeature aEntered = App.Singleton.License.Policy.FindFeature("BANKING", null);
					sKeyEntered = aEntered.LicenseKey;
					// The key the run stored is read, then cleared, so it is not left behind in
					// the settings.
					aEntered.LicenseKey = aEntered.LicenseOwner = null;
				});
				Assert.Equal(sKey, sKeyEntered);
				Assert.Equal("No notifications.", sNotifications);
				Assert.False(fOfferedAfter);
			}
			finally
			{
				// Clears all licence state the test made: the sandbox variable, the store
				// singleton, the test transactions, the feature's key and owner, and both group
				// container settings.
				Environment.SetEnvironmentVariable("APP_SANDBOX_CONTAINER_ID", null);
				InAppStore.Singleton = null;
				aSession.ClearTransactions();
				aFeature.LicenseKey = null;
				aFeature.LicenseOwner = null;
				MacGroupContainer.SetSharedContainerSetting(sShared + "LicenseKey", null);
				MacGroupContainer.SetSharedContainerSetting(sShared + "LicenseOwner", null);
			}
		}

		#region Helpers

		/// <summary>Starts the window program as AppDelegate.Main does, runs fnSteps in its main loop, then quits it.</summary>
		static void _RunProgram(Action fnSteps)
		{
			Exception aFailure = null;
			Ui.Next(() =>
			{
				try
				{
					// A failure in the steps is caught here rather than left to the main loop.
					// Terminate runs either way, so Main returns.
					fnSteps();
				}
				catch (Exception aEx)
				{
					aFailure = aEx;
				}
				NSApplication.SharedApplication.Terminate(null);
			});
			// Main is private, so it is called through reflection with an empty argument list; it
			// returns only after the program is terminated.
			typeof(AppDelegate).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
			Program.Start();
			if (aFailure != null)
			{
				// ExceptionDispatchInfo rethrows the original exception with its stack trace, so
				// the test reports the assert that failed inside the loop.
				ExceptionDispatchInfo.Throw(aFailure);
			}
		}

		static void _SendUrl(string sUrl)
		{
			// Builds a get-URL Apple event of the internet class carrying the URL as a string and
			// dispatches it directly; the assert requires the event to be handled.
			NSAppleEventDescriptor aEvent = NSAppleEventDescriptor.AppleEventWithEventClass(AEEventClass.Internet, AEEventID.GetUrl, null, 0, 0);
			aEvent.SetParamDescriptorforKeyword(NSAppleEventDescriptor.DescriptorWithString(sUrl), 0x2D2D2D2D);
			Assert.True(NSAppleEventManager.SharedAppleEventManager.DispatchRawAppleEvent(aEvent));
		}

		/// <summary>
		/// Runs the main run loop for the given seconds so that timers and queued work fire while
		/// the test waits; the condition never ends it early.
		/// </summary>
		static void _Wait(double nSeconds) => NSRunLoop.Main.RunUntil(() => false, DateTime.UtcNow.AddSeconds(nSeconds));

		static string _NewWallet(string sName, Action<Model> fnFill)
		{
			Model aModel = new Model();
			fnFill?.Invoke(aModel);
			// Each wallet gets its own new temporary directory, so names never clash between
			// tests.
			string sFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, sName + ".gvw");
			aModel.Save(sFile, c_sPASSWORD);
			return sFile;
		}

		/// <summary>The program started as a user starts it: dotnet Galvira.Banking4.dll with the arguments.</summary>
		static Process _Launch(params string[] vsArgs)
		{
			// Environment.ProcessPath is the host running the tests, so the program runs on the
			// same runtime; both output streams are redirected for the callers.
			ProcessStartInfo aStart = new ProcessStartInfo(Environment.ProcessPath) { RedirectStandardOutput = true, RedirectStandardError = true };
			aStart.ArgumentList.Add(typeof(AppDelegate).Assembly.Location);
			vsArgs.ToList().ForEach(aStart.ArgumentList.Add);
			return Process.Start(aStart);
		}

		/// <summary>The window program's output from its start until it is told to quit (SIGTERM), which ends it with 0.</summary>
		static string _LaunchAndQuit(params string[] vsArgs)
		{
			Process aProcess = _Launch(vsArgs);
			string sLine = aProcess.StandardOutput.ReadLine();
			// The first line of output is read before SIGTERM, so the signal arrives only once the
			// program has started and printed its first window.
			Process.Start("kill", "-TERM " + aProcess.Id).WaitForExit();
			// Waits at most 30 seconds; exit code 0 shows that SIGTERM ended the program normally.
			Assert.True(aProcess.WaitForExit(30000));
			Assert.Equal(0, aProcess.ExitCode);
			// Joins the line read before the signal to the rest, read after the exit.
			return (sLine + Environment.NewLine + aProcess.StandardOutput.ReadToEnd()).Trim();
		}

		static (int, string, string) _Cmd(params string[] vsArgs)
		{
			Process aProcess = _Launch(vsArgs);
			string sError = null;
			// Standard error is gathered through events while standard output is read to its end,
			// so neither pipe can fill up and block the child. The last event has null data and
			// adds nothing.
			aProcess.ErrorDataReceived += (sender, e) => sError += e.Data == null ? "" : e.Data + "\n";
			aProcess.BeginErrorReadLine();
			string sOut = aProcess.StandardOutput.ReadToEnd();
			aProcess.WaitForExit();
			// sError is still null when nothing was printed to standard error, hence the empty
			// string.
			return (aProcess.ExitCode, sOut.Trim().Replace(Environment.NewLine, "\n"), (sError ?? "").Trim());
		}

		#endregion
	}
}
