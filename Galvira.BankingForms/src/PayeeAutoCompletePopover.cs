/*
 * Shows payee suggestions in a popover as a single-column table inside a scroll view. Keyboard
 * navigation happens through MoveUp, MoveDown and Enter, which a caller invokes. The controller,
 * popover and table all refuse first responder, and the table refuses key-view status, so typing
 * focus stays with the caller. A table selection made by the user raises PayeeChanged. Selections
 * made by code set m_fDisableSelection around the change so that no event is raised. The table
 * delegate builds reusable PartyComponentView rows and paints the selected row itself instead of
 * using the system highlight.
 */
using System;
using CoreGraphics;
using AppKit;
using Galvira.BankingForms;
using Galvira.AppBase;
using Foundation;

namespace Galvira.BankingForms
{
    public sealed class PayeeAutoCompletePopover : NSViewController
    {
        private const float PADDINGLEFT = 8;
        private const float PADDINGRIGHT = 8;
        private const float PADDINGTOP = 8;
        private const float PADDINGBOTTOM = 8;
        private const float HEIGHT = 300;

        private PayeeTable m_aTable;
        private NSPopover m_aPopover;
        private bool m_fDisableSelection;
        private float m_fWidth = 300;
        private NSScrollView m_aScroller;
        public event EventHandler PayeeChanged;

        public PayeeAutoCompletePopover(PayeeWrapper[] vPayee, NSPopover aPopover)
        {
            // The width is read from the popover's content size, so CreatePopover sets ContentSize
            // before constructing this controller.
            m_fWidth = (float)aPopover.ContentSize.Width;
            m_aPopover = aPopover;
            View = new NSView();
            View.Frame = new CGRect(0, 0, aPopover.ContentSize.Width, aPopover.ContentSize.Height);
            View.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            View.AutoresizesSubviews = true;

            m_aTable = new PayeeTable(vPayee);
            m_aTable.BackgroundColor = NSColor.Clear;

            // The inset table style is applied only on Big Sur or later; earlier systems keep the
            // default style.
            if(Galvira.Mac.MacVersion.IsBigSurOrHigher())
            {
                m_aTable.Style = NSTableViewStyle.Inset;
            }
            m_aTable.AutoresizingMask = NSViewResizingMask.WidthSizable;
            m_aTable.AutoresizesSubviews = true;
            // A zero-size, hidden header view keeps the single column untitled and leaves no
            // header strip at the top.
            m_aTable.HeaderView = new NSTableHeaderView(new CGRect(0, 0, 0, 0))
            {
                Hidden = true
            };

            m_aScroller = new Galvira.Mac.ScrollView();
            m_aScroller.HasVerticalScroller = true;
            m_aScroller.AutohidesScrollers = true;
            m_aScroller.DocumentView = m_aTable;
            m_aScroller.DrawsBackground = false;

            m_aScroller.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            m_aScroller.AutoresizesSubviews = true;

            View.AddSubview(m_aScroller);

            // User selection flows from the table's UserSelected event to OnSelectionChanged and
            // then to PayeeChanged. A double-click only closes the popover.
            m_aTable.UserSelected += OnSelectionChanged;
            m_aTable.DoubleClick += Table_DoubleClick;

            _Layout();
        }

        public override bool AcceptsFirstResponder()
        {
            return false;
        }

        public override void ViewDidLayout()
        {
            base.ViewDidLayout();
            _Layout();
        }

        private void _Layout()
        {
            nfloat w = View.Frame.Width;
            // For example, a 300-high view gives a scroller at y = 8 that is 284 high, leaving 8
            // points above and below.
            nfloat h = View.Frame.Height - PADDINGTOP - PADDINGBOTTOM;
            m_aScroller.Frame = new CGRect(0, PADDINGTOP, w, h);
            // The table follows the scroller's width but keeps its own height, which depends on
            // its row count.
            m_aTable.Frame = new CGRect(0, 0, m_aScroller.Frame.Width, m_aTable.Frame.Height);
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            m_aTable.Layout();
        }

        public void SetPayees(PayeeWrapper[] vPayees)
        {
            // The new source must be a TableSource, because GetRow, GetPayee and the delegate all
            // cast DataSource to that type.
            m_aTable.DataSource = new TableSource(vPayees);
            m_aTable.ReloadData();
        }

