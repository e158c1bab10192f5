/*
 * Drives the banking panels through their real windows: each test opens a form, finds its controls
 * by label, types and clicks as a user would, then checks the window and what the form wrote back.
 * The card reader test restarts the system pcscd daemon between readings, so it needs that service
 * with two virtual readers; its finally block always restarts pcscd with its default settings. The
 * panel tests show a form through a FormHost and check the wizard, the invoices or the contact
 * they were given.
 */
using System;
using System.Linq;
using AppKit;
using Galvira.BankingForms;
using Galvira.Forms;
using Xunit;

namespace Galvira.Banking4.Tests
{
	public class FormsTests
	{
		/// <summary>
		/// xUnit makes a new instance for each test, so Program.Init runs before every test in this
		/// class.
		/// </summary>
		public FormsTests()
		{
			Program.Init();
		}

		[Fact]
		public void CardReaderPanelListsTheReadersOfPcscOrSaysThereAreNone()
		{
			// The first reading expects the two readers pcscd reports in its normal setup, one per
			// line, joined with Environment.NewLine.
			Assert.Equal("Virtual PCD 00 00" + Environment.NewLine + "Virtual PCD 00 01", _CardReaderPanelText());
			try
			{
				// pcscd again, with no reader drivers, then not at all.
				_Pcscd("--config " + System.IO.Directory.CreateTempSubdirectory().FullName);
				Assert.Equal("No card readers were found.", _CardReaderPanelText());
				_Pcscd(null);
				Assert.Equal("The smart card service is not available.", _CardReaderPanelText());
			}
			finally
			{
				// An empty argument string starts pcscd with its default configuration, so later
				// tests see the two readers again even when an assertion above fails.
				_Pcscd("");
			}
		}

		static string _CardReaderPanelText()
		{
			// The panel is shown through a host made with null, and its window is then found by
			// its title.
			new FormHost(null).ShowForm(new CardReaderPanel(), null, FormMode.Normal);
			NSWindow aWindow = Ui.Window("Card Readers");
			NSTextField aText = Ui.Control<NSTextField>(aWindow, "Card readers");
			// The list sits in a field the user cannot edit, and the check fails if the panel ever
			// enables it.
			Assert.False(aText.Enabled);
			aWindow.Close();
			// The text is read from the field object after the window is closed.
			return aText.StringValue;
		}

		/// <summary>Stops pcscd and, unless sArgs is null, starts it again with them.</summary>
		static void _Pcscd(string sArgs)
		{
			// pkill -x matches the process name exactly, and WaitForExit waits only for pkill, not
			// for pcscd to end.
			System.Diagnostics.Process.Start("pkill", "-x pcscd").WaitForExit();
			// Polls every 50 ms until the socket file is gone or no pcscd process is left, so the
			// restart below does not race the old daemon.
			while (System.IO.File.Exists("/run/pcscd/pcscd.comm") && System.Diagnostics.Process.GetProcessesByName("pcscd").Length > 0)
			{
				System.Threading.Thread.Sleep(50);
			}
			if (sArgs != null)
			{
				System.Diagnostics.Process.Start("pcscd", sArgs).WaitForExit();
			}
		}
	}
}

namespace Galvira.Banking4.Tests
{
	using System.IO;
	using Foundation;
	using Galvira.AppTool;
	using Galvira.FinModel;

	public class PanelsTests
	{
		public PanelsTests()
		{
			Program.Init();
		}

