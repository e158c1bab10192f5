/*
 * Shows the progress log of an OnlineScript in a sheet window. The log is a one-column table of
 * icon-and-text rows above a toolbar with Close and Cancel buttons. RunScript stores the script
 * and the close callback, subscribes to ScriptFinished and starts the script with this controller
 * as its docket. The script then calls back through Append, GetCredential, SelectObject,
 * ConfirmVerificationOfPayee and the decoupled prompt methods. The credential, selection and payee
 * dialogs each report their answer through a matching Finished call on the script. TableViewSource
 * holds the rows, and TableViewDelegate builds a fresh OnlineDocketCell for each row view and
 * height query.
 */
using AppKit;
using CoreGraphics;
using Foundation;

using Galvira.AppBase;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.Mac;
using Galvira.Forms.Elements;
using Galvira.BluetoothHHD;
using Galvira.AuthUI;

using System;
using System.Collections.Generic;
using Galvira.Sepa;
using Galvira.Sepa.VerificationOfPayee;

namespace Galvira.BankingForms
{
	internal sealed class OnlineDocketViewController : NSViewController , IOnlineDocket, IOnlineDecoupledPrompt
	{
		private NSTableView m_aTableView;
		private TableViewSource m_aTableViewSource;
		private NSScrollView m_aScrollingContainer;

		private NSButton m_aFinishButton;
		private NSButton m_aCancelButton;
		private NSView m_aBottomToolBarView;
		private	const float TOOLBARHEIGHT = 48;

		private const float fButtonWidth = 100;
		private const float fButtonHeight = 40;

		private OnlineScript m_aScript;
		private Action m_fnOnDocketClosed;

		/// <summary>
		/// Created by _GetHHD on the first credential that has a ChallengeHHDUC, then reused for
		/// later credentials.
		/// </summary>
		private HHD m_aHHD;

		/// <summary>
		/// The open decoupled-prompt alert, passed by ref so FormHostHelper can replace the stored
		/// reference.
		/// </summary>
		private NSAlert m_aDecoupledPrompt;

		internal OnlineDocketViewController(CGRect aFrame, string sCaption) : base()
		{
			View = new NSView(aFrame);
			View.AutoresizesSubviews = true;
			View.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;

			// Document window label
			nfloat fLabelHeight = 0;
			// On Big Sur or later, a centred caption is placed 24 points below the top.
			// fLabelHeight reserves its height plus 24 above and 16 below, so a 25-point caption
			// takes 65 points from the scroller.
			if(MacVersion.IsBigSurOrHigher())
			{
				NSTextField titleLabel = ElementFactory.CreateLabel(sCaption, false);
				titleLabel.Alignment = NSTextAlignment.Center;
				// SizeToFit replaces this height before the final frame is set below.
				titleLabel.Frame = new CGRect(0, 0, aFrame.Width, -1);
				titleLabel.Font = NSFont.SystemFontOfSize(20, NSFontWeight.Light);
				titleLabel.TextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary;
				titleLabel.SizeToFit();

				titleLabel.Frame = new CGRect(0, aFrame.Height - 24 - titleLabel.Frame.Height, aFrame.Width, titleLabel.Frame.Height);
				View.AddSubview(titleLabel);
				fLabelHeight = titleLabel.Frame.Height + 24 + 16;
			}

			// The scroller fills the space between the 48-point toolbar at the bottom and the
			// caption, if any, at the top.
			m_aScrollingContainer = CreateScroller(new CGRect(0, TOOLBARHEIGHT, View.Frame.Width, View.Frame.Height-TOOLBARHEIGHT-fLabelHeight));
			m_aScrollingContainer.AutoresizesSubviews = true;
			m_aScrollingContainer.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;

			View.AddSubview(m_aScrollingContainer);

			// Starting column width is the view width minus twice the scroller's vertical
			// line-scroll amount; SizeLastColumnToFit then fits it to the table.
			nfloat fColumnWidth = View.Frame.Width - 2 * m_aScrollingContainer.VerticalLineScroll;

			m_aTableView = new NSTableView();
			m_aTableView.AutoresizesSubviews = true;
			m_aTableView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;

			NSTableColumn aColumn = new NSTableColumn("Column1");
			aColumn.Width = fColumnWidth;
			m_aTableView.AddColumn(aColumn);

			m_aTableViewSource = new TableViewSource(this);
			m_aTableView.DataSource = m_aTableViewSource;

			m_aTableView.Delegate = new TableViewDelegate();
			// A zero-height, hidden header leaves only the rows visible.
			m_aTableView.HeaderView = new NSTableHeaderView(new CGRect(0, 0, fColumnWidth, 0));
			m_aTableView.HeaderView.Hidden = true;
			m_aTableView.SizeLastColumnToFit();

			if(MacVersion.IsBigSurOrHigher())
			{
				m_aTableView.Style = NSTableViewStyle.Inset;
			}			

			m_aScrollingContainer.DocumentView = m_aTableView;	

			// CreateBottomToolBar also assigns m_aFinishButton and m_aCancelButton, so it must run
			// before their Enabled state is set below.
			m_aBottomToolBarView = CreateBottomToolBar(View.Frame.Width);
			View.AddSubview(m_aBottomToolBarView);

			// Close stays disabled until Finish is called, while Cancel is available while the
			// script runs.
			m_aFinishButton.Enabled = false;
			m_aCancelButton.Enabled = true;
		}

