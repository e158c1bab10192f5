/*
 * Provides a payer input as a text field with an autocomplete popover, a mandatory button and an
 * accessory button that opens a larger payer picker window. Each edit passes through TextInput,
 * which filters the text, and then through handleTextDidChange. That builds the payer list,
 * filtered when text is present and complete when the field is empty, and updates the popover on
 * the main queue. Down, Up and Return are caught in handleCommandSelectors to move through or
 * confirm the popover, and a choice from the popover or the picker ends in OnPayerSelected. The
 * picker is closed whenever the text changes, focus leaves, the enabled state changes or the
 * component is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using CoreFoundation;
using CoreAnimation;
using Galvira.Forms;
using Galvira.FinModel;
using Galvira.Mac;
using ObjCRuntime;
using System.Runtime.InteropServices;

namespace Galvira.BankingForms
{
	public class PayerComponentImpl : PayerComponent
	{
		#region Data

		private NSTextField					m_aTextField;
		private NSButton					m_aMandatoryButton;
		private NSButton					m_aAccessoryButton;
		private PayerPickerController		m_aPayerPickerController;
		/// <summary>
		/// True only while UpdatePopover is showing the popover. Any EditingEnded raised in that
		/// window is ignored by TextField_LostFocus, so the popover isn't closed while it opens.
		/// </summary>
		private bool						m_fShowingPop;
		/// <summary>
		/// Read once at construction. While true, UpdatePopover never shows the popover.
		/// </summary>
		private bool						m_fVoiceoverEnabled;
		private PayerAutoCompletePopover.PayerPopover
											m_aAutoCompletePopover;

		#endregion

		#region PayerComponent Members

		public PayerComponentImpl( FormPanelImpl aParentFormPanel )
			: base( aParentFormPanel )
		{
			m_aTextField = FormComponentFactoryImpl.CreateTextField();
			// The popover starts with no payers. UpdatePopover fills it after each edit.
			m_aAutoCompletePopover = PayerAutoCompletePopover.CreatePopover(m_aTextField, new PayerWrapper[]{ });
			m_aMandatoryButton = CreateMandatoryButton();
			m_aAccessoryButton = CreateAccessoryButton( FinModelImages.GetToolImage( FormIconsSourceCollection.Singleton, "Payee", null ) );
			m_aAccessoryButton.Hidden = false;
			m_aAccessoryButton.AccessibilityTitle = Txt.Get( "PayeeComponentImpl_AccessoryButton" );
			SetComponentView( m_aTextField, m_aMandatoryButton, m_aAccessoryButton );
			SetUpMandatoryButton( m_aMandatoryButton );
			// On systems older than High Sierra the flag stays false.
			if (MacVersion.IsHighSierraOrHigher())
				m_fVoiceoverEnabled = NSWorkspace.SharedWorkspace.VoiceOverEnabled;
			
			m_aTextField.Changed += TextField_Changed;
			// Lets arrow keys and Return reach the popover before the field editor acts on them.
			m_aTextField.DoCommandBySelector = handleCommandSelectors;
			m_aTextField.EditingEnded += TextField_LostFocus;
			m_aAutoCompletePopover.ContentViewController.PayerChanged += PopupAutoCompeleteChanged;
			m_aAccessoryButton.Activated += AccessoryButton_Clicked;
			SetAccessibilty();
		}
	
		/// <summary>
		/// Detaches the field and popover handlers and closes any open picker window before the
		/// base class disposes.
		/// </summary>
		protected override void Dispose( bool fDisposing )
		{
			if( m_aTextField != null )
			{
				m_aTextField.Changed -= TextField_Changed;
				m_aTextField.DoCommandBySelector = null;
				m_aTextField.EditingEnded -= TextField_LostFocus;
			}
			if( m_aAutoCompletePopover != null && m_aAutoCompletePopover.ContentViewController != null )
			{
				m_aAutoCompletePopover.ContentViewController.PayerChanged -= PopupAutoCompeleteChanged;
			}
			if( m_aAutoCompletePopover != null )
			{
				m_aAccessoryButton.Activated -= AccessoryButton_Clicked;
			}
			_CloseBigPayerPicker();
			
			base.Dispose( fDisposing );
		}

		protected override void SetInput( string sInputText )
		{
			// A null input shows as an empty field.
			m_aTextField.StringValue = sInputText ?? string.Empty;
			SetReadOnlyValue(FormComponentView.ReadOnlyView);
			SetAccessibilty();
		}

		public override NSView GetKeyView()
		{
			return m_aTextField;
		}

		public override void SetNextKeyView( NSView aView )
		{
			m_aTextField.NextKeyView = aView;
		}
		
		public override void Select()
		{
			if (m_aTextField != null && m_aTextField.Window != null)
				m_aTextField.Window.MakeFirstResponder (m_aTextField);
		}

		public override NFloat GetComponentHeight()
		{
			// Sizes the text field to its content before the base class measures the component.
			m_aTextField.SizeToFit();
			return base.GetComponentHeight();
		}

		public override void SelectPayer( Payer aPayer )
		{
			OnPayerSelected( new PayerEventArgs( aPayer ) );
		}
		
		protected override void OnEnabledChanged( EventArgs e )
		{
			base.OnEnabledChanged( e );
			m_aTextField.Editable = EffectiveEnabled;
			m_aAccessoryButton.Enabled = EffectiveEnabled;
			// The accessory button is shown only when the component is both visible and enabled.
			m_aAccessoryButton.Hidden = Visible == false || EffectiveEnabled == false;
			_CloseBigPayerPicker();
		}

		public override NSButton GetAccessoryButton()
		{
			return m_aAccessoryButton;
		}

		public override NSView GetControl()
		{
			return m_aTextField;
		}

		protected override void SetAccessibilty()
		{
			base.SetAccessibilty();
		}

		protected override void OnVisibleChanged( EventArgs e )
		{
			m_aAccessoryButton.Hidden = Visible == false || EffectiveEnabled == false;
			// Lays the form out again before the base class raises the event, since a shown or
			// hidden component changes the form's arrangement.
			Form.Layout();
			base.OnVisibleChanged( e );
		}
		public void handleTextDidChange( NSNotification obj )
		{
 			_CloseBigPayerPicker();
			// Reads the live text from the field editor in the notification's UserInfo. Non-empty
			// text selects the filtered payers, and empty text selects all payers.
			bool fFilter = !String.IsNullOrEmpty(((NSText)obj.UserInfo.ObjectForKey((NSString)"NSFieldEditor")).Value);
			bool fIncludePaste = !fFilter; 
			PayerWrapper[] vFilteredPayers = GetPayers( fFilter, fIncludePaste );

			// The popover update is queued on the main queue and runs after the current text
			// change has finished.
			CoreFoundation.DispatchQueue.MainQueue.DispatchAsync(()=>
			{
				UpdatePopover( vFilteredPayers );
			});
 		}

		/// <summary>
		/// Returns an empty array when Payers is null. A null FilteredPayers also gives an empty
		/// array, never null.
		/// </summary>
		private PayerWrapper[] GetPayers( bool fFilter, bool fIncludePaste )
		{
			if( Payers == null )
			{
				return new PayerWrapper[ 0 ];
			}
			List<PayerWrapper> vPayerWrappers = new List<PayerWrapper>();
			Payer[] vPayers = fFilter ? FilteredPayers : Payers;
			if( vPayers == null )
				vPayers = new Payer[ 0 ];
			foreach( Payer aPayer in vPayers )
			{
				vPayerWrappers.Add( new PayerWrapper( aPayer ) );
			}
			return vPayerWrappers.ToArray();
		}

		/// <summary>
		/// Does nothing while VoiceOver is on. Otherwise it loads the list, selects the first payer
		/// and shows the popover at the field's width, or closes the popover when no payer matches.
		/// </summary>
		private void UpdatePopover( PayerWrapper[] vFilteredPayers )
		{
			if (m_fVoiceoverEnabled)
					return;
			if ( vFilteredPayers == null )
			{
				vFilteredPayers = new PayerWrapper[ 0 ];
			}
			if( m_aAutoCompletePopover == null || m_aAutoCompletePopover.ContentViewController == null )
			{
				return;
			}
			m_aAutoCompletePopover.ContentViewController.SetPayers( vFilteredPayers );
			
			if( vFilteredPayers.Length > 0 )
			{
				m_aAutoCompletePopover.ContentViewController.SetPayer( vFilteredPayers[ 0 ] );
				if( !m_aAutoCompletePopover.Shown )
				{
					m_fShowingPop = true;
					m_aAutoCompletePopover.ContentSize = new CGSize( m_aTextField.Frame.Width, m_aAutoCompletePopover.ContentSize.Height );
					// Showing the popover can end editing in the field. m_fShowingPop is true
					// around this call for that reason.
					m_aAutoCompletePopover.Show( new CGRect(), m_aTextField, NSRectEdge.MaxYEdge );

					if (MacVersion.IsVersion(13,1,0))
						m_aTextField.Window.MakeFirstResponder(m_aTextField);
					if (m_aTextField != null && m_aTextField.CurrentEditor != null)
						m_aTextField.CurrentEditor.SelectedRange = new NSRange(m_aTextField.StringValue.Length, 0);
					m_fShowingPop = false;
				}
			}
			else
			{
				_CloseAutoCompletePopover();
			}
		}

		/// <summary>
		/// Returns true when a command was handled, so the field editor doesn't act on it too.
		/// Down, Up and Return go to the popover first and fall through when it declines them.
		/// </summary>
		bool handleCommandSelectors( NSControl control, NSTextView textView, Selector commandSelector )
	    {
				bool fHandled = false;
				
			    if( commandSelector.Name == ("moveDown:") )
			    {
			    	fHandled = OnMoveDown();
			    	if( fHandled )
			    	{
			    		return fHandled;
			    	}
			    }
			    if( commandSelector.Name == ("moveUp:") )
			    {
			    	fHandled = OnMoveUp();
			    	if( fHandled )
			    	{
			    		return fHandled;
			    	}
			    }
			    if( commandSelector.Name == ("insertNewline:") )
			    {
			    	fHandled = OnEnter();
			    	if( fHandled )
			    	{
			    		return fHandled;
			    	}
			    }
			    // Inside a modal window that owns this field, the command is left to the field
			    // editor, which does it itself.
			    if( textView.RespondsToSelector( commandSelector ) &&
			        ( NSApplication.SharedApplication.ModalWindow == null ||
			          NSApplication.SharedApplication.ModalWindow != textView.Window ) )
				{
					textView.PerformSelector( commandSelector, null, -1 );
					fHandled = true;
				}

				return fHandled;
			} 
		
		/// <summary>
		/// When the popover is hidden, Down opens it with the current matches. It returns false
		/// when there are none, so the key keeps its usual behaviour.
		/// </summary>
		private bool OnMoveDown()
		{
			if( !m_aAutoCompletePopover.Shown )
			{
				bool fFilter = !String.IsNullOrEmpty(m_aTextField.StringValue);
				bool fIncludePaste = !fFilter;
				PayerWrapper[] vFilteredPayers = GetPayers( fFilter, fIncludePaste );
				if( vFilteredPayers.Length > 0 )
				{
					UpdatePopover( vFilteredPayers );
				}
				else
				{
					return false;
				}
			}
			m_aAutoCompletePopover.ContentViewController.MoveDown();
			return true;
		}

		/// <summary>
		/// Up is handled only while the popover is shown.
		/// </summary>
		private bool OnMoveUp()
		{
			if( !m_aAutoCompletePopover.Shown )
			{
				return false;
			}

			m_aAutoCompletePopover.ContentViewController.MoveUp();
			return true;
		}

		/// <summary>
		/// Return copies the selected payer's name into the field before confirming in the popover.
		/// While the popover is hidden, Return acts normally.
		/// </summary>
		private bool OnEnter()
		{
			if( !m_aAutoCompletePopover.Shown )
			{
				return false;
			}

			PayerWrapper aSelectedPayer = m_aAutoCompletePopover.ContentViewController.GetSelectedPayer();
			if( aSelectedPayer != null )
			{
				m_aTextField.StringValue = aSelectedPayer.Payer.Name ?? string.Empty;
			}
			m_aAutoCompletePopover.ContentViewController.Enter();
			return true;
		}
		
		private void TextField_Changed( object sender, EventArgs e )
		{
			_CloseBigPayerPicker();
			int	nCharOffset = 0;
			if( this == null || m_aTextField == null )
			{
				return;
			}
			// The filtered text is written back into the field before the popover list is rebuilt
			// from it.
			string	sFilteredInput = TextInput( m_aTextField.StringValue, ref nCharOffset );
			m_aTextField.StringValue = sFilteredInput ?? string.Empty;
			handleTextDidChange( (NSNotification)sender );
		}

		private void TextField_LostFocus( object sender, EventArgs e )
		{
			// Ignores focus loss that comes from the popover opening.
			if( m_fShowingPop )
				return;
			_CloseAutoCompletePopover();
			_CloseBigPayerPicker();
			LooseFocus();
		}

		private void _CloseAutoCompletePopover()
		{
			if( m_aAutoCompletePopover.Shown )
			{
				m_aAutoCompletePopover.Close();
			}
		}

		/// <summary>
		/// Puts the chosen payer's name into the field, or an empty string when nothing is chosen.
		/// OnPayerSelected is raised only for a non-null payer.
		/// </summary>
		private void PopupAutoCompeleteChanged( object sender, EventArgs e )
		{
			_CloseAutoCompletePopover();
			PayerWrapper aSelectedPayer = m_aAutoCompletePopover.ContentViewController.GetSelectedPayer();
			Payer aPayer = aSelectedPayer == null ? null : aSelectedPayer.Payer;
			m_aTextField.StringValue = aPayer == null ? string.Empty : aPayer.Name ?? string.Empty;
			m_aTextField.SelectText(m_aTextField);
			if( aPayer == null )
			{
				return;
			}

			OnPayerSelected( new PayerEventArgs( aPayer ) );
		}

		private void AccessoryButton_Clicked( object sender, EventArgs e )
		{
			_ShowBigPayerPicker();
		}

		/// <summary>
		/// The picker closes whether or not a payer was chosen.
		/// </summary>
		private void PayerPickerController_Selected( object sender, PayerWrapper e )
		{
			if( e != null )
			{
				SelectPayer( e.Payer );
			}
			_CloseBigPayerPicker();
		}

		/// <summary>
		/// Unsubscribes and closes the window. Its WillClose handler then clears
		/// m_aPayerPickerController, so later calls do nothing.
		/// </summary>
		private void _CloseBigPayerPicker()
		{
			if( m_aPayerPickerController != null )
			{
				m_aPayerPickerController.Selected -= PayerPickerController_Selected;
				m_aPayerPickerController.View.Window.Close();
			}
		}

		/// <summary>
		/// A second click only brings the open picker to the front. The first click builds a
		/// closable, resizable child panel of the form's window, listing all payers.
		/// </summary>
		private void _ShowBigPayerPicker()
		{
			if( m_aPayerPickerController != null )
			{
				m_aPayerPickerController.View.Window.OrderFrontRegardless();
				return;
			}
			
			NSWindow		aParentWindow = Form.FullView.Window;
			PayerWrapper[] vPayerWrappers = GetPayers( false, true );
			m_aPayerPickerController = new PayerPickerController( vPayerWrappers );
			m_aPayerPickerController.Selected += PayerPickerController_Selected;
			NSWindow aWindow = new Panel();
			aWindow.StyleMask |= NSWindowStyle.Closable | NSWindowStyle.Resizable;
			aWindow.ContentViewController = m_aPayerPickerController;
			// Clearing the reference on close lets the next click build a new picker.
			aWindow.WillClose += (object sender, EventArgs e) => 
			{ 
				m_aPayerPickerController = null;
			};
			aParentWindow.AddChildWindow( aWindow, NSWindowOrderingMode.Above );
			
			aWindow.MinSize = new CGSize( 350, 350 );
			aWindow.MaxSize = new CGSize( 1350, 1350 );
			// Places the panel 16 points to the right of the parent window, level with its bottom
			// edge. A parent whose right edge is at 900 gives an x of 916.
			aWindow.SetFrameOrigin( new CGPoint( aParentWindow.Frame.Right + 16, aParentWindow.Frame.Y ) );
			// The panel is 350 wide and as tall as the parent's content, within the 350 to 1350
			// limits set above.
			aWindow.SetContentSize( new CGSize( 350, aParentWindow.ContentView.Frame.Height ) );
			aWindow.MakeKeyAndOrderFront( Form.FullView.Window );
		}
	}
		#endregion
}
