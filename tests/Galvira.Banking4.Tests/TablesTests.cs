/*
 * Tests the table view used for lists of model objects: columns and sorting from a table layout,
 * the selection badge, copying, the context menu, the Delete key and saved column choices. The
 * constructor fills a model with three invoices, one of them overdue, and makes it the
 * ModelSession singleton; most tests then build a window around a ScrollableModelTableView through
 * _InvoicesView. Saved column settings follow the view ID, so each test uses its own ID, and the
 * columns test reuses one on purpose. Clicks and keys are sent as synthetic NSEvents, and menus,
 * which track modally, are answered by blocks queued with Ui.Next before the right click.
 */
using System;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.BankingForms;
using Galvira.FinModel;
using Galvira.FinModelClient;
using Galvira.Forms;
using Xunit;

namespace Galvira.Banking4.Tests
{
	public class TablesTests
	{
		/// <summary>
		/// A due date long past, so INV-3 is overdue and shows the overdue icon.
		/// </summary>
		static readonly DateTime g_tOverdue = new DateTime(2000, 1, 1);

		readonly Model m_aModel = new Model();

		public TablesTests()
		{
			Program.Init();
			_Invoice("INV-1", "Zeta GmbH", 100.50m, new DateTime(2030, 3, 1));
			_Invoice("INV-2", "Acme", 1234.50m, new DateTime(2030, 1, 15));
			_Invoice("INV-3", "Mayer", 49.50m, g_tOverdue);
			ModelSession.Singleton = new ModelSession(m_aModel);
		}

		[Fact]
		public void TableOnAPanelShowsTheLayoutsColumnsAndSortsByTheHeaderClicked()
		{
			new FormHost(null).ShowForm(new InvoicesPanel(), m_aModel, FormMode.Normal);
			NSWindow aWindow = Ui.Window("Invoices");
			ModelTableView aTable = Ui.All(aWindow.ContentView).OfType<ModelTableView>().Single();

			// Hidden columns of the layout are left out; these five show by default.
			Assert.Equal(new[] { "Icon", "InvoiceNo", "PayeeName", "DueDate", "Amount" }, aTable.TableColumns().Where(aColumn => !aColumn.Hidden).Select(aColumn => aColumn.Identifier));
			Assert.Equal(new[] { "INV-1", "INV-2", "INV-3" }, _Cells(aTable, "InvoiceNo"));
			// Amounts appear in the current culture's N2 format.
			Assert.Equal(new[] { 100.50m, 1234.50m, 49.50m }.Select(d => d.ToString("N2")), _Cells(aTable, "Amount"));
			// Column 0 of row 2, INV-3, is the icon cell, whose tooltip marks the invoice as
			// overdue.
			Assert.Equal("Overdue", ((ModelTableViewImageView)aTable.GetView(0, 2, true)).Tooltip);

			// The first click on the payee header sorts descending, the second ascending.
			_ClickHeader(aTable, "PayeeName");
			Assert.Equal(new[] { "Zeta GmbH", "Mayer", "Acme" }, _Cells(aTable, "PayeeName"));
			_ClickHeader(aTable, "PayeeName");
			Assert.Equal(new[] { "Acme", "Mayer", "Zeta GmbH" }, _Cells(aTable, "PayeeName"));
			// A click on the icon column leaves the order as it was.
			_ClickHeader(aTable, "Icon");
			Assert.Equal(new[] { "Acme", "Mayer", "Zeta GmbH" }, _Cells(aTable, "PayeeName"));
			aWindow.Close();
		}