		public void PlaySound(OnlineDocketSound nSound)
		{
			BankingSounds.PlaySound(nSound);
		}

		/// <summary>
		/// Only disables the Cancel button; the script is not touched here.
		/// </summary>
		public void Cancel()
		{
			m_aCancelButton.Enabled = false;
		}

		/// <summary>
		/// Rows appear in the order Append is called.
		/// </summary>
		public void Append(OnlineDocketIcon nIcon, string sText)
		{
			OnlineDocketListItem aItem = new OnlineDocketListItem(sText, nIcon);
			m_aTableViewSource.Add(aItem, m_aTableView);
		}

		public void GetCredential(AuthCredential aCredential)
		{
			SecretCredentialViewController aCredentialController = null;

			// Card Reader
			HHD aHHD = null;
			// An HHD is obtained only when the credential has a ChallengeHHDUC; otherwise the
			// credential dialog receives null.
			if(aCredential.ChallengeHHDUC != null)
			{
				aHHD = _GetHHD();
				// Removing the handler before adding it keeps a single subscription when the
				// cached HHD serves several credentials.
				aHHD.ReceiveError -= new EventHandler<HHDErrorEventArgs>(HHD_ReceiveError);
				aHHD.ReceiveError += new EventHandler<HHDErrorEventArgs>(HHD_ReceiveError);
			}

			aCredentialController = new SecretCredentialViewController(aCredential, aHHD);
			// When the dialog closes, success is reported to the script as the inverse of
			// Cancelled.
			aCredentialController.WillClose += (sender, e) =>
			{		
				bool fSuccess = ! aCredentialController.Cancelled;
				m_aScript.GetCredentialFinished(fSuccess);	
			};

			SecretCredentialViewController.Run(aCredentialController,View.Window);
		}

		private HHD _GetHHD()
		{
			if(m_aHHD != null)
			{
				return m_aHHD;
			}

			return _CreateHHD();
		}

		private HHD _CreateHHD()
		{
			IHHDHost aHost = new HHDHost();
			m_aHHD = new HHD(aHost);

			return m_aHHD;
		}

		/// <summary>
		/// Marshals to the main thread before touching the table or showing the message box. Any
		/// error other than HHDError.None is also logged as a warning row, but the message box is
		/// shown in every case.
		/// </summary>
		private void HHD_ReceiveError(object sender, HHDErrorEventArgs e)
		{
			InvokeOnMainThread(() =>
			{
				string s = e.ErrorText;
				if(e.Error != HHDError.None)
				{
					Append(OnlineDocketIcon.Warning, s);
				}

				MsgBox.ShowError(s);
			});
		}

		public void SelectObject(string sHeading, string sPrompt, object aDefaultObject, object[] vObjects)
		{		
			SelectObjectSheet aChooseTanMethodSheet = null;
			object aReturnObject = null;
			aChooseTanMethodSheet = new SelectObjectSheet(sHeading, sPrompt, vObjects);
			// On close, the selected object is passed back to the script, or null if the sheet was
			// cancelled.
			aChooseTanMethodSheet.WillClose += (sender, e) =>
			{		
				aReturnObject = aChooseTanMethodSheet.GetSelectedObject();
				m_aScript.SelectObjectFinished(aChooseTanMethodSheet.Cancelled ? null : aReturnObject);
			};

			SelectObjectSheet.Run(aChooseTanMethodSheet, View.Window);
		}

		public void ConfirmVerificationOfPayee(OnlineContact aContact, OutboxOrder aOrder, VopResult aVopResult)
		{
			// Opens the payee verification panel read-only on this window and forwards its
			// confirmation result unchanged to the script.
			VopConfirmationPanel.ShowVopConfirmation(new FormHost(View.Window), aOrder.Model, aOrder, aVopResult, FormMode.Read, 
				delegate(OnlineDocketConfirmation nConfirmation)
				{
					m_aScript.ConfirmVerificationOfPayeeFinished(nConfirmation);
				});
		}

