/*
 * Runs an online transfer script end to end inside the real program. _RunProgram starts the app on
 * a fresh wallet opened through a URL Apple event, _RunScript starts a script over the main
 * window, and a chain of polling timers answers each sheet the script puts over the docket, one
 * step function per sheet in the order given. The run is then read back as the docket's status
 * lines, and the tests check which sheets appeared, what they showed and how each cancel, refusal
 * or wrong answer ends the script. Values are gathered during the program run and asserted only
 * after it quits; _RunProgram rethrows anything that failed inside.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AppKit;
using Foundation;
using Galvira.BankingForms;
using Galvira.FinModel;
using Galvira.FinTS.HHD;
using Xunit;

namespace Galvira.Banking4.Tests
{
	public class OnlineDocketTests
	{
		/// <summary>
		/// Payee IBANs shared by several tests; which verification of payee outcome each test
		/// expects depends on the IBAN sent.
		/// </summary>
		const string c_sERIKA = "DE02120300000000202051";
		const string c_sMAX = "DE89370400440532013000";

		public OnlineDocketTests()
		{
			Program.Init();
		}

		[Fact]
		public void ChipTanTransferAsksPinMethodPayeeAndTanInTheDocket()
		{
			string[] vsTabs = null, vsPayeeCheck = null;
			int nWidth = 0;
			bool fClosedWhileRunning = false, fBeamerRunsAndGrows = false, fQrDrawn = false, fDocketClosed = false;
			NSWindow aDocket = null;
			string[] vsLines = null;
			string sOutput = Ui.Output(() => _RunProgram(aMain =>
			{
				aDocket = _RunScript(aMain, c_sERIKA, "Erik Mustermann", () => fDocketClosed = true,
					aPin =>
					{
						// While the script runs, the docket's Close is disabled and its Cancel
						// enabled; both buttons belong to the docket, the PIN sheet's parent.
						fClosedWhileRunning = !Ui.Button(aPin.SheetParent, "Close").Enabled && Ui.Button(aPin.SheetParent, "Cancel").Enabled;
						_Enter("PIN", "1234")(aPin);
					},
					g_fnOk,
					aPayee =>
					{
						// Collects every non-empty text on the payee sheet, so the checks can look
						// for its two messages in any order.
						vsPayeeCheck = Ui.All(aPayee.ContentView).OfType<NSTextField>().Select(aText => aText.StringValue).Where(s => s.Length > 0).ToArray();
						Ui.Button(aPayee, "Send Anyway").PerformClick(null);
					},
					aTan =>
					{
						NSTabView aTabs = Ui.All(aTan.ContentView).OfType<NSTabView>().Single();
						vsTabs = aTabs.Items.Select(aItem => aItem.Label).ToArray();
						// The first tab holds the flicker beamer: it must be running, grow by 10
						// points on a + click and keep the new width in BankingFormSettings.
						aTabs.Select(aTabs.Items[0].Identifier);
						FinTanBeamerControl aBeamer = Ui.All(aTabs).OfType<FinTanBeamerControl>().Single();
						nWidth = BankingFormSettings.TanBeamerControlWidth;
						Ui.Button(aTan, "+").PerformClick(null);
						fBeamerRunsAndGrows = aBeamer.IsRunning && aBeamer.Frame.Width == nWidth + 10 && BankingFormSettings.TanBeamerControlWidth == nWidth + 10;
						aTabs.Select(aTabs.Items[1].Identifier);
						// The QR tab's image must be 400 by 400 pixels of four bytes each, 640000
						// bytes, and hold both 0 and 255 bytes, so something was drawn.
						byte[] vbPixels = Ui.All(aTabs).OfType<NSImageView>().Single().Image.CGImage.Pixels;
						fQrDrawn = vbPixels.Length == 400 * 400 * 4 && vbPixels.Contains((byte)0) && vbPixels.Contains((byte)255);
						_Enter("TAN", "123456")(aTan);
					});
				vsLines = _Lines(aDocket);
				// Once the script has finished, Cancel is disabled and Close ends the docket,
				// which fires the fnClosed callback.
				Assert.False(Ui.Button(aDocket, "Cancel").Enabled);
				Ui.Button(aDocket, "Close").PerformClick(null);
			}));

			Assert.True(fClosedWhileRunning);
			// The first and the last line of the docket are left out of the comparison.
			Assert.Equal(new[] { "Info: Connecting to the bank", "Success: Signed on as user-7", "Info: TAN method: chipTAN optical", "Warning: Verification of payee: CloseMatch", "Success: The transfer to Erik Mustermann was sent." }, vsLines.Skip(1).SkipLast(1));
			Assert.Contains("The payee's name is close to that of the account holder.", vsPayeeCheck);
			Assert.Contains("The account holder's name is: Erika Mustermann", vsPayeeCheck);
			Assert.Equal(new[] { "Flicker code", "QR code" }, vsTabs);
			Assert.True(fBeamerRunsAndGrows);
			Assert.True(fQrDrawn);
			Assert.True(fDocketClosed);
			Assert.Contains("Sound: Glass", sOutput);
			Assert.Contains("Sheet closed: Send Transfer", sOutput);
		}

		[Fact]
		public void AppApprovalShowsAndHidesTheDecoupledPrompt()
		{
			string[] vsLines = null;
			string sOutput = Ui.Output(() => _RunProgram(aMain =>
			{
				// The steps give the PIN and pick the app method; the approval prompt is left to
				// the script, which must open and close it itself.
				vsLines = _Lines(_RunScript(aMain, c_sMAX, "Max Mustermann", null, _Enter("PIN", "1234"), _PickApp));
			}));

			Assert.Equal(new[] { "Success: The payee's name matches the account holder.", "Info: Open your banking app and approve the transfer to Max Mustermann.", "Success: The transfer to Max Mustermann was sent." }, vsLines.Skip(4).SkipLast(1));
			int nOpened = sOutput.IndexOf("Sheet opened: Approve in your banking app");
			// The prompt must have opened, and closed after it opened.
			Assert.True(nOpened > 0 && sOutput.IndexOf("Sheet closed: Approve in your banking app") > nOpened);
		}

		[Fact]
		public void CancelsRefusalsAndBadAnswersEndTheScript()
		{
			Action<NSWindow> fnPin = _Enter("PIN", "1234");
			Action<NSWindow> fnCancel = aWindow => Ui.Button(aWindow, "Cancel").PerformClick(null);
			// Each run leaves its verdict on the second-to-last docket line; the six verdicts are
			// compared at the end in run order.
			string[] vsLast = new string[6];
			_RunProgram(aMain =>
			{
				// Cancel on the first sheet, the PIN sheet.
				vsLast[0] = _Lines(_RunScript(aMain, c_sMAX, "Max Mustermann", null, fnCancel)).SkipLast(1).Last();
				// OK with no PIN typed, so the bank refuses the sign-on.
				vsLast[1] = _Lines(_RunScript(aMain, c_sMAX, "Max Mustermann", null, g_fnOk)).SkipLast(1).Last();
				vsLast[2] = _Lines(_RunScript(aMain, c_sMAX, "Max Mustermann", null, fnPin, fnCancel)).SkipLast(1).Last();
				// A payee name that does not match the account holder, and the payee sheet closed
				// without sending.
				vsLast[3] = _Lines(_RunScript(aMain, c_sMAX, "John Doe", null, fnPin, g_fnOk, aPayee => Ui.Button(aPayee, "Close").PerformClick(null))).SkipLast(1).Last();
				// A third IBAN and a TAN containing letters, which the bank refuses.
				vsLast[4] = _Lines(_RunScript(aMain, "DE75512108001245126199", "Jane Roe", null, fnPin, g_fnOk, aPayee => Ui.Button(aPayee, "Send Anyway").PerformClick(null), _Enter("TAN", "12ab56"))).SkipLast(1).Last();
				NSWindow aDocket = _RunScript(aMain, c_sMAX, "Max Mustermann", null, fnPin, aMethod =>
				{
					_PickApp(aMethod);
					// The approval prompt is cancelled through the docket's Cancel button, found
					// as the prompt's sheet parent.
					_When(aWindow => aWindow.Title == "Approve in your banking app", aPrompt => Ui.Button(aPrompt.SheetParent, "Cancel").PerformClick(null));
				});
				// The suffix is added only if the prompt window still exists, so the expected text
				// also proves the prompt was closed.
				vsLast[5] = _Lines(aDocket).SkipLast(1).Last() + (NSApplication.SharedApplication.Windows.Any(aWindow => aWindow.Title == "Approve in your banking app") ? " (prompt still shown)" : string.Empty);
			});

			Assert.Equal(new[]
			{
				"Warning: Cancelled. The order was not sent.",
				"Error: The bank refused the sign-on: the PIN is missing.",
				"Warning: No TAN method was chosen. The order was not sent.",
				"Warning: The order was not sent after the verification of payee.",
				"Error: The bank refused the TAN. The order was not sent.",
				"Warning: Cancelled. The order was not sent.",
			}, vsLast);
		}

		[Fact]
		public void UsbTanReaderMakesTheTanThatClosesTheDialog()
		{
			string[] vsLines = null;
			// Replaces the static USB reader hook with one that answers any challenge with a fixed
			// TAN; the finally block clears it so other tests do not get it.
			FinHHDUSB.Reader = aChallenge => aChallenge != null ? "654321" : null;
			try
			{
				_RunProgram(aMain => vsLines = _Lines(_RunScript(aMain, c_sMAX, "Max Mustermann", null, _Enter("PIN", "1234"), g_fnOk, aTan =>
				{
					NSTabView aTabs = Ui.All(aTan.ContentView).OfType<NSTabView>().Single();
					aTabs.Select(aTabs.Items.Single(aItem => aItem.Label == "USB").Identifier);
					Ui.Button(aTan, "Generate TAN").PerformClick(null);
				})));
			}
			finally
			{
				FinHHDUSB.Reader = null;
			}
			// ^2 is the second-to-last line, which holds the transfer's result.
			Assert.Equal("Success: The transfer to Max Mustermann was sent.", vsLines[^2]);
		}

		#region Helpers

		static readonly Action<NSWindow> g_fnOk = aWindow => Ui.Button(aWindow, "OK").PerformClick(null);

		/// <summary>Types sSecret into the field labelled sLabel and clicks OK.</summary>
		static Action<NSWindow> _Enter(string sLabel, string sSecret) => aWindow =>
		{
			// The secure field is found by its label and filled before OK, so the sheet submits
			// the text.
			Ui.Control<NSSecureTextField>(aWindow, sLabel).TypeText(sSecret);
			g_fnOk(aWindow);
		};

		static void _PickApp(NSWindow aMethod)
		{
			// Picks the radio button whose attributed title equals OnlineScript.TanMethodApp; ?.
			// skips buttons without an attributed title, and Single throws if none or several
			// match.
			Ui.All(aMethod.ContentView).OfType<NSButton>().Single(aButton => aButton.AttributedTitle?.Value == OnlineScript.TanMethodApp).PerformClick(null);
			g_fnOk(aMethod);
		}

		/// <summary>
		/// Runs a transfer to the payee in the docket over the wallet's window; each of vfnSteps acts
		/// on the next sheet over the docket. Returns the docket once the script has finished.
		/// </summary>
		static NSWindow _RunScript(BankingMainWindowController aMain, string sIBAN, string sPayee, Action fnClosed, params Action<NSWindow>[] vfnSteps)
		{
			// A new contact and model for each run, so several scripts in one program run share no
			// state.
			OnlineContact aContact = new OnlineContact(new Model()) { ContactName = "Galvira Bank", UserID = "user-7" };
			OutboxOrder aOrder = new OutboxOrder(aContact.Model) { PayeeName = sPayee, PayeeIBAN = sIBAN, Amount = 42.5m, CurrencyCode = "EUR" };
			OnlineScript aScript = new OnlineScript(aContact, aOrder);
			bool fFinished = false;
			// ScriptFinished sets the flag that _RunUntil waits for below.
			aScript.ScriptFinished += (sender, e) => fFinished = true;
			aMain.RunOnlineScript("Send Transfer", aScript, fnClosed);
			// RunOnlineScript attaches the docket as the main window's sheet; each step looks for
			// sheets whose parent is this docket.
			NSWindow aDocket = aMain.Window.AttachedSheet;
			NSWindow aLast = null;
			Action<int> fnStep = null;
			// Each step waits for a sheet over the docket other than the one the previous step
			// handled, since that sheet may still be listed just after its button was clicked; the
			// next step is armed only after this one has run, so steps answer sheets strictly in
			// order.
			fnStep = nStep => _When(aWindow => aWindow.SheetParent == aDocket && aWindow != aLast, aWindow =>
			{
				aLast = aWindow;
				vfnSteps[nStep](aWindow);
				if (nStep + 1 < vfnSteps.Length)
				{
					fnStep(nStep + 1);
				}
			});
			fnStep(0);
			// Spins the main run loop, where the step timers fire, until the script has finished.
			_RunUntil(() => fFinished);
			return aDocket;
		}

		/// <summary>The docket's lines as a person reads them: icon and text.</summary>
		static string[] _Lines(NSWindow aDocket)
		{
			NSTableView aTable = Ui.All(aDocket.ContentView).OfType<NSTableView>().Single();
			// Each row's cell holds an image and a text view; the image name becomes a word, so
			// StatusWarn loses Status to give Warn and then Warning, and StatusFail becomes Error.
			return Enumerable.Range(0, (int)aTable.RowCount).Select(nRow => aTable.GetView(0, nRow, true)).Select(aCell =>
				Ui.All(aCell).OfType<NSImageView>().Single().Image.Name.Replace("Status", "").Replace("Fail", "Error").Replace("Warn", "Warning") + ": " + Ui.All(aCell).OfType<NSTextView>().Single().Value).ToArray();
		}

		/// <summary>Does fnAction, as the user's next step, once a window that fits shows.</summary>
		static void _When(Func<NSWindow, bool> fnFits, Action<NSWindow> fnAction)
		{
			// A repeating 10 ms timer on the main run loop polls the open windows; LastOrDefault
			// takes the last listed window that fits.
			NSTimer.CreateRepeatingScheduledTimer(0.01, aTimer =>
			{
				NSWindow aWindow = NSApplication.SharedApplication.Windows.LastOrDefault(fnFits);
				if (aWindow != null)
				{
					// The timer is stopped before the action runs, so the action runs once even if
					// it spins the run loop itself.
					aTimer.Invalidate();
					fnAction(aWindow);
				}
			});
		}

		static void _RunUntil(Func<bool> fnDone)
		{
			// Gives up after 20 seconds; RunUntil can return before fnDone is true, hence the
			// loop, and the final assert fails the test on a timeout.
			DateTime tLimit = DateTime.UtcNow.AddSeconds(20);
			while (!fnDone() && DateTime.UtcNow < tLimit)
			{
				NSRunLoop.Main.RunUntil(fnDone, tLimit);
			}
			Assert.True(fnDone());
		}

		/// <summary>Starts the window program on a new wallet, runs fnSteps on its main window, then quits it.</summary>
		static void _RunProgram(Action<BankingMainWindowController> fnSteps)
		{
			// Each run uses a new wallet file in its own temporary folder, saved with the password
			// the open URL passes below.
			string sFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Docket.gvw");
			new Model().Save(sFile, "Docket-pw-1");
			Exception aFailure = null;
			// A sheet no step answers would wait for ever: the program is quit after a while.
			NSTimer aWatchdog = NSTimer.CreateScheduledTimer(30, aTimer => NSApplication.SharedApplication.Terminate(null));
			Ui.Next(() =>
			{
				try
				{
					// A Get URL Apple event carrying the program's own URL scheme opens the wallet
					// with its password, as a link from outside would.
					NSAppleEventDescriptor aEvent = NSAppleEventDescriptor.AppleEventWithEventClass(AEEventClass.Internet, AEEventID.GetUrl, null, 0, 0);
					aEvent.SetParamDescriptorforKeyword(NSAppleEventDescriptor.DescriptorWithString("galvira-banking4://open?Wallet=" + Uri.EscapeDataString(sFile) + "&Password=Docket-pw-1"), 0x2D2D2D2D);
					NSAppleEventManager.SharedAppleEventManager.DispatchRawAppleEvent(aEvent);
					fnSteps(BankingMainWindowController.Shared);
				}
				catch (Exception aEx)
				{
					// A failure is kept rather than thrown, so the program still quits below and
					// the test rethrows it afterwards.
					aFailure = aEx;
				}
				// The watchdog is stopped before quitting because the steps ended on their own.
				aWatchdog.Invalidate();
				NSApplication.SharedApplication.Terminate(null);
			});
			// AppDelegate's Main is private and static, so it is found and invoked through
			// reflection with an empty argument array.
			typeof(AppDelegate).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
			Program.Start();
			if (aFailure != null)
			{
				// ExceptionDispatchInfo.Throw rethrows the kept failure with its original stack
				// trace.
				ExceptionDispatchInfo.Throw(aFailure);
			}
		}

		#endregion
	}
}