		[Fact]
		public void SelectedRowsShowTheirTotalInTheBadgeAndCopyAsTabSeparatedText()
		{
			ModelTableView aTable = _InvoicesView("Invoices.Copy", out NSWindow aWindow, out _);
			BadgeView aBadge = Ui.All(aWindow.ContentView).OfType<BadgeView>().Single();
			// A payee holding a quote and a tab checks how the copy quotes fields.
			m_aModel.Invoices[0].PayeeName = "Zeta \"Z\"\tGmbH";

			// A single selected row leaves the badge hidden; it shows once a second row is added.
			aTable.SelectRow(0, false);
			Assert.True(aBadge.Hidden);
			aTable.SelectRow(2, true);
			Assert.False(aBadge.Hidden);
			// Total of rows 0 and 2: 100.50 + 49.50 = 150.00, formatted by string.Format in the
			// current culture.
			Assert.Equal(string.Format("2 selected, total {0}", 150.00m), aBadge.StringValue);

			// Command-C as a key equivalent copies the selection; PerformKeyEquivalent returns
			// true when the table handled it.
			Assert.True(aTable.PerformKeyEquivalent(_Key(0x08, "c", NSEventModifierMask.CommandKeyMask)));
			string sDate1 = new DateTime(2030, 3, 1).ToString("d");
			string sDate3 = g_tOverdue.ToString("d");
			// Rows end with a newline and fields are split by tabs; a field holding a quote or a
			// tab is wrapped in quotes with inner quotes doubled, and the icon column gives an
			// empty field for INV-1 and Overdue for INV-3.
			Assert.Equal("\tINV-1\t\"Zeta \"\"Z\"\"\tGmbH\"\t" + sDate1 + "\t100.50\n" + "Overdue\tINV-3\tMayer\t" + sDate3 + "\t49.50\n", NSPasteboard.GeneralPasteboard.GetStringForType(NSPasteboard.NSPasteboardTypeString));
		}

		[Fact]
		public void ContextMenuGreysOutWhatTheSelectionDoesNotAllowAndRunsThePickedCommandOnIt()
		{
			ModelTableView aTable = _InvoicesView("Invoices.Menu", out _, out _);
			string[] vsTitles = null;
			bool[] vfEnabled = null;
			// The menu tracks modally inside RightMouseDown, so this queued block runs while it is
			// open, records titles and states, then cancels it.
			Ui.Next(() =>
			{
				vsTitles = aTable.Menu.Items.Select(aItem => aItem.Title).ToArray();
				vfEnabled = aTable.Menu.Items.Select(aItem => aItem.Enabled).ToArray();
				aTable.Menu.CancelTracking();
			});
			// Row 5 lies below the three rows, so the click selects nothing and Delete is greyed
			// out.
			string sOutput = Ui.Output(() => aTable.RightMouseDown(_Mouse(aTable, 5)));
			Assert.Equal("Menu opened: Invoices.Menu\nMenu closed: Invoices.Menu\n", sOutput.Replace("\r", string.Empty));
			Assert.Equal(new[] { "Delete", string.Empty, "Choose Columns...", "Reset Columns", "Reset Sorting" }, vsTitles);
			// Index 1 is the separator, whose enabled state is left out.
			Assert.Equal(new[] { false, true, true, true }, vfEnabled.Where((f, i) => i != 1));

			// This time the right click on row 1 selects INV-2, so Delete is enabled and runs on
			// it.
			Ui.Next(() =>
			{
				Assert.True(aTable.Menu.Items[0].Enabled);
				aTable.Menu.PerformActionForItem(0);
			});
			aTable.RightMouseDown(_Mouse(aTable, 1));
			Assert.Equal(new[] { "INV-1", "INV-3" }, m_aModel.Invoices.Select(aInvoice => aInvoice.InvoiceNo));
			Assert.Equal(new[] { "INV-1", "INV-3" }, _Cells(aTable, "InvoiceNo"));
		}

		[Fact]
		public void DeleteKeyDeletesTheSelectedObjectsUnlessBankingIsInProgress()
		{
			ModelTableView aTable = _InvoicesView("Invoices.Delete", out _, out IFormHost aHost);
			aTable.SelectRow(2, false);
			// While Banking.Begin's scope is open the key is taken but nothing is deleted.
			using (Banking.Begin(aHost))
			{
				Assert.True(aTable.PerformKeyEquivalent(_Key(0x33, "\u007f", 0)));
				Assert.Equal(3, m_aModel.Invoices.Count);
			}
			// Once the scope is disposed, the same key deletes the selected INV-3 and clears the
			// selection.
			Assert.True(aTable.PerformKeyEquivalent(_Key(0x33, "\u007f", 0)));
			Assert.Equal(new[] { "INV-1", "INV-2" }, _Cells(aTable, "InvoiceNo"));
			Assert.Equal(0, aTable.SelectedRowCount);
		}