		private NSScrollView CreateScroller(CGRect aFrame)
		{
			// Transparent scroller whose scroll bars hide when the content fits.
			return new ScrollView(aFrame)
			{ 
				AutohidesScrollers = true,
				HasVerticalScroller = true, 
				HasHorizontalScroller = true,
				AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable,
				AutoresizesSubviews = true, 
				DrawsBackground = false,
			};
		}

		private NSView CreateBottomToolBar(nfloat fWidth)
		{
			NSView aBottomBar = new NSView(new CGRect(0, 0, fWidth, TOOLBARHEIGHT));

			m_aFinishButton = ElementFactory.CreateTextButton(Txt.Get("Close"));
			aBottomBar.AddSubview(m_aFinishButton);
			m_aFinishButton.Activated += FinishButton_Clicked;
			m_aFinishButton.KeyEquivalent = "\r";
			// Close is right-aligned with a 24-point margin and centred on the 48-point toolbar (y
			// = 24 minus half its height). Return activates it.
			m_aFinishButton.Frame = new CGRect(fWidth - 24 - m_aFinishButton.Frame.Width, 24f - m_aFinishButton.Frame.Height / 2, m_aFinishButton.Frame.Width , m_aFinishButton.Frame.Height);

			m_aCancelButton = ElementFactory.CreateTextButton(Txt.Get("Cancel"));
			aBottomBar.AddSubview(m_aCancelButton);
			m_aCancelButton.Activated += CancelButton_Clicked;
			// Cancel sits directly left of Close, with no gap.
			m_aCancelButton.Frame = new CGRect(m_aFinishButton.Frame.Left-m_aCancelButton.Frame.Width, 24f- m_aCancelButton.Frame.Height / 2, m_aCancelButton.Frame.Width, m_aCancelButton.Frame.Height);

			return aBottomBar;
		}

		void FinishButton_Clicked(object sender, EventArgs e)
		{
			_Close();
		}

		void CancelButton_Clicked(object sender, EventArgs e)
		{
			// Asks the script to cancel; the sheet is not closed here.
			m_aScript.CancelScript();
		}

		private void _Close()
		{
			// An aborted script ends the sheet with Cancel; anything else, including a null
			// script, ends it with OK.
			NSModalResponse aNSResponse = (m_aScript != null && m_aScript.IsAborted) ? NSModalResponse.Cancel : NSModalResponse.OK;

			// The sheet is ended on its parent before the window closes, and only then is the
			// caller's close callback invoked.
			View.Window.SheetParent.EndSheet(View.Window, aNSResponse);
			View.Window.Close();

			if(m_fnOnDocketClosed != null)
			{
				m_fnOnDocketClosed();
			}
		}

		/// <summary>
		/// Reloads all rows, scrolls to the last one, enables and focuses Close, and disables
		/// Cancel. When fClose is true, the sheet also closes at once.
		/// </summary>
		public void Finish(bool fClose)
		{
			m_aTableView.ReloadData();
			m_aTableView.ScrollRowToVisible(m_aTableView.RowCount - 1);

			m_aFinishButton.Enabled = true;
			m_aFinishButton.BecomeFirstResponder();
			m_aCancelButton.Enabled = false;
			if(fClose)
			{
				_Close();
			}		
		}

		public void RunScript(OnlineScript aScript, Action fnOnDocketClosed)
		{
			m_aScript = aScript;
			m_aScript.ScriptFinished += Script_ScriptFinished;

			m_fnOnDocketClosed = fnOnDocketClosed;

			((ITryKeepAlive)NSApplication.SharedApplication.Delegate).StopTimeOut(true);
			m_aScript.RunScript(this, false);
		}

		/// <summary>
		/// Unsubscribes itself so the handler runs once per script. It then queues KeepAlive on the
		/// main thread without waiting for it.
		/// </summary>
		private void Script_ScriptFinished(object sender, EventArgs e)
		{
			if(m_aScript != null)
			{
				m_aScript.ScriptFinished -= Script_ScriptFinished;
			}

			Foundation.NSThread.Current.BeginInvokeOnMainThread(() =>
			{
				((ITryKeepAlive)NSApplication.SharedApplication.Delegate).KeepAlive(true);
			});
		}