		[Fact]
		public void NewCryptoAcctPageOffersCryptoCurrenciesAndCreatesTheAcct()
		{
			// The wizard is the object the panel fills in; after OK its NewAcct and BankingMethod
			// carry the choice.
			NewAcctWizard aWizard = new NewAcctWizard();
			new FormHost(null).ShowForm(new NewAcctCryptoAcctPanel(new Model()), aWizard, FormMode.Normal);
			NSWindow aWindow = NSApplication.SharedApplication.KeyWindow;
			NSTextField aName = Ui.Control<NSTextField>(aWindow, "Account name");
			NSPopUpButton aCurrency = Ui.Control<NSPopUpButton>(aWindow, "Currency");
			NSButton aOk = Ui.Button(aWindow, "OK");

			Assert.Equal("Crypto Wallet", aName.StringValue);
			// Item titles are cut at the first space, so each item is compared by its code alone.
			string[] vsOffered = aCurrency.Items().Select(aItem => aItem.Title.Split(' ')[0]).ToArray();
			Assert.Contains("BTC", vsOffered);
			Assert.DoesNotContain("EUR", vsOffered);
			// The default currency is no crypto currency, so none is chosen yet.
			Assert.False(aOk.Enabled);

			// Picking ETH by the index of its code runs the menu's action, as a click on that item
			// would.
			aCurrency.Menu.PerformActionForItem(Array.IndexOf(vsOffered, "ETH"));
			// Emptying the name disables OK again even with a crypto currency chosen: OK needs
			// both a name and a crypto currency.
			aName.TypeText("");
			Assert.False(aOk.Enabled);
			aName.TypeText("Cold Storage");
			Assert.True(aOk.Enabled);
			aOk.PerformClick(null);

			Assert.False(aWindow.IsVisible);
			Assert.Equal("Cold Storage", aWizard.NewAcct.AcctName);
			Assert.Equal("ETH", aWizard.NewAcct.CurrencyCode);
			Assert.Equal(AcctTypes.Crypto, aWizard.NewAcct.AcctType);
			Assert.Equal(BankingMethods.Email, aWizard.BankingMethod);
		}

		[Fact]
		public void DueDatePanelSetsTheDateOnEveryInvoiceGiven()
		{
			Model aModel = new Model();
			// Three invoices, R1 to R3, fall due on the first three days of one month; only the
			// first two are handed to the panel.
			Invoice[] vInvoices = Enumerable.Range(1, 3).Select(n => new Invoice(aModel) { InvoiceNo = "R" + n, DueDate = new DateTime(2026, 1, n) }).ToArray();
			foreach (Invoice aInvoice in vInvoices)
			{
				aModel.Invoices.Add(aInvoice);
			}
			int nChanges = 0;
			// Counts Changed events on the invoice list, which must show that changing two
			// invoices raises a single notification.
			aModel.Invoices.Changed += (sender, e) => nChanges++;

			new FormHost(null).ShowForm(new InvoiceDueDatePanel(aModel), vInvoices.Take(2).ToList(), FormMode.Normal);
			NSWindow aWindow = Ui.Window("Due Date");
			NSDatePicker aPicker = Ui.All(aWindow.ContentView).OfType<NSDatePicker>().Single();
			// The picker starts at the first invoice's due date; the converted DateValue is in
			// UTC, so it is turned into local time before comparing.
			Assert.Equal(new DateTime(2026, 1, 1), ((DateTime)aPicker.DateValue).ToLocalTime());
			aPicker.PickDate(new DateTime(2026, 12, 31));
			Ui.Button(aWindow, "OK").PerformClick(null);

			// Only the two invoices given take the new date; the third keeps its own.
			Assert.Equal(new[] { new DateTime(2026, 12, 31), new DateTime(2026, 12, 31), new DateTime(2026, 1, 3) }, vInvoices.Select(aInvoice => aInvoice.DueDate));
			Assert.Equal(1, nChanges);
		}