		[Fact]
		public void ChosenColumnsAndWidthsSurviveANewTableUntilReset()
		{
			ModelTableView aTable = _InvoicesView("Invoices.Columns", out _, out _);
			// Turns Payee off and Currency on in the column panel.
			_PickFromMenu(aTable, "Choose Columns...", () =>
			{
				NSWindow aPanel = Ui.Window("Columns");
				Ui.Button(aPanel, "Payee").PerformClick(null);
				Ui.Button(aPanel, "Currency").PerformClick(null);
				Ui.Button(aPanel, "OK").PerformClick(null);
			});
			string[] vsChosen = { "Icon", "InvoiceNo", "DueDate", "Amount", "CurrencyCode" };
			Assert.Equal(vsChosen, _VisibleColumns(aTable));
			// The column at index 1 gets a new width to show that widths are saved as well.
			aTable.TableColumns()[1].Width = 123;

			// A new table with the same view ID restores both the chosen columns and the width.
			ModelTableView aNewTable = _InvoicesView("Invoices.Columns", out _, out _);
			Assert.Equal(vsChosen, _VisibleColumns(aNewTable));
			Assert.Equal(123, (int)aNewTable.TableColumns()[1].Width);

			// Reset Columns brings back the default columns for tables made afterwards.
			_PickFromMenu(aNewTable, "Reset Columns", null);
			Assert.Equal(new[] { "Icon", "InvoiceNo", "PayeeName", "DueDate", "Amount" }, _VisibleColumns(_InvoicesView("Invoices.Columns", out _, out _)));
		}

		[Fact]
		public void ColumnChoiceKeepsAtLeastOneColumn()
		{
			ModelTableView aTable = _InvoicesView("Invoices.NoColumn", out _, out _);
			string sOutput = null;
			_PickFromMenu(aTable, "Choose Columns...", () =>
			{
				NSWindow aPanel = Ui.Window("Columns");
				// Turns off all five default columns by their titles.
				foreach (string sColumn in new[] { "Status", "Invoice No.", "Payee", "Due Date", "Amount" })
				{
					Ui.Button(aPanel, sColumn).PerformClick(null);
				}
				// OK with no column left shows an alert and keeps the panel open, so it is closed
				// with Cancel.
				sOutput = Ui.Output(() => Ui.Button(aPanel, "OK").PerformClick(null));
				Ui.Button(aPanel, "Cancel").PerformClick(null);
			});
			Assert.Contains("Alert: Columns - Choose at least one column.", sOutput);
			Assert.Equal(5, _VisibleColumns(aTable).Length);
		}

		#region Helpers

		/// <summary>A panel with a table of the invoices of the model it is shown for.</summary>
		class InvoicesPanel : FormPanelImpl
		{
			TableComponentImpl m_aTable;

			/// <summary>
			/// The table component is built once with the invoice layout; filling in only swaps its
			/// objects.
			/// </summary>
			protected override void OnFormCreate()
			{
				FormTitle = "Invoices";
				m_aTable = new TableComponentImpl(this);
				m_aTable.TableLayout = new TableLayout(Invoice.TableInfo);
			}

			protected override void OnFormFillIn(object aObject)
			{
				// The object the form is shown for must be a Model; its invoice list becomes the
				// table's rows.
				m_aTable.ModelObjects = new ModelObjectList(((Model)aObject).Invoices);
			}
		}

		void _Invoice(string sNo, string sPayee, decimal dAmount, DateTime tDue)
		{
			m_aModel.Invoices.Add(new Invoice(m_aModel) { InvoiceNo = sNo, PayeeName = sPayee, Amount = dAmount, DueDate = tDue, CurrencyCode = "EUR" });
		}