		/// <summary>
		/// Shows an alert with the credential's caption and prompt, passing fnCancel for its Cancel
		/// button, and returns true every time.
		/// </summary>
		public bool StartDecoupledPrompt(AuthCredential aCredential, Action fnCancel)
		{
			FormHostHelper.ShowPrompt(View.Window, ref m_aDecoupledPrompt, aCredential.Caption, aCredential.Prompt, Txt.Get("Cancel"), fnCancel);
			return true;
		}

		public void FinishDecoupledPrompt()
		{
			FormHostHelper.HidePrompt(ref m_aDecoupledPrompt);
		}
	}

	#region "TableViewSource"
	// Code for NSTableView

	internal sealed class TableViewSource : NSTableViewDataSource
	{
		/// <summary>
		/// Backing list; each table row index is the index into this list.
		/// </summary>
		private IList<OnlineDocketListItem> m_aOnlineDocketList = new List<OnlineDocketListItem>();

		internal TableViewSource(OnlineDocketViewController aController) : base() {}

		public override nint GetRowCount(NSTableView tableView)
		{
			return m_aOnlineDocketList.Count;
		}

		public override NSObject GetObjectValue(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			return NSObject.FromObject(GetValue(row));
		}

		/// <summary>
		/// The List indexer throws ArgumentOutOfRangeException for a row outside the list.
		/// </summary>
		public OnlineDocketListItem GetValue(nint row)
		{
			return m_aOnlineDocketList[(int)row];
		}

		/// <summary>
		/// Appends the item, inserts exactly that one row with a fade, and scrolls to it; for
		/// example, the third item becomes row 2.
		/// </summary>
		public void Add(OnlineDocketListItem aItem, NSTableView tableView)
		{
			m_aOnlineDocketList.Add(aItem);

			int nNewRow = (m_aOnlineDocketList.Count - 1);
			tableView.BeginUpdates();
			tableView.InsertRows(new NSIndexSet((uint)nNewRow), NSTableViewAnimation.Fade);
			tableView.EndUpdates();

			tableView.NoteNumberOfRowsChanged();
			tableView.ScrollRowToVisible(tableView.RowCount - 1);
		}

		public IList<OnlineDocketListItem> OnlineDocketList => m_aOnlineDocketList;
	}

	public class TableViewDelegate : NSTableViewDelegate
	{
		/// <summary>
		/// A wider icon allowance than the cell's 16 points, used with PADDING only for the text
		/// width in GetRowHeight.
		/// </summary>
		private float ICONSIZE = 24;
		private float PADDING = 8;
		private float MARGIN = 8;
		private float IMAGEOFFSET = -4;
		
		/// <summary>
		/// A new cell is built for every request, sized to the column width and the row's computed
		/// height, and laid out at once so it is ready when returned.
		/// </summary>
		public override NSView GetViewForItem(NSTableView tableView, NSTableColumn tableColumn, nint row)
		{
			OnlineDocketListItem aItem = ((TableViewSource)tableView.DataSource).GetValue(row);
	
			OnlineDocketCell aOnlineDocketCell = new OnlineDocketCell();		
			aOnlineDocketCell.SetDocketItem(aItem);
			aOnlineDocketCell.SetFrameSize(new CGSize(tableColumn.Width, GetRowHeight(tableView, row)));
			aOnlineDocketCell.Layout();
			
			return aOnlineDocketCell;
		}

		/// <summary>
		/// Each row view gets its item's background color and no selection highlight, so clicking a
		/// row shows no highlight.
		/// </summary>
		public override void DidAddRowView(NSTableView tableView, NSTableRowView rowView, nint row)
		{
			OnlineDocketListItem aItem = ((TableViewSource)tableView.DataSource).GetValue(row);

			rowView.BackgroundColor = OnlineDocketCell.GetBackgroundColor(aItem);
			rowView.SelectionHighlightStyle = NSTableViewSelectionHighlightStyle.None;
			tableView.SetNeedsDisplayInRect(rowView.VisibleRect());
		}

		/// <summary>
		/// Builds a throwaway cell for the item and asks for its height at the column width minus
		/// 24 and two 8-point paddings. A 300-point column measures the text at 260, and GetHeight
		/// never returns less than 32.
		/// </summary>
		public override nfloat GetRowHeight(NSTableView tableView, nint row)
		{
			OnlineDocketListItem aItem = ((TableViewSource)tableView.DataSource).GetValue(row);	

			nfloat textWidth = tableView.TableColumns()[0].Width - ICONSIZE - PADDING - PADDING;

			OnlineDocketCell aOnlineDocketCell = new OnlineDocketCell();		
			aOnlineDocketCell.SetDocketItem(aItem);
			aOnlineDocketCell.GetHeight(textWidth);
			return aOnlineDocketCell.GetHeight(textWidth);
		}

	}
	#endregion
}
