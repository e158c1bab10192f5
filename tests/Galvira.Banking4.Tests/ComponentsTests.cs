/*
 * Tests the banking form components by showing each one on a panel in a real window and driving
 * its controls as a user would, with typing, clicks, menu choices and key commands. TestPanel lets
 * a test put its own components on a BankingPanelImpl, and _Show puts that panel in a window
 * through FormHost and returns the key window. The checks then read either the AppKit views or the
 * component's own properties. The culture is fixed to en-US for each test and restored in Dispose,
 * so amounts and dates format the same on every machine.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.AppBase;
using Galvira.BankingForms;
using Galvira.FinModel;
using Galvira.Forms;
using Xunit;

namespace Galvira.Banking4.Tests
{
	public class ComponentsTests : IDisposable
	{
		/// <summary>
		/// The culture at construction, which Dispose restores when the test ends.
		/// </summary>
		readonly CultureInfo m_aCulture = CultureInfo.CurrentCulture;

		public ComponentsTests()
		{
			Program.Init();
			// Fixes formatting to en-US, as in -1,234.50 EUR and the long date with weekday in the
			// payment header.
			CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("en-US");
		}

		public void Dispose() => CultureInfo.CurrentCulture = m_aCulture;

		/// <summary>A panel of the test's own, with the components fnCreate puts on it.</summary>
		sealed class TestPanel : BankingPanelImpl
		{
			readonly Action<TestPanel> m_fnCreate;

			public TestPanel(Model aModel, Action<TestPanel> fnCreate) : base(aModel)
			{
				m_fnCreate = fnCreate;
			}

			/// <summary>
			/// The panel calls OnFormCreate while it builds its form, and that is when the test's
			/// components are made, with this panel as their parent.
			/// </summary>
			protected override void OnFormCreate() => m_fnCreate(this);
		}

		static NSWindow _Show(Action<TestPanel> fnCreate, Model aModel = null)
		{
			// Without a model a new empty one is used. The shown form is expected to be the key
			// window, which is what gets returned.
			new FormHost(null).ShowForm(new TestPanel(aModel ?? new Model(), fnCreate), null, FormMode.Normal);
			return NSApplication.SharedApplication.KeyWindow;
		}

		/// <summary>
		/// Single means exactly one text field in the window may start with sStart, or the call
		/// throws.
		/// </summary>
		static NSTextField _Label(NSWindow aWindow, string sStart) => Ui.All(aWindow.ContentView).OfType<NSTextField>().Single(aField => aField.StringValue.StartsWith(sStart));

		[Fact]
		public void IbanIsTypedOrTakenFromTheHelperAndAWrongCheckDigitIsRefused()
		{
			IbanComponentImpl aIban = null;
			// Mandatory, so OK stays disabled while the IBAN is invalid.
			NSWindow aWindow = _Show(aPanel => aIban = new IbanComponentImpl(aPanel) { Label = "IBAN", Mandatory = true });
			NSTextField aField = Ui.Control<NSTextField>(aWindow, "IBAN");
			NSButton aOk = Ui.Button(aWindow, "OK");

			// Check digits 89 with the number ending in 01 fail the check. The same number ending
			// in 00 passes below, typed in lower case with spaces.
			aField.TypeText("DE89 3704 0044 0532 0130 01");
			Assert.False(aOk.Enabled);
			// The * button shows the current error in a popover.
			Assert.Contains("Popover opened: The check digits of the IBAN are wrong.", Ui.Output(() => Ui.Button(aWindow, "*").PerformClick(null)));
			aField.TypeText("de89 3704 0044 0532 0130 00");
			Assert.True(aOk.Enabled);

			// The helper opens on the IBAN's parts; built again for Austria, it is taken into the field.
			Ui.Next(() =>
			{
				NSWindow aSheet = Ui.Window("IBAN Helper");
				Assert.True(aSheet.IsSheet);
				// The helper's account number field holds all 18 characters after the country code
				// and check digits.
				Assert.Equal("370400440532013000", Ui.Control<NSTextField>(aSheet, "Account number").StringValue);
				Ui.Control<NSTextField>(aSheet, "Country").TypeText("AT");
				Ui.Control<NSTextField>(aSheet, "Bank code").TypeText("19043");
				Ui.Control<NSTextField>(aSheet, "Account number").TypeText("234573201");
				// Built from AT, bank code 19043 and account 234573201, which is zero-padded to
				// 00234573201; the helper works out the check digits 61.
				Assert.Equal("IBAN: AT611904300234573201", _Label(aSheet, "IBAN:").StringValue);
				Ui.Button(aSheet, "OK").PerformClick(null);
			});
			Ui.Button(aWindow, "…").PerformClick(null);
			// OK writes the built IBAN, without spaces, into both the field and the component's
			// Text.
			Assert.Equal(("AT611904300234573201", "AT611904300234573201"), (aField.StringValue, aIban.Text));
		}

		[Fact]
		public void IbansOfOtherCountriesLengthsOrCharactersAreRefusedAndTheHelperSaysWhy()
		{
			IbanComponentImpl aIban = null;
			NSWindow aWindow = _Show(aPanel => aIban = new IbanComponentImpl(aPanel) { Label = "IBAN" });
			NSTextField aField = Ui.Control<NSTextField>(aWindow, "IBAN");
			// ErrorText is null for a valid or empty entry and otherwise names the rule broken.
			// Spaces are not counted, so the short DE number has 20 characters against the 22
			// required.
			foreach ((string sTyped, string sError) in new[]
			{
				("GB82 WEST 1234 5698 7654 32", null),
				("", null),
				("XX82 1234", "XX is not a country with IBANs."),
				("DE89 3704 0044 0532 0130", "An IBAN of DE has 22 characters."),
				("DE89-3704-0044-0532-0130-00", "An IBAN has letters and digits only."),
				("DEXX 3704 0044 0532 0130 00", "The check digits of the IBAN are wrong."),
			})
			{
				aField.TypeText(sTyped);
				Assert.Equal(sError, aIban.ErrorText);
			}

			// The helper says why it was refused and builds none from too long a number; cancelled, the text stays.
			Ui.Next(() =>
			{
				NSWindow aSheet = Ui.Window("IBAN Helper");
				// The helper shows the text with its spaces removed, 24 characters, and the reason
				// it was refused.
				Assert.Equal("DEXX37040044053201300000 is refused: An IBAN of DE has 22 characters.", _Label(aSheet, "DEXX").StringValue);
				Ui.Control<NSTextField>(aSheet, "Country").TypeText("DE");
				Ui.Control<NSTextField>(aSheet, "Bank code").TypeText("37040044");
				Ui.Control<NSTextField>(aSheet, "Account number").TypeText("12345678901");
				// 8 bank code digits plus 11 account digits make 19, one over the 18 allowed for
				// DE, so the helper builds nothing and OK stays disabled.
				Assert.NotNull(_Label(aSheet, "Bank code and account number of DE have at most 18"));
				Assert.False(Ui.Button(aSheet, "OK").Enabled);
				Ui.Button(aSheet, "Cancel").PerformClick(null);
			});
			// This is the text the helper opens on. Cancel leaves it exactly as typed, spaces
			// included.
			aField.TypeText("DEXX 3704 0044 0532 0130 0000");
			Ui.Button(aWindow, "…").PerformClick(null);
			Assert.Equal("DEXX 3704 0044 0532 0130 0000", aIban.Text);
		}

		[Fact]
		public void CardNumberIsTyped()
		{
			CreditCardNoComponentImpl aCard = null;
			// Hint becomes the field's placeholder text.
			NSWindow aWindow = _Show(aPanel => aCard = new CreditCardNoComponentImpl(aPanel) { Label = "Card number", Hint = "16 digits", Mandatory = true });
			NSTextField aField = Ui.Control<NSTextField>(aWindow, "Card number");
			Assert.Equal("16 digits", aField.Cell.PlaceholderAttributedString.Value);
			Assert.False(Ui.Button(aWindow, "OK").Enabled);

			aField.TypeText("4111 1111 1111 1111");
			Assert.Equal("4111 1111 1111 1111", aCard.Text);
			Assert.True(Ui.Button(aWindow, "OK").Enabled);
			// Disabled, the field is neither enabled nor bezeled, so it reads as plain text.
			aCard.Enabled = false;
			Assert.False(aField.Enabled || aField.Bezeled);
		}

		[Fact]
		public void PaymentHeaderShowsAmountDatePayeeAndMemoInTheColourOfTheSign()
		{
			PaymentHeaderComponentImpl aHeader = null;
			_Show(aPanel => aHeader = new PaymentHeaderComponentImpl(aPanel) { Currency = "EUR", Value = -1234.5m, Date = new DateTime(2026, 3, 1) });
			// The fields are gathered once, before the payee and memo lines are set, so the same
			// views are checked after they change.
			NSTextField[] vFields = Ui.All(aHeader.FormComponentView).OfType<NSTextField>().ToArray();
			nfloat nHeight = aHeader.FormComponentView.Frame.Height;
			aHeader.PayeeName = "Jane Doe";
			aHeader.TextLines = new[] { "Invoice 17", "March" };

			// Only visible fields count, and the memo lines become one field joined by a line
			// feed.
			Assert.Equal(new[] { "-1,234.50 EUR", "Sunday, March 1, 2026", "Jane Doe", "Invoice 17\nMarch" }, vFields.Where(aField => !aField.Hidden).Select(aField => aField.StringValue));
			// Adding a payee and two memo lines grows the view by more than two line heights of
			// the payee field's font.
			Assert.True(aHeader.FormComponentView.Frame.Height > nHeight + 2 * new NSLayoutManager().DefaultLineHeightForFont(vFields[2].Font));
			Assert.Equal(AppThemeImpl.Singleton.ShinyColorTextMinusAmount, vFields[0].TextColor);
			// Zero takes the plus-amount colour, not the minus one used for -1234.5.
			aHeader.Value = 0;
			Assert.Equal("0.00 EUR", vFields[0].StringValue);
			Assert.Equal(AppThemeImpl.Singleton.ShinyColorTextPlusAmount, vFields[0].TextColor);
		}

		[Fact]
		public void FlagIsPickedFromItsMenuAndShownReadOnlyWhenDisabled()
		{
			FlagSelectorComponentImpl aFlag = null;
			NSWindow aWindow = _Show(aPanel => aFlag = new FlagSelectorComponentImpl(aPanel) { Label = "Flag" });
			NSPopUpButton aPopUp = Ui.Control<NSPopUpButton>(aWindow, "Flag");
			// No flag comes first, so Orange is at index 2.
			Assert.Equal(new[] { "No flag", "Red", "Orange", "Yellow", "Green", "Blue", "Purple", "Gray" }, aPopUp.Items().Select(aItem => aItem.Title));

			aPopUp.Menu.PerformActionForItem(2);
			Assert.Equal(AcctStmtEntryFlag.Orange, aFlag.SelectedFlag);
			aFlag.Enabled = false;
			// Disabled, the pop-up is hidden and a read-only TextFieldImage shows the choice, with
			// the same image as its menu item.
			TextFieldImage aReadOnly = (TextFieldImage)aFlag.FormComponentView.ReadOnlyView;
			Assert.True(aPopUp.Hidden && !aReadOnly.Hidden);
			Assert.Equal(("Orange", aPopUp.Items()[2].Image.Name), (aReadOnly.StringValue, aReadOnly.LeftImage.Name));
		}

		[Fact]
		public void CategoryIconIsPickedFromItsMenuAndShownReadOnlyWhenDisabled()
		{
			CategoryIcon[] vIcons = { new CategoryIcon("Food", "Groceries"), new CategoryIcon("Car", "Fuel") };
			CategoryIconSelectorComponentImpl aIcon = null;
			CategoryIconSelectorComponentImpl aNeeded = null;
			NSWindow aWindow = _Show(aPanel =>
			{
				aIcon = new CategoryIconSelectorComponentImpl(aPanel) { Label = "Icon", Icons = vIcons };
				aNeeded = new CategoryIconSelectorComponentImpl(aPanel) { Label = "Needed", Mandatory = true, Icons = vIcons };
			});
			NSPopUpButton aPopUp = Ui.Control<NSPopUpButton>(aWindow, "Icon");
			NSPopUpButton aNeededPopUp = Ui.Control<NSPopUpButton>(aWindow, "Needed");
			// A component that is not mandatory puts No icon first, so its icons start at index 1.
			Assert.Equal(new[] { "No icon", "Groceries", "Fuel" }, aPopUp.Items().Select(aItem => aItem.Title));
			// A mandatory one offers no "No icon", and the form waits for its choice.
			Assert.Equal(new[] { "Groceries", "Fuel" }, aNeededPopUp.Items().Select(aItem => aItem.Title));
			Assert.False(Ui.Button(aWindow, "OK").Enabled);
			aNeededPopUp.Menu.PerformActionForItem(0);
			Assert.Same(vIcons[0], aNeeded.SelectedIcon);
			Assert.True(Ui.Button(aWindow, "OK").Enabled);

			// Index 2 is the second icon; index 0 is No icon and gives a null selection.
			aPopUp.Menu.PerformActionForItem(2);
			Assert.Same(vIcons[1], aIcon.SelectedIcon);
			aPopUp.Menu.PerformActionForItem(0);
			Assert.Null(aIcon.SelectedIcon);
			aPopUp.Menu.PerformActionForItem(2);
			aIcon.Enabled = false;
			TextFieldImage aReadOnly = (TextFieldImage)aIcon.FormComponentView.ReadOnlyView;
			Assert.True(aPopUp.Hidden && !aReadOnly.Hidden);
			Assert.Equal("Fuel", aReadOnly.StringValue);
			// The read-only image name begins with Category followed by the icon's group, here
			// Car.
			Assert.StartsWith("CategoryCar:", aReadOnly.LeftImage.Name);
		}

		/// <summary>The main lines of the list of the popover T as shown, ">" before the row selected.</summary>
		static string _Rows<T>() where T : NSViewController
		{
			// Finds the one open window whose content controller is a T, then the one table in it.
			// Each row's text is the first text field of the row's single cell view.
			NSTableView aList = Ui.All(NSApplication.SharedApplication.Windows.Select(aWindow => aWindow.ContentViewController).OfType<T>().Single().View).OfType<NSTableView>().Single();
			return string.Join(", ", Enumerable.Range(0, (int)aList.RowCount).Select(n => (n == aList.SelectedRow ? ">" : "") + aList.GetRowView(n, true).Subviews.Single().Subviews.OfType<NSTextField>().First().StringValue));
		}

		static void _Type(NSTextField aField, string sText)
		{
			aField.TypeText(sText);
			// Runs the main run loop once up to now, so work the typing queued on it is done
			// before the rows are read.
			NSRunLoop.Main.RunUntil(NSDate.Now);
		}

		[Fact]
		public void TypingNarrowsThePayeesArrowKeysMoveThroughThemAndEnterTakesOne()
		{
			Model aModel = new Model();
			foreach (string sName in new[] { "Miller Inc", "Smith & Miller", "Stadtwerke" })
			{
				aModel.Payees.Add(new Payee(aModel) { Name = sName, PayeeType = PayeeTypes.Company });
			}
			PayeeComponentImpl aPayee = null;
			NSWindow aWindow = _Show(aPanel => aPayee = new PayeeComponentImpl(aPanel) { Label = "Payee", Options = PayeeComponentOptions.AllowCreatePayee }, aModel);
			NSTextField aField = Ui.Control<NSTextField>(aWindow, "Payee");
			Func<string> fnRows = _Rows<PayeeAutoCompletePopover>;

			// Typing opens the popover. Rows match where any word of the name starts with the
			// typed text, ignoring case: s matches the two names with a word starting with S, and
			// mil matches the two containing a word Miller but not the third.
			Assert.Contains("Popover opened: PayeeAutoCompletePopover", Ui.Output(() => _Type(aField, "s")));
			// The first row is selected after each change of text.
			Assert.Equal(">Smith & Miller, Stadtwerke", fnRows());
			_Type(aField, "sm");
			Assert.Equal(">Smith & Miller", fnRows());
			_Type(aField, "mil");
			Assert.Equal(">Miller Inc, Smith & Miller", fnRows());
			// The second move down stays on the last row rather than wrapping.
			aField.PerformKeyCommand("moveDown:");
			aField.PerformKeyCommand("moveDown:");
			Assert.Equal("Miller Inc, >Smith & Miller", fnRows());
			aField.PerformKeyCommand("moveUp:");
			Assert.Equal(">Miller Inc, Smith & Miller", fnRows());
			aField.PerformKeyCommand("moveDown:");
			// Return closes the popover and takes the selected row into both the field and
			// SelectedPayee.
			Assert.Contains("Popover closed", Ui.Output(() => aField.PerformKeyCommand("insertNewline:")));
			Assert.Equal("Smith & Miller", aField.StringValue);
			Assert.Same(aModel.Payees[1], aPayee.SelectedPayee);

			// Emptied, the field offers to create a payee, which opens a sheet and is picked once named.
			_Type(aField, "");
			// With the field empty the list begins with a Create Person row, and moving up from
			// the first row leaves it selected.
			aField.PerformKeyCommand("moveUp:");
			Assert.StartsWith(">Create Person, Miller Inc", fnRows());
			Ui.Next(() =>
			{
				NSWindow aSheet = Ui.Window("New Person");
				Ui.Control<NSTextField>(aSheet, "Name").TypeText("Jane Doe");
				Ui.Button(aSheet, "OK").PerformClick(null);
			});
			// The sheet's steps were queued before Return. The named person is added as the fourth
			// payee and selected.
			aField.PerformKeyCommand("insertNewline:");
			Assert.Equal(("Jane Doe", "Jane Doe"), (aField.StringValue, aPayee.SelectedPayee.Name));
			Assert.Same(aModel.Payees[3], aPayee.SelectedPayee);

			// The list beside the form picks one too.
			Assert.Contains("Window opened: Payees", Ui.Output(() => Ui.Button(aWindow, "▾").PerformClick(null)));
			// Row 3 of this list is Payees[2], so the list's rows do not follow the model's order.
			Ui.All(NSApplication.SharedApplication.KeyWindow.ContentView).OfType<NSTableView>().Single().SelectRow(3, false);
			Assert.Equal("Stadtwerke", aField.StringValue);
			Assert.Same(aModel.Payees[2], aPayee.SelectedPayee);

			// In a modal window, Return in the field is done once.
			int nActions = 0;
			// Counts Activated events while Return is pressed during a modal session; stopping the
			// modal right after lets RunModalForWindow return.
			aField.Activated += (sender, e) => nActions++;
			Ui.Next(() =>
			{
				aField.PerformKeyCommand("insertNewline:");
				NSApplication.SharedApplication.StopModal();
			});
			NSApplication.SharedApplication.RunModalForWindow(aWindow);
			Assert.Equal(1, nActions);
		}

		[Fact]
		public void TypingNarrowsThePayersAndEnterTakesOne()
		{
			Model aModel = new Model();
			foreach (string sName in new[] { "Anna Berg", "Bernd Alt", "Carla Bern" })
			{
				aModel.Payers.Add(new Payer(aModel) { Name = sName });
			}
			PayerComponentImpl aPayer = null;
			NSWindow aWindow = _Show(aPanel => aPayer = new PayerComponentImpl(aPanel) { Label = "Payer" }, aModel);
			NSTextField aField = Ui.Control<NSTextField>(aWindow, "Payer");
			Func<string> fnRows = _Rows<PayerAutoCompletePopover>;

			_Type(aField, "ber");
			// A name whose first word starts with the text comes first, then names with a later
			// word starting with it, each group in model order.
			Assert.Equal(">Bernd Alt, Anna Berg, Carla Bern", fnRows());
			_Type(aField, "bern");
			Assert.Equal(">Bernd Alt, Carla Bern", fnRows());
			aField.PerformKeyCommand("moveDown:");
			aField.PerformKeyCommand("insertNewline:");
			Assert.Equal("Carla Bern", aField.StringValue);
			Assert.Same(aModel.Payers[2], aPayer.SelectedPayer);

			// Left with a payer's full name typed, the field takes that payer.
			_Type(aField, "anna berg");
			// Typing a full name alone picks nothing. The field takes the payer, with its stored
			// capitalisation, only when it loses focus.
			Assert.Null(aPayer.SelectedPayer);
			aWindow.MakeFirstResponder(aWindow);
			Assert.Equal("Anna Berg", aField.StringValue);
			Assert.Same(aModel.Payers[0], aPayer.SelectedPayer);
		}

		[Fact]
		public void PayeesAndPayersAreSavedWithTheWallet()
		{
			Model aModel = new Model();
			aModel.Payees.Add(new Payee(aModel) { Name = "Stadtwerke", PayeeType = PayeeTypes.Company, Iban = "DE89370400440532013000" });
			aModel.Payers.Add(new Payer(aModel) { Name = "Anna Berg" });
			// The wallet is saved under the program's data folder and reopened from disk, so the
			// payee's type and IBAN and the payer's name must survive the file.
			string sFile = Path.Combine(Program.DataFolder, "payees.wallet");
			aModel.Save(sFile, "pw");

			Model aOpened = Model.Open(sFile, "pw");
			Payee aPayee = aOpened.Payees.Single();
			Assert.Equal(("Stadtwerke", PayeeTypes.Company, "DE89370400440532013000"), (aPayee.Name, aPayee.PayeeType, aPayee.Iban));
			Assert.Equal("Anna Berg", aOpened.Payers.Single().Name);
		}

		[Fact]
		public void AccountRowIsPickedFromItsMenuByClickOrReturn()
		{
			Model aModel = new Model();
			// A pop-up of the test's own, each of whose items shows an AccountHeaderComponentView
			// as its view.
			NSPopUpButton aPopUp = new NSPopUpButton(new CGRect(0, 0, 300, 26), false);
			foreach (Acct aAcct in new[] { new Acct(aModel, AcctTypes.Giro) { AcctName = "Main" }, new Acct(aModel, AcctTypes.CreditCard) { AcctName = "Visa" } })
			{
				NSMenuItem aItem = new NSMenuItem(aAcct.AcctName);
				aItem.View = new AccountHeaderComponentView(300, aAcct, aItem);
				aPopUp.Menu.AddItem(aItem);
			}
			string sPicked = null;
			aPopUp.Activated += (sender, e) => sPicked = aPopUp.TitleOfSelectedItem;

			// A mouse-up on an item's view picks that item and sends the pop-up's action.
			aPopUp.Menu.ItemAt(1).View.MouseUp(null);
			Assert.Equal("Visa", sPicked);
			// A key-down event for Return, built by hand so it can be sent straight to the item
			// views.
			NSEvent aReturn = NSEvent.KeyEvent(NSEventType.KeyDown, CGPoint.Empty, 0, 0, 0, null, "\r", "\r", false, 36);
			aPopUp.Menu.HighlightItem(aPopUp.Menu.ItemAt(0));
			aPopUp.Menu.ItemAt(0).View.KeyDown(aReturn);
			Assert.Equal("Main", sPicked);

			// Return, offered to every row of the menu, picks only the highlighted one.
			aPopUp.Menu.HighlightItem(aPopUp.Menu.ItemAt(1));
			// PerformKeyEquivalent returns false on a row that is not highlighted and leaves the
			// pick unchanged; on the highlighted row it returns true and picks it.
			Assert.False(aPopUp.Menu.ItemAt(0).View.PerformKeyEquivalent(aReturn));
			Assert.Equal("Main", sPicked);
			Assert.True(aPopUp.Menu.ItemAt(1).View.PerformKeyEquivalent(aReturn));
			Assert.Equal("Visa", sPicked);
		}
	}
}