		/// <summary>The model's invoices in a scrollable table of a view in a window, as the program shows them.</summary>
		ModelTableView _InvoicesView(string sViewID, out NSWindow aWindow, out IFormHost aHost)
		{
			aWindow = new NSWindow(new CGRect(0, 0, 600, 400), NSWindowStyle.Titled, NSBackingStore.Buffered, false);
			aHost = new FormHost(aWindow);
			ModelObjectView<Invoice> aView = new ModelObjectView<Invoice>(sViewID, Invoice.TableInfo, m_aModel.Invoices);
			ScrollableModelTableView aScrollView = new ScrollableModelTableView(new CGRect(0, 0, 600, 400), new ModelObjectViewTableSource(aView, aHost), m_aModel);
			aWindow.ContentView.AddSubview(aScrollView);
			// The table is made first responder so key equivalents reach it.
			aWindow.MakeFirstResponder(aScrollView.ModelTableView);
			return aScrollView.ModelTableView;
		}

		static string[] _Cells(ModelTableView aTable, string sColumn)
		{
			// Reads the text cell of every row in the named column; a cell that is not an
			// NSTextField would make the cast throw.
			return Enumerable.Range(0, (int)aTable.RowCount).Select(nRow => ((NSTextField)aTable.GetView(aTable.FindColumn(sColumn), nRow, true)).StringValue).ToArray();
		}

		static string[] _VisibleColumns(ModelTableView aTable)
		{
			return aTable.TableColumns().Where(aColumn => !aColumn.Hidden).Select(aColumn => aColumn.Identifier).ToArray();
		}

		static void _ClickHeader(ModelTableView aTable, string sColumn)
		{
			// Starts 2 points in and adds width plus spacing for each visible column before the
			// target, so the click lands 2 points inside the target's header; with a first column
			// 20 wide and spacing 3, the second column is clicked at x = 25.
			nfloat x = 2;
			foreach (NSTableColumn aColumn in aTable.TableColumns().Where(aColumn => !aColumn.Hidden).TakeWhile(aColumn => aColumn.Identifier != sColumn))
			{
				x += aColumn.Width + aTable.IntercellSpacing.Width;
			}
			aTable.HeaderView.MouseDown(NSEvent.MouseEvent(NSEventType.LeftMouseDown, new CGPoint(x, 4), 0, 0, 0, null, 0, 1, 1));
		}

		/// <summary>A right click on the table at the row, in the window's coordinates.</summary>
		static NSEvent _Mouse(ModelTableView aTable, int nRow)
		{
			// The table's origin in window coordinates is subtracted so the point, 10 points in
			// and 4 points into the row, is given in the window; row n starts at n times row
			// height plus spacing.
			CGPoint tOrigin = aTable.ConvertPointFromView(CGPoint.Empty, null);
			CGPoint tPoint = new CGPoint(10 - tOrigin.X, nRow * (aTable.RowHeight + aTable.IntercellSpacing.Height) + 4 - tOrigin.Y);
			return NSEvent.MouseEvent(NSEventType.RightMouseDown, tPoint, 0, 0, 0, null, 0, 1, 1);
		}

		static NSEvent _Key(ushort nKeyCode, string sCharacters, NSEventModifierMask nFlags)
		{
			// The same string serves as the characters and as the characters ignoring modifiers.
			return NSEvent.KeyEvent(NSEventType.KeyDown, CGPoint.Empty, nFlags, 0, 0, null, sCharacters, sCharacters, false, nKeyCode);
		}

		/// <summary>Right-clicks the first row and picks the item; fnNext is the user's step in what the item opens.</summary>
		static void _PickFromMenu(ModelTableView aTable, string sTitle, Action fnNext)
		{
			Ui.Next(() =>
			{
				// The inner Ui.Next is queued from inside the open menu, so fnNext runs only after
				// the picked item's action has opened its window.
				if (fnNext != null)
				{
					Ui.Next(fnNext);
				}
				aTable.Menu.PerformActionForItem(aTable.Menu.IndexOf(aTable.Menu.ItemWithTitle(sTitle)));
			});
			// Row 0 is right-clicked, so the menu acts on the first invoice.
			aTable.RightMouseDown(_Mouse(aTable, 0));
		}

		#endregion
	}
}