        public void SetPayee(PayeeWrapper aPayee)
        {
            // This suppresses PayeeChanged while code selects the row. If the payee has no Payee
            // or no matching OID, the existing selection is left unchanged.
            m_fDisableSelection = true;
            int iRow = ((TableSource)m_aTable.DataSource).GetRow(aPayee);
            if (iRow < 0)
            {
                m_fDisableSelection = false;
                return;
            }
            m_aTable.SelectRow(iRow, false);
            m_fDisableSelection = false;
        }

        public void MoveUp()
        {
            // An empty list has no row to move to.
            if (m_aTable.RowCount < 1)
            {
                return;
            }
            m_fDisableSelection = true;
            // With no selection (−1) or the first row selected, row 0 is chosen; otherwise the
            // previous row is chosen. For example, row 3 moves to 2.
            nint iRow = 0;
            if (m_aTable.SelectedRow > 0)
            {
                iRow = m_aTable.SelectedRow - 1;
            }
            m_aTable.SelectRow(iRow, false);
            m_aTable.ScrollRowToVisible(iRow);
            m_fDisableSelection = false;
        }
        public void MoveDown()
        {
            if (m_aTable.RowCount < 1)
            {
                return;
            }
            m_fDisableSelection = true;
            // With no selection and 5 rows, the first test leaves 0 and the second sets −1 + 1 =
            // 0. Row 2 moves to 3, and the last row (4) stays at 4 because the second test fails.
            nint iRow = 0;
            if (m_aTable.SelectedRow > -1)
            {
                iRow = m_aTable.SelectedRow;
            }
            if (m_aTable.SelectedRow < m_aTable.RowCount - 1)
            {
                iRow = m_aTable.SelectedRow + 1;
            }
            m_aTable.SelectRow(iRow, false);
            m_aTable.ScrollRowToVisible(iRow);
            m_fDisableSelection = false;
        }

        public void Enter()
        {
            // Enter raises PayeeChanged for the current selection even if it did not change, then
            // closes the popover.
            OnSelectionChanged(this, EventArgs.Empty);
            m_aPopover.Close();
        }

        public PayeeWrapper GetSelectedPayee()
        {
            return m_aTable.GetSelectedPayee();
        }

        internal static PayeeAutoCompletePopover.PayeePopover CreatePopover(NSView aPositionView, PayeeWrapper[] vPayee)
        {
            PayeePopover aPopover = new PayeePopover();
            // The popover matches the width of the view it is positioned from and has a fixed
            // height of 300.
            aPopover.ContentSize = new CGSize(aPositionView.Frame.Width, HEIGHT);
            PayeeAutoCompletePopover aController = new PayeeAutoCompletePopover(vPayee, aPopover);
            aPopover.Behavior = NSPopoverBehavior.Semitransient;
            aPopover.ContentViewController = aController;
            return aPopover;
        }

        private void OnSelectionChanged(object sender, EventArgs e)
        {
            if (m_fDisableSelection)
            {
                return;
            }
            if (PayeeChanged != null)
            {
                PayeeChanged(this, EventArgs.Empty);
            }
        }

        private void Table_DoubleClick(object sender, EventArgs e)
        {
            m_aPopover.Close();
        }

        public class PayeePopover : NSPopover
        {
            public PayeePopover()
            {
            }

            /// <summary>
            /// This hides the base property so callers get the typed controller; the getter's cast
            /// fails if a different controller was assigned.
            /// </summary>
            public new PayeeAutoCompletePopover ContentViewController
            {
                get
                {
                    return (PayeeAutoCompletePopover)base.ContentViewController;
                }
                set
                {
                    base.ContentViewController = value;
                }
            }

            public override bool AcceptsFirstResponder()
            {
                return false;
            }
        }

        public sealed class TableSource : NSTableViewDataSource
        {
            private PayeeWrapper[] m_vPayee;

            public TableSource(PayeeWrapper[] vPayee)
            {
                m_vPayee = vPayee;
            }

            public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
            {
                return NSObject.FromObject(m_vPayee[row]);
            }
            public PayeeWrapper GetPayee(int row)
            {
                return m_vPayee[row];
            }
            /// <summary>
            /// Payees are matched by the OID of their Payee, and the first match wins. Entries
            /// without a Payee are skipped, and a null Payee on the argument gives −1.
            /// </summary>
            public int GetRow(PayeeWrapper aPayee)
            {
                if (aPayee.Payee == null)
                {
                    return -1;
                }
                for(int i = 0; i < m_vPayee.Length; i++)
                {
                    if (m_vPayee[i].Payee != null)
                    {
                        if (m_vPayee[i].Payee.OID == aPayee.Payee.OID)
                        {
                            return i;
                        }
                    }
                }
                return -1;
            }
            public override nint GetRowCount(NSTableView tableView)
            {
                return m_vPayee.Length;
            }
        }

