/*
 * Checks shared building blocks outside any full form: text lookup and splitting in Txt, saved
 * table columns, the flicker beamer's frames, the radio button sheet for picking an object, and
 * the payment header's height. The beamer test redraws the control into a bitmap on each run loop
 * turn and compares the lit bars with the frame it works out from the data block itself.
 */
using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.AppBase;
using Galvira.BankingForms;
using Galvira.FinTS;
using Xunit;

namespace Galvira.Banking4.Tests
{
	public class TextsColumnsAndViewsTests
	{
		public TextsColumnsAndViewsTests()
		{
			Program.Init();
		}

		[Fact]
		public void TextsComeByKeyAndFallBackToTheKey()
		{
			Assert.Equal("Select All", Txt.Get("AppDelegate_MenuItemEditSelectAll"));
			// Format puts the number into the text found by key.
			Assert.Equal("3 selected", Txt.Format("ModelTableView_SelectionLabel", 3));
			// An unknown key comes back unchanged from Get, while TryGet returns null; an empty
			// key gives null.
			Assert.Equal("No_Such_Text", Txt.Get("No_Such_Text"));
			Assert.Null(Txt.TryGet("No_Such_Text"));
			Assert.Null(Txt.Get(""));
		}

		[Fact]
		public void SplitTakesTheEarliestSeparatorAndKeepsEmptiesUnlessAsked()
		{
			// Empty pieces between adjacent separators are kept unless the third argument is true.
			Assert.Equal(new[] { "a", "", "b" }, Txt.Split("a,,b", new[] { "," }));
			Assert.Equal(new[] { "a", "b" }, Txt.Split("a,,b", new[] { "," }, true));
			Assert.Equal(new[] { "a", "b", "c" }, Txt.Split("a--b-c", new[] { "-", "--", "" }, true));
			// The scan goes left to right: the first -- after a is taken, leaving a single - at
			// the start of the second piece.
			Assert.Equal(new[] { "a", "-b" }, Txt.Split("a---b", new[] { "--" }));
			Assert.Throws<ArgumentNullException>(() => Txt.Split(null, new[] { "," }));
			Assert.ThrowsAny<Exception>(() => Txt.Split("a", null));
		}

		[Fact]
		public void ColumnsSavedAreRestoredFromTheSettingsFile()
		{
			NSTableColumn[] vColumns = { new NSTableColumn("Amount") { Width = 120.7f }, new NSTableColumn("Date") { Hidden = true, Width = 80 } };
			ColumnConfig.SaveConfig("Test.Columns", vColumns);
			Program.Start();

			Column[] vRestored = ColumnConfig.GetConfigColumns("Test.Columns");
			Assert.Equal(new[] { "Amount", "Date" }, vRestored.Select(aColumn => aColumn.Identifier));
			Assert.Equal(new[] { false, true }, vRestored.Select(aColumn => aColumn.Hidden));
			// Widths come back as whole numbers, 120.7 as 120, and the hidden flag is kept.
			Assert.Equal(new[] { 120.0, 80.0 }, vRestored.Select(aColumn => (double)aColumn.Width));

			// A hand-written setting: the first column comes back as Payee and hidden, the second
			// with a null identifier.
			App.Singleton.Settings.SetValue("Test.Short", "Payee|");
			Column[] vShort = ColumnConfig.GetConfigColumns("Test.Short");
			Assert.Equal("Payee", vShort[0].Identifier);
			Assert.True(vShort[0].Hidden);
			Assert.Null(vShort[1].Identifier);
			// A key never saved gives an empty array.
			Assert.Empty(ColumnConfig.GetConfigColumns("Test.None"));
		}

		[Fact]
		public void BeamerStepsItsBarsThroughClockAndNibblesAndWraps()
		{
			// The block the frames are checked against: the bytes 0x00 and 0xFF, then the bytes of
			// a hex string.
			byte[] vbBlock = new byte[] { 0x00, 0xFF }.Concat(Convert.FromHexString("0D85012045201998041234567855")).ToArray();
			FinTanBeamerControl aBeamer = new FinTanBeamerControl { Frame = new CGRect(0, 0, 216, 100), Interval = 5 };
			aBeamer.ChallengeHHDUC = FinChallengeHHDUC.FromString("0248A0120452019980812345678", "1.4");
			aBeamer.Start();

			// The first frame is painted at once, at step 3; the step wraps from the last nibble back to 2.
			int nStep = 3;
			bool[] vShown = _Bars(aBeamer);
			for (int n = 0; n < 4 * vbBlock.Length; n++)
			{
				int nNibble = nStep >> 1;
				int nValue = (nNibble & 1) != 0 ? vbBlock[nNibble / 2] >> 4 : vbBlock[nNibble / 2] & 0x0F;
				// Bar 0 is the clock, lit on even steps; bars 1 to 4 show the nibble's bits,
				// lowest first. Step 3 reads nibble 1, the high half of 0x00, so all bars are
				// dark; step 4 reads nibble 2, the low half of 0xFF, so all five are lit.
				bool[] vExpected = { (nStep & 1) == 0, (nValue & 1) != 0, (nValue & 2) != 0, (nValue & 4) != 0, (nValue & 8) != 0 };
				Assert.Equal(vExpected, vShown);

				bool[] vLast = vShown;
				// Waits up to 5 seconds for the next painted frame, seen as a change in the bars.
				NSRunLoop.Main.RunUntil(() => !(vShown = _Bars(aBeamer)).SequenceEqual(vLast), DateTime.UtcNow.AddSeconds(5));
				// After the last step, 4 times the block length minus 1, the step goes back to 2.
				nStep = (nStep + 1) / 4 >= vbBlock.Length ? 2 : nStep + 1;
			}
			aBeamer.Stop();
			Assert.False(aBeamer.IsRunning);
			// After Stop, no frame may change the bars within 0.2 seconds.
			NSRunLoop.Main.RunUntil(() => !vShown.SequenceEqual(_Bars(aBeamer)), DateTime.UtcNow.AddSeconds(0.2));
			Assert.Equal(vShown, _Bars(aBeamer));
		}