		[Fact]
		public void KeyFileIsExportedAdoptedAndImportedBack()
		{
			byte[] vbKeys = { 1, 2, 3, 4, 5 };
			OnlineContact aContact = new OnlineContact(new Model()) { ContactName = "Home Bank", UserID = "U1" };
			// SetKeys stores the keys under the contact password, which the export form asks for
			// first.
			aContact.SetKeys(vbKeys, "contact-pw");
			string sFolder = Directory.CreateTempSubdirectory().FullName;

			ContactExternalizeKeyFilePanel.ExternalizeKeyFile(new FormHost(null), aContact);
			NSWindow aWindow = Ui.Window("Export Key File");
			NSButton aSubmit = Ui.Button(aWindow, "Export");
			Ui.Control<NSSecureTextField>(aWindow, "Contact password").TypeText("contact-pw");
			NSSecureTextField aNew = Ui.Control<NSSecureTextField>(aWindow, "Key file password");
			NSSecureTextField aRepeat = Ui.Control<NSSecureTextField>(aWindow, "Repeat password");
			// The repeat field starts out holding the contact password, so typing only into the
			// new field would not match.
			Assert.Equal("contact-pw", aRepeat.StringValue);

			// A short password leaves the form unacceptable, with the marker's message.
			aNew.TypeText("abc");
			aRepeat.TypeText("abc");
			Assert.False(aSubmit.Enabled);
			// The message is read from the row view around the field, whose Component carries the
			// validation text.
			Assert.Equal("Enter at least 6 characters.", ((Galvira.Forms.FormComponentRowView)aNew.Superview).Component.ErrorText);

			// A repeat of the same length that differs is refused when submitted, and the form stays open.
			aNew.TypeText("file-pw-1");
			aRepeat.TypeText("file-pw-2");
			// Ui.Output captures what the click shows, here the mismatch alert; the new password
			// field is then found cleared.
			string sShown = Ui.Output(() => aSubmit.PerformClick(null));
			Assert.Contains("The passwords do not match.", sShown);
			Assert.True(aWindow.IsVisible);
			Assert.Equal("", aNew.StringValue);

			aNew.TypeText("file-pw-1");
			aRepeat.TypeText("file-pw-1");
			// This option switches the submit button's title to Externalize, and the export then
			// also leaves the contact able to import but not to export again.
			Ui.Button(aWindow, "Use the exported key file from now on").PerformClick(null);
			Assert.Equal("Externalize", aSubmit.Title);
			// The save panel is modal, so the answer to it is queued before the click that opens
			// it; it checks the suggested name, contact name plus .gkey, and saves as bank in the
			// temporary folder.
			Ui.Next(() =>
			{
				NSSavePanel aSave = (NSSavePanel)NSApplication.SharedApplication.ModalWindow;
				Assert.Equal("Home Bank.gkey", aSave.NameFieldStringValue);
				aSave.DirectoryUrl = NSUrl.FromFilename(sFolder);
				aSave.NameFieldStringValue = "bank";
				aSave.Ok(null);
			});
			aSubmit.PerformClick(null);

			Assert.False(aWindow.IsVisible);
			Assert.True(File.Exists(Path.Combine(sFolder, "bank.gkey")));
			Assert.True(aContact.CanInternalizeKeyFile);
			Assert.False(aContact.CanExternalizeKeyFile);

			ContactInternalizeKeyFilePanel.InternalizeKeyFile(new FormHost(null), aContact);
			aWindow = Ui.Window("Import Key File");
			NSSecureTextField aPassword = Ui.Control<NSSecureTextField>(aWindow, "Key file password");
			aPassword.TypeText("wrong-pw");
			// A wrong password shows an alert and leaves the import window open for another try.
			Assert.Contains("The key file password is wrong.", Ui.Output(() => Ui.Button(aWindow, "Import").PerformClick(null)));
			Assert.True(aWindow.IsVisible);
			aPassword.TypeText("file-pw-1");
			Ui.Button(aWindow, "Import").PerformClick(null);

			Assert.False(aWindow.IsVisible);
			// The keys read back with the key file password equal the original bytes, so the
			// import stored them under that password.
			Assert.Equal(vbKeys, aContact.GetKeys("file-pw-1"));
			Assert.False(aContact.CanInternalizeKeyFile);
		}
	}
}