        public sealed class PayeeTable : NSTableView
        {
            public event EventHandler UserSelected;
            public PayeeTable(PayeeWrapper[] vPayee)
            {
                var aColumn = new NSTableColumn("MAIN");
                aColumn.ResizingMask |= NSTableColumnResizing.Autoresizing;
                this.AddColumn(aColumn);
                base.DataSource = new TableSource(vPayee);
                TableDelegate aDelegate = new TableDelegate();
                base.Delegate = aDelegate;
                AllowsMultipleSelection = false;
                aDelegate.SelectionChanged += OnSelectionChanged;
            }

            private void OnSelectionChanged(object obj, EventArgs e)
            {
                if (this.UserSelected != null)
                {
                    this.UserSelected(this, EventArgs.Empty);
                }

            }

            public PayeeWrapper GetSelectedPayee()
            {
                // Returns null when no row is selected; otherwise it looks up the selected row in
                // the current TableSource.
                if(SelectedRowCount < 1)
                {
                    return null;
                }
                return ((TableSource)base.DataSource).GetPayee((int)SelectedRow);
            }
            public override bool AcceptsFirstResponder()
            {
                return false;
            }
            public override bool CanBecomeKeyView
            {
                get
                {
                    return false;
                }
            }
            public override void MouseDown(NSEvent theEvent)
            {
                // The selection is captured before base.MouseDown, which applies the click's
                // selection change.
                nint nRow = SelectedRow;
                base.MouseDown(theEvent);
                // A click on the row that was already selected raises UserSelected here, because
                // selection-change notifications fire only on a change.
                if (SelectedRow == nRow)
                    OnSelectionChanged(this, EventArgs.Empty);
            }
        }

        public class TableDelegate : NSTableViewDelegate
        {
            public event EventHandler SelectionChanged;

            public override nfloat GetRowHeight( NSTableView tableView, nint row)
            {
                // Every row uses the fixed PartyComponentView height.
                return PartyComponentView.Height;
            }

            public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
            {
                var aPayee = ((TableSource)tableView.DataSource).GetPayee((int)row);
                // Row views are reused through the "PayeeComponentView" identifier. New views are
                // sized to the column width, and both new and reused views are bound to the row's
                // payee.
                var aControl = tableView.MakeView("PayeeComponentView", this) as PartyComponentView;
                if (aControl == null)
                {
                    aControl = new PartyComponentView(tableColumn.Width);
                    aControl.SetPayee(aPayee);
                    aControl.Identifier = "PayeeComponentView";
                }
                else
                {
                    aControl.SetPayee(aPayee);
                }
                return aControl;
            }
            public override void DidAddRowView(NSTableView tableView, NSTableRowView rowView, nint row)
            {
                // The system highlight is turned off for each row; _RefreshSelectionColor paints
                // the selection instead.
                rowView.SelectionHighlightStyle = NSTableViewSelectionHighlightStyle.None;
                _RefreshSelectionColor(tableView);
            }
            public override void SelectionDidChange(NSNotification notification)
            {
                var tableView = notification.Object as NSTableView;
                _RefreshSelectionColor(tableView);
                if (SelectionChanged != null)
                {
                    SelectionChanged(tableView, EventArgs.Empty);
                }
            }
            private void _RefreshSelectionColor(NSTableView aTableView)
            {
                // Only row views that already exist are visited, because false asks for no new
                // ones. In each row, the first PartyComponentView subview receives the selected
                // state, and the row background becomes the theme's selection colour or clear.
                for (int i = 0; i < aTableView.RowCount; i++)
                {
                    var aRowView = aTableView.GetRowView(i, false);
                    if (aRowView != null)
                    {
                        PartyComponentView aControl = null;
                        for(int j = 0; j < aRowView.Subviews.Length; j++)
                        {
                            aControl = aRowView.Subviews[j] as PartyComponentView;
                            if(aControl != null)
                            {
                                break;
                            }
                        }

                        if (aControl != null)
                        {
                            aRowView.BackgroundColor = aRowView.Selected ? AppThemeImpl.Singleton.ShinyColorBackgroundSelected : NSColor.Clear;
                            aControl.SetSelected(aRowView.Selected);
                        }
                    }
                }
                // The visible area is redrawn so the recoloured rows show immediately.
                aTableView.SetNeedsDisplayInRect(aTableView.VisibleRect());
            }
        }
    }
}