		/// <summary>Draws the beamer into a bitmap and reads which of its five bars are lit.</summary>
		static bool[] _Bars(FinTanBeamerControl aBeamer)
		{
			// A 216 by 100 RGB bitmap with one padding byte per pixel, 864 bytes a row, matching
			// the control's frame.
			CGBitmapContext aContext = new CGBitmapContext(null, 216, 100, 8, 864, CGColorSpace.CreateDeviceRGB(), CGImageAlphaInfo.NoneSkipLast);
			NSGraphicsContext.CurrentContext = new NSGraphicsContext(aContext);
			aBeamer.DrawRect(aBeamer.Bounds);
			byte[] vbPixels = aContext.ToImage().Pixels;
			// Samples the red byte of one pixel per bar, in bitmap row 50 at x = 28 + 40 times the
			// bar; above 128 counts as lit.
			return Enumerable.Range(0, 5).Select(nBar => vbPixels[(50 * 216 + 28 + 40 * nBar) * 4] > 128).ToArray();
		}

		[Fact]
		public void SelectObjectSheetReturnsTheRadioButtonPickedAndTellsCancelFromOk()
		{
			NSWindow aParent = new NSWindow(new CGRect(0, 0, 500, 400), NSWindowStyle.Titled, NSBackingStore.Buffered, false);
			// The same flow runs once ending in OK and once in Cancel.
			foreach (bool fCancel in new[] { false, true })
			{
				SelectObjectSheet aSheet = new SelectObjectSheet("TAN method", "Pick the TAN method.", new object[] { "chipTAN", "pushTAN", "smsTAN" });
				SelectObjectSheet.Run(aSheet, aParent);
				Assert.Same(aSheet.View.Window, aParent.AttachedSheet);
				Assert.Equal("chipTAN", aSheet.GetSelectedObject());

				// Radio buttons are direct subviews of the sheet's view; OK and Cancel sit one
				// level deeper.
				NSButton[] vRadios = aSheet.View.Subviews.OfType<NSButton>().ToArray();
				vRadios[2].PerformClick(null);
				NSButton aButton = aSheet.View.Subviews.SelectMany(aView => aView.Subviews).OfType<NSButton>().Single(aButton => aButton.Title == (fCancel ? "Cancel" : "OK"));
				aButton.PerformClick(null);

				// Either button keeps the last picked object; Cancelled tells them apart, and the
				// sheet is detached and hidden.
				Assert.Equal(fCancel, aSheet.Cancelled);
				Assert.Equal("smsTAN", aSheet.GetSelectedObject());
				Assert.Null(aParent.AttachedSheet);
				Assert.False(aSheet.View.Window.IsVisible);
			}
		}

		[Fact]
		public void PaymentHeaderHeightFollowsPayeeAndMemoLines()
		{
			PaymentHeaderView aHeader = new PaymentHeaderView { Frame = new CGRect(0, 0, 280, 300) };
			aHeader.ValueText = "-12.50 EUR";
			double nCard = aHeader.IntrinsicContentSize.Height;
			// A header with only the value is 82 points: 8 above and 8 below a 66-point card.
			Assert.Equal(8 + 66 + 8, nCard);

			aHeader.PayeeText = "Power Company";
			// A payee line adds 17 points plus 4 of spacing.
			Assert.Equal(nCard + 17 + 4, (double)aHeader.IntrinsicContentSize.Height);

			// 280 points hold 40 characters of the 14 point font, so the second memo line wraps once.
			aHeader.TextLines = "Invoice 4711\nCustomer number 0815, meter reading of the year 2026";
			// Two memo lines, the second wrapped, make three 17-point lines.
			Assert.Equal(nCard + 17 + 4 + 3 * 17, (double)aHeader.IntrinsicContentSize.Height);

			aHeader.PayeeText = null;
			// Removing the payee removes its line and spacing but keeps the memo lines.
			Assert.Equal(nCard + 3 * 17, (double)aHeader.IntrinsicContentSize.Height);
		}
	}
}
