/*
 * Shows a payer autocomplete list in a popover: a single-column table of payer views inside a
 * scroll view. A user's selection travels from the table delegate's `SelectionChanged` to the
 * table's `UserSelected` and then to this controller, which raises `PayerChanged`. Programmatic
 * selection through `SetPayer`, `MoveUp` and `MoveDown` sets `m_fDisableSelection` around the
 * change, so it raises no event. `Enter` raises the event explicitly and closes the popover; a
 * double-click only closes it. `CreatePopover` builds the popover as wide as the view it is
 * positioned from and wires this controller in as its content.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using Galvira.AppBase;
using Galvira.FinModel;
using Galvira.World;

namespace Galvira.BankingForms
{
	public sealed class PayerAutoCompletePopover : NSViewController
	{
		public event EventHandler PayerChanged;

		#region NSPopover

		/// <summary>
		/// Neither this popover, the table nor the controller takes first-responder status, so
		/// keyboard navigation reaches the list only through `MoveUp`, `MoveDown` and `Enter`.
		/// </summary>
		public class PayerPopover : NSPopover
		{
			public PayerPopover() : base()
			{
			}

			/// <summary>
			/// The cast assumes the content controller is a `PayerAutoCompletePopover`, as
			/// `CreatePopover` sets it.
			/// </summary>
			public new PayerAutoCompletePopover ContentViewController
			{
				get
				{
					return (PayerAutoCompletePopover)base.ContentViewController;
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

		#endregion

		#region NSTableViewDataSource

		/// <summary>
		/// Holds the payer array for the table's lifetime; `SetPayers` replaces the whole source
		/// rather than changing this array.
		/// </summary>
		public sealed class TableSource : NSTableViewDataSource
		{
			private PayerWrapper[] m_vPayer;

			public TableSource(PayerWrapper[] vPayer)
			{
				m_vPayer = vPayer;
			}

			/// <summary>
			/// Only wraps the payer as an object value; the visible row content comes from the
			/// delegate's `GetViewForItem`.
			/// </summary>
			public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				return FromObject(m_vPayer[row]);
			}

			public PayerWrapper GetPayer(int row)
			{
				return m_vPayer[row];
			}

			/// <summary>
			/// Matches by Payer.OID, not by wrapper identity; a wrapper without a Payer never
			/// matches and yields -1.
			/// </summary>
			public int GetRow(PayerWrapper aPayer)
			{
				if (aPayer.Payer == null)
				{
					return -1;
				}

				for (int i = 0; i < m_vPayer.Length; i++)
				{
					if (m_vPayer[i].Payer != null && m_vPayer[i].Payer.OID == aPayer.Payer.OID)
					{
						return i;
					}
				}

				return -1; 
			}

			public override nint GetRowCount(NSTableView tableView)
			{
				return m_vPayer.Length;
			}
		}

		#endregion

		#region NSTableView

		public sealed class PayerTable : NSTableView
		{
			public event EventHandler UserSelected; 

			/// <summary>
			/// The delegate is kept only through the table's `Delegate` property and the event
			/// subscription.
			/// </summary>
			public PayerTable(PayerWrapper[] vPayer) : base()
			{
				///
				/// Create Table
				/// 

				NSTableColumn aCol = new NSTableColumn("MAIN");

				aCol.ResizingMask = aCol.ResizingMask | NSTableColumnResizing.Autoresizing;

				AddColumn(aCol);

				DataSource = new TableSource(vPayer);

				TableDelegate aDelegate = new TableDelegate();

				Delegate = aDelegate;

				AllowsMultipleSelection = false; 

				aDelegate.SelectionChanged += OnSelectionChanged;
			}

			private void OnSelectionChanged(object obj, EventArgs e)
			{
				UserSelected?.Invoke(this, EventArgs.Empty);
			}

			public PayerWrapper GetSelectedPayer()
			{
				if (SelectedRowCount < 1)
				{
					return null;
				}

				return ((PayerAutoCompletePopover.TableSource)DataSource).GetPayer((int)SelectedRow); 
			}

			#region PayerTable overrides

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

			/// <summary>
			/// Raises the selection event after a click on the row that was already selected, where
			/// the selection did not change and so raised none.
			/// </summary>
			public override void MouseDown(NSEvent theEvent)
			{
				// The row is captured before the base class handles the click, so it can be
				// compared afterward.
				nint nRow = SelectedRow;

				base.MouseDown(theEvent);

				if (SelectedRow == nRow)
				{
					OnSelectionChanged(this, EventArgs.Empty);
				}
			}

			#endregion
		}

		#endregion

		#region NSTableViewDelegate

		public class TableDelegate : NSTableViewDelegate
		{
			#region NSTableViewDelegate

			public event EventHandler SelectionChanged;

			public override nfloat GetRowHeight(NSTableView tableView, nint row)
			{
				return PartyComponentView.Height;
			}

			/// <summary>
			/// Reuses a view tagged "PayerComponentView" when the table has one. Otherwise it
			/// creates one at the column's width and sets that identifier so `MakeView` can return
			/// it later. Both paths bind the row's payer.
			/// </summary>
			public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
			{
				var aPayer = ((TableSource)tableView.DataSource).GetPayer((int)row);

				PartyComponentView aView = tableView.MakeView("PayerComponentView", this) as PartyComponentView;

				if (aView == null)
				{
					aView = new PartyComponentView(tableColumn.Width);

					aView.SetPayer(aPayer);

					aView.Identifier = "PayerComponentView"; 
				}
				else
				{
					aView.SetPayer(aPayer);
				}

				return aView;
			}

			/// <summary>
			/// The system highlight is turned off, and selection is shown by
			/// `_RefreshSelectionColor` instead.
			/// </summary>
			public override void DidAddRowView(NSTableView tableView, NSTableRowView rowView, nint row)
			{
				rowView.SelectionHighlightStyle = NSTableViewSelectionHighlightStyle.None;

				_RefreshSelectionColor(tableView); 
			}

			public override void SelectionDidChange(Foundation.NSNotification notification)
			{
				NSTableView aTableView = notification.Object as NSTableView;

				_RefreshSelectionColor(aTableView); 

				SelectionChanged?.Invoke(aTableView, EventArgs.Empty);
			}

			/// <summary>
			/// Walks every row and skips rows whose view has not been created (`GetRowView` with
			/// `false` returns null). The first `PartyComponentView` subview of each row gets the
			/// selected state, and the row gets the theme's selected background or a clear one.
			/// </summary>
			private void _RefreshSelectionColor(NSTableView aTableView)
			{
				for (int i = 0; i < aTableView.RowCount; i++)
				{
					NSTableRowView aRowView = aTableView.GetRowView(i, false);

					if (aRowView != null)
					{
						PartyComponentView aPartyView = null;

						for (int j = 0; j < aRowView.Subviews.Length; j++)
						{
							aPartyView = aRowView.Subviews[j] as PartyComponentView;

							if (aPartyView != null)
							{
								break;
							}
						}

						if (aPartyView != null)
						{
							aRowView.BackgroundColor = aRowView.Selected ? AppThemeImplBase.Singleton.ShinyColorBackgroundSelected : NSColor.Clear;

							aPartyView.SetSelected(aRowView.Selected);
						}
					}
				}

				aTableView.SetNeedsDisplayInRect(aTableView.VisibleRect());
			}

			#endregion
		}

		#endregion

		PayerTable m_aTable;

		NSPopover m_aPopover;

		/// <summary>
		/// While true, selection changes made by this controller do not raise `PayerChanged`.
		/// </summary>
		bool m_fDisableSelection = false;

		private const float PADDINGLEFT = 8;

		private const float PADDINGRIGHT = 8;

		private const float PADDINGTOP = 8;

		private const float PADDINGBOTTOM = 8;

		private const float HEIGHT = 300;

		private float m_fWidth = 300; 

		private NSScrollView m_aScroller;

		/// <summary>
		/// Takes its width and frame from the popover's content size, so `ContentSize` must be set
		/// before construction, as `CreatePopover` does.
		/// </summary>
		public PayerAutoCompletePopover(PayerWrapper[] vPayer, NSPopover aPopover)
		{
			m_fWidth = (float)aPopover.ContentSize.Width;

			m_aPopover = aPopover;

			View = new NSView();

			View.Frame = new CGRect(0, 0, aPopover.ContentSize.Width, aPopover.ContentSize.Height);

			View.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			
			View.AutoresizesSubviews = true;

			///
			/// Create Table
			/// 

			m_aTable = new PayerTable(vPayer);

			m_aTable.BackgroundColor = NSColor.Clear;

			// The inset table style is applied only on macOS versions that `IsBigSurOrHigher`
			// reports.
			if (Mac.MacVersion.IsBigSurOrHigher())
			{
				m_aTable.Style = NSTableViewStyle.Inset;
			}

			m_aTable.AutoresizingMask = NSViewResizingMask.WidthSizable;

			m_aTable.AutoresizesSubviews = true;

			// A zero-size hidden header view keeps the table headerless.
			m_aTable.HeaderView = new NSTableHeaderView(new CGRect(0, 0, 0, 0)) { Hidden = true };

			///
			/// Create Scroller
			/// 

			m_aScroller = new Galvira.Mac.ScrollView();

			m_aScroller.HasVerticalScroller = true;

			m_aScroller.AutohidesScrollers = true;

			m_aScroller.DocumentView = m_aTable;

			m_aScroller.DrawsBackground = false;

			m_aScroller.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;

			m_aScroller.AutoresizesSubviews = true;

			View.AddSubview(m_aScroller);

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

		/// <summary>
		/// Places the scroller `PADDINGTOP` above the view's bottom edge and shortens it by both
		/// vertical paddings. For example, a 300-point-tall view gives a 284-point scroller at y =
		/// 8. The table follows the scroller's width but keeps its own height.
		/// </summary>
		private void _Layout()
		{
			NFloat fWidth = View.Frame.Width;

			NFloat fHeight = View.Frame.Height - PADDINGTOP - PADDINGBOTTOM;

			m_aScroller.Frame = new CGRect(0, PADDINGTOP, fWidth, fHeight);

			m_aTable.Frame = new CGRect(0, 0, m_aScroller.Frame.Width, m_aTable.Frame.Height);

		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

			m_aTable.Layout(); 
		}

		public void SetPayers(PayerWrapper[] vPayers)
		{
			m_aTable.DataSource = new TableSource(vPayers);

			m_aTable.ReloadData();
		}

		/// <summary>
		/// Selects the row whose payer has the same OID without raising `PayerChanged`. With no
		/// match, the current selection is left as it is.
		/// </summary>
		public void SetPayer(PayerWrapper aPayer)
		{
			m_fDisableSelection = true;

			int nIndex = ((TableSource)m_aTable.DataSource).GetRow(aPayer);

			if (nIndex < 0)
			{
				m_fDisableSelection = false;

				return; 
			}

			m_aTable.SelectRow(nIndex, false);

			m_fDisableSelection = false;
		}

		/// <summary>
		/// Moves one row up, stopping at row 0; with no selection (-1) it selects row 0. For
		/// example, row 3 becomes 2 and row 0 stays 0. The new row is scrolled into view and no
		/// `PayerChanged` is raised.
		/// </summary>
		public void MoveUp()
		{
			// An empty list has no row to move to.
			if (m_aTable.RowCount < 1)
			{
				return;
			}

			m_fDisableSelection = true;

			nint nIndex = 0;

			if (m_aTable.SelectedRow > 0)
			{
				nIndex = m_aTable.SelectedRow - 1;
			}

			m_aTable.SelectRow(nIndex, false);

			m_aTable.ScrollRowToVisible(nIndex); 

			m_fDisableSelection = false;
		}

		/// <summary>
		/// Moves one row down, stopping at the last row. With no selection, -1 is below `RowCount -
		/// 1`, so the index becomes -1 + 1 = 0. With 5 rows, row 2 becomes 3 and row 4 stays 4.
		/// `RowCount` of 0 returns early, before that arithmetic.
		/// </summary>
		public void MoveDown()
		{
			if (m_aTable.RowCount < 1)
			{
				return;
			}

			m_fDisableSelection = true;

			nint nIndex = 0;

			if (m_aTable.SelectedRow > -1)
			{
				nIndex = m_aTable.SelectedRow;
			}

			if (m_aTable.SelectedRow < m_aTable.RowCount - 1)
			{
				nIndex = m_aTable.SelectedRow + 1; 
			}

			m_aTable.SelectRow(nIndex, false);

			m_aTable.ScrollRowToVisible(nIndex); 

			m_fDisableSelection = false; 
		}

		/// <summary>
		/// Raises `PayerChanged` for the current selection, which `GetSelectedPayer` returns (null
		/// when none), and then closes the popover.
		/// </summary>
		public void Enter()
		{
			OnSelectionChanged(this, EventArgs.Empty);

			m_aPopover.Close();
		}

		#region Public Properties

		public PayerWrapper GetSelectedPayer()
		{
			return m_aTable.GetSelectedPayer();
		}


		#endregion

		#region Helper Methods

		/// <summary>
		/// Semitransient behaviour and a fixed `HEIGHT` of 300; the width matches `aPositionView`'s
		/// frame width.
		/// </summary>
		internal static  PayerPopover CreatePopover(NSView aPositionView, PayerWrapper[] vPayer)
		{
			PayerPopover aPopover = new PayerPopover();

			aPopover.ContentSize = new CGSize(aPositionView.Frame.Width, HEIGHT);

			PayerAutoCompletePopover aViewController = new PayerAutoCompletePopover(vPayer, aPopover);

			aPopover.Behavior = NSPopoverBehavior.Semitransient;

			aPopover.ContentViewController = aViewController;

			return aPopover;
		}

		#endregion

		/// <summary>
		/// The single sink for selection notifications from the table and from `Enter`; it is muted
		/// while `m_fDisableSelection` is set.
		/// </summary>
		private void OnSelectionChanged(object sender, EventArgs e)
		{
			if (m_fDisableSelection == true)
			{
				return;
			}

			if (PayerChanged != null)
			{
				PayerChanged(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// The click itself already raised `PayerChanged` through the selection path, so a
		/// double-click only closes the popover.
		/// </summary>
		private void Table_DoubleClick(object sender, EventArgs e)
		{
			m_aPopover.Close(); 
		}
	}
}
