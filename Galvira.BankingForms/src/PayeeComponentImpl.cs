/*
 * Edits a payee through a text field with a live autocomplete popover and an accessory button that
 * opens a larger picker window. Typing runs the text through TextInput and builds a payee list:
 * filtered when there is text, with create and paste entries when it is empty. The popover is
 * filled on the next main-queue turn. Arrow and Return keys reach the popover through the field's
 * command-selector hook. A choice from the popover, Return or the picker ends in OnPayeeSelected
 * or NewPayee, while m_fShowingPop and m_aPayeePickerController link focus loss and the picker
 * window's lifetime to these paths.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AppKit;
using CoreFoundation;
using CoreGraphics;
using Foundation;
using Galvira.AppBase;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.Mac;

namespace Galvira.BankingForms
{
    public class PayeeComponentImpl : PayeeComponent
    {
        #region Data

        private readonly NSTextField m_aTextField;
        private readonly NSButton m_aMandatoryButton;
        private readonly NSButton m_aAccessoryButton;
        /// <summary>
        /// Read once at construction and only on High Sierra or later, otherwise false; when true
        /// the autocomplete popover is never filled or shown.
        /// </summary>
        private readonly bool m_fVoiceoverEnabled;
        private readonly PayeeAutoCompletePopover.PayeePopover? m_aAutoCompletePopover;
        /// <summary>
        /// Set when the picker window opens and reset to null by that window's WillClose handler,
        /// so it also serves as the check for an open picker.
        /// </summary>
        private PayeePickerController? m_aPayeePickerController;
        /// <summary>
        /// True only while UpdatePopover shows the popover, so focus moves caused by showing it do
        /// not make TextField_LostFocus close everything.
        /// </summary>
        private bool m_fShowingPop;

        #endregion

        #region C'tor & Dispose

        public PayeeComponentImpl(FormPanelImpl aParentFormPanel)
            : base(aParentFormPanel)
        {
            // Text Field
            m_aTextField = FormComponentFactoryImpl.CreateTextField();
            // The popover is attached to the text field with an empty list; UpdatePopover fills it
            // later.
            m_aAutoCompletePopover = PayeeAutoCompletePopover.CreatePopover(m_aTextField!, Array.Empty<PayeeWrapper>());

            // Add Mandatory Button
            m_aMandatoryButton = base.CreateMandatoryButton();

            // Add Accessory Button
            m_aAccessoryButton = CreateAccessoryButton(FinModelImages.GetToolImage(FormIconsSourceCollection.Singleton, "Payee")!);
            m_aAccessoryButton.Hidden = false;
            m_aAccessoryButton.AccessibilityTitle = Txt.Get("PayeeComponentImpl_AccessoryButton");

            // Add Views
            SetComponentView(m_aTextField, m_aMandatoryButton, m_aAccessoryButton, null);
            SetUpMandatoryButton(m_aMandatoryButton);

            if (MacVersion.IsHighSierraOrHigher())
            {
                m_fVoiceoverEnabled = NSWorkspace.SharedWorkspace.VoiceOverEnabled;
            }

            m_aTextField.Changed += TextField_Changed;
            // Key commands from the field editor go to handleCommandSelectors before default
            // handling, which is how arrows and Return reach the popover.
            m_aTextField.DoCommandBySelector = handleCommandSelectors;
            m_aTextField.EditingEnded += TextField_LostFocus;
            
            m_aAutoCompletePopover!.ContentViewController!.PayeeChanged += PopupAutoCompeleteChanged;

            m_aAccessoryButton.Activated += AccessoryButton_Clicked;

            SetAccessibilty();
        }

        protected override void Dispose(bool fDisposing)
        {
            if (m_aTextField is not null)
            {
                m_aTextField.Changed -= TextField_Changed;
                m_aTextField.DoCommandBySelector = null;
                m_aTextField.EditingEnded -= TextField_LostFocus;
            }

            if (m_aAutoCompletePopover is not null && m_aAutoCompletePopover.ContentViewController is not null)
                m_aAutoCompletePopover.ContentViewController.PayeeChanged -= PopupAutoCompeleteChanged;

            if (m_aAutoCompletePopover is not null)
                m_aAccessoryButton.Activated -= AccessoryButton_Clicked;

            // Closing the picker also detaches its Selected handler.
            _CloseBigPayeePicker();

            base.Dispose(fDisposing);
        }

        #endregion

        #region PayeeComponent Impl

        protected override void SetInput(string? sInputText)
        {
            m_aTextField.StringValue = sInputText ?? string.Empty;

            // Keeps the read-only view in step with the new text.
            SetReadOnlyValue(FormComponentView.ReadOnlyView);

            SetAccessibilty();
        }

        public override NSView? GetKeyView()
        {
            return m_aTextField;
        }

        public override void SetNextKeyView(NSView? aView)
        {
            m_aTextField.NextKeyView = aView;
        }

        public override void Select()
        {
            if (m_aTextField is not null && m_aTextField.Window is not null)
                m_aTextField.Window.MakeFirstResponder(m_aTextField);
        }

        public override nfloat GetComponentHeight()
        {
            m_aTextField.SizeToFit();
            return base.GetComponentHeight();
        }

        public override void SelectPayee(Payee aPayee)
        {
            OnPayeeSelected(new PayeeEventArgs(aPayee));
        }

        #endregion

        #region Event Handler

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            m_aTextField.Editable = EffectiveEnabled;
            m_aAccessoryButton.Enabled = EffectiveEnabled;
            // The accessory button shows only when the component is both visible and enabled; any
            // change of the enabled state also closes an open picker.
            m_aAccessoryButton.Hidden = !Visible || !EffectiveEnabled;
            _CloseBigPayeePicker();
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

        protected override void OnVisibleChanged(EventArgs e)
        {
            m_aAccessoryButton.Hidden = !Visible || !EffectiveEnabled;
            // The form is laid out again so the change in the button's visibility reaches the
            // layout.
            Form.Layout();
            base.OnVisibleChanged(e);
        }

        #endregion

        public void handleTextDidChange(NSNotification obj)
        {
            _CloseBigPayeePicker();

            // The field editor comes from the notification's NSFieldEditor entry, and its text
            // decides the list. Any text gives the filtered payees. Empty text gives all payees
            // and, with AllowCreatePayee, the create and paste entries.
            NSTextView textView = (NSTextView)obj.UserInfo.ObjectForKey((NSString)"NSFieldEditor");
            bool fFilter = !string.IsNullOrEmpty(textView.Value);
            bool fIncludeAdd = !fFilter && Options.HasFlag(PayeeComponentOptions.AllowCreatePayee);
            PayeeWrapper[] vFilteredPayees = GetPayees(fFilter, fIncludeAdd);

            // The list is built now but shown on a later main-queue turn, outside the current
            // text-change notification.
            DispatchQueue.MainQueue.DispatchAsync(
                new Action(() =>
                {
                    UpdatePopover(vFilteredPayees);
                })
            );
        }

        private PayeeWrapper[] GetPayees(bool fFilter, bool fIncludeAdd)
        {
            // With no payee list at all the result is empty, even when the create entry was asked
            // for.
            if (Payees == null)
                return Array.Empty<PayeeWrapper>();

            List<PayeeWrapper> vPayeeWrappers = new List<PayeeWrapper>();
            // Tool entries come first. Example: empty text, AllowCreatePayee set, a payee on the
            // clipboard and three payees give five entries, with create at 0, paste at 1 and the
            // payees at 2 to 4.
            if (fIncludeAdd)
            {
                PayeeWrapper aAddPayeeWrapper = new PayeeWrapper(PayeeTool.NewPayee);
                aAddPayeeWrapper.OverridePrimaryText =  Txt.Format("PayeeComponentImpl_CreatePayee", PayeeTypeConverter.GetDescription(PayeeType)); 
                aAddPayeeWrapper.OverrideSecondaryText = Txt.Get("PayeeComponentImpl_CreatePayeeSecondaryText");
                aAddPayeeWrapper.OverrideImage = FinModelImages.GetToolImage(FormIconsSourceCollection.Singleton, "ToolAddPayee", AppTheme.ShinyColorBrandingText);
                vPayeeWrappers.Add(aAddPayeeWrapper);

                Payee? aClipboardPayee = GetClipboardPayee();
                if (aClipboardPayee is not null)
                {
                    PayeeWrapper aPayeeWrapper = new PayeeWrapper(aClipboardPayee, PayeeTool.NewPastePayee);
                    aPayeeWrapper.OverridePrimaryText = Txt.Format("PayeeComponentImpl_NewPayeePaste", PayeeTypeConverter.GetDescription(PayeeType));
                    aPayeeWrapper.OverrideImage = FinModelImages.GetToolImage(FormIconsSourceCollection.Singleton, "ToolCopy", AppTheme.ShinyColorBrandingText);
                    vPayeeWrappers.Add(aPayeeWrapper);

                }
            }
            // Filtering reads FilteredPayees rather than filtering here; a null list counts as
            // empty.
            Payee[] vPayees = fFilter ? FilteredPayees : Payees;
            if (vPayees is null)
                vPayees = Array.Empty<Payee>();
            foreach (Payee aPayee in vPayees)
                vPayeeWrappers.Add(new PayeeWrapper(aPayee, PayeeTool.None));
            return vPayeeWrappers.ToArray();
        }

        private void UpdatePopover(PayeeWrapper[] vFilteredPayees)
        {
            if (m_fVoiceoverEnabled)
                return;

            if (vFilteredPayees == null)
                vFilteredPayees = Array.Empty<PayeeWrapper>();

            if (m_aAutoCompletePopover is null || m_aAutoCompletePopover.ContentViewController is null)
                return;

            m_aAutoCompletePopover.ContentViewController.SetPayees(vFilteredPayees);
            if (vFilteredPayees.Length > 0)
            {
                // The first entry is handed to the controller as the current payee.
                m_aAutoCompletePopover.ContentViewController.SetPayee(vFilteredPayees[0]);
                if (!m_aAutoCompletePopover.Shown)
                {
                    // The flag stays set during Show, so an EditingEnded raised while the popover
                    // appears returns early instead of closing it.
                    m_fShowingPop = true;
                    // The width follows the text field; the height stays as the popover already
                    // had it.
                    m_aAutoCompletePopover.ContentSize = new CGSize(m_aTextField.Frame.Width, m_aAutoCompletePopover.ContentSize.Height);    
                    m_aAutoCompletePopover.Show(new CGRect(), m_aTextField, NSRectEdge.MaxYEdge);

                    //Fix bug 341808 - Strange behaviour when typing too fast
                    if (MacVersion.IsVersion(13, 1, 0))
                        m_aTextField.Window.MakeFirstResponder(m_aTextField);

                    // A zero-length range at the text's length leaves nothing selected, so further
                    // typing appends.
                    if (m_aTextField is not null && m_aTextField.CurrentEditor is not null)
                        m_aTextField.CurrentEditor.SelectedRange = new NSRange(m_aTextField.StringValue.Length, 0);  //Move Cursor at the end
                    
                    m_fShowingPop = false;
                }
            }
            else
            {
                // An empty list closes a shown popover.
                _CloseAutoCompletePopover();
            }
        }

        /// <summary>
        /// Returns true when the key was consumed. Keys that are not used here are done on the field
        /// editor and marked handled, unless the field's window is the modal window: there the
        /// field editor does them itself.
        /// </summary>
        private bool handleCommandSelectors(NSControl control, NSTextView textView, ObjCRuntime.Selector commandSelector)
        {
            bool fHandled = false;
            // Each handled key returns at once; an unhandled arrow or Return falls through to the
            // field-editor handling below.
            if (commandSelector.Name == "moveDown:")
            {
                fHandled = OnMoveDown();
                if (fHandled)
                    return fHandled;
            }
            if (commandSelector.Name == "moveUp:")
            {
                fHandled = OnMoveUp();
                if (fHandled)
                    return fHandled;
            }
            if (commandSelector.Name == "insertNewline:")
            {
                fHandled = OnEnter();
                if (fHandled)
                    return fHandled;
            }

            if (textView.RespondsToSelector(commandSelector) && (NSApplication.SharedApplication.ModalWindow == null || NSApplication.SharedApplication.ModalWindow != textView.Window))
            {
                textView.PerformSelector(commandSelector, null, -1);
                fHandled = true;
            }

            return fHandled;
        }

        private bool OnMoveDown()
        {
            // While the popover is hidden, Down builds the same list that typing would and opens
            // the popover before moving. With nothing to show it returns false, so the field
            // editor handles the key.
            if (m_aAutoCompletePopover.Shown == false)
            {
                bool fFilter = !string.IsNullOrEmpty(m_aTextField.StringValue);
                bool fIncludeAdd = !fFilter && Options.HasFlag(PayeeComponentOptions.AllowCreatePayee);
                PayeeWrapper[] vFilteredPayees = GetPayees(fFilter, fIncludeAdd);

                if (vFilteredPayees.Length != 0)
                    UpdatePopover(vFilteredPayees);
                else
                    return false;
            }

            m_aAutoCompletePopover.ContentViewController.MoveDown();
            return true;
        }

        private bool OnMoveUp()
        {
            // Up acts only while the popover is shown; otherwise the field editor gets the key.
            if (m_aAutoCompletePopover.Shown == false)
                return false;

            m_aAutoCompletePopover.ContentViewController.MoveUp();
            return true;
        }

        private bool OnEnter()
        {
            // Return, too, goes to the popover only while it is shown.
            if (m_aAutoCompletePopover.Shown == false)
                return false;

            PayeeWrapper? aPayeeWrapper = m_aAutoCompletePopover.ContentViewController.GetSelectedPayee();

            //Fix 265548  -autocomplete popup selection crash
            if (aPayeeWrapper != null)
            {
                // The create entry closes the popover and starts NewPayee without calling Enter on
                // the controller; any other entry first puts its payee name into the field.
                if (aPayeeWrapper.PayeeTool == PayeeTool.NewPayee)
                {
                    _CloseAutoCompletePopover();
                    NewPayee();
                    return true;
                }
                else
                {
                    m_aTextField.StringValue = aPayeeWrapper.Payee.Name ?? string.Empty;
                }
            }

            // Enter is called even when nothing is selected.
            m_aAutoCompletePopover.ContentViewController.Enter();
            return true;
        }

        #region Event Handler

        private void TextField_Changed(object? sender, EventArgs e)
        {
            _CloseBigPayeePicker();

            int nCursor = 0;

            if (this is null || m_aTextField is null) return;
            // The field shows whatever TextInput returns before the lists are rebuilt.
            string newString = TextInput(m_aTextField.StringValue, ref nCursor);
            m_aTextField.StringValue = newString ?? string.Empty;
            handleTextDidChange((NSNotification)sender!);
        }


        private void TextField_LostFocus(object? sender, EventArgs e)
        {
            // A focus loss during UpdatePopover's Show is ignored; any other closes the popover
            // and the picker before LooseFocus.
            if (m_fShowingPop)
                return;

            _CloseAutoCompletePopover();
            _CloseBigPayeePicker();
            LooseFocus();
        }

        private void _CloseAutoCompletePopover()
        {
            if (m_aAutoCompletePopover.Shown == true)
                m_aAutoCompletePopover.Close();
        }

        private void PopupAutoCompeleteChanged(object? sender, EventArgs e)
        {

            _CloseAutoCompletePopover();

            PayeeWrapper? aPayeeWrapper = m_aAutoCompletePopover.ContentViewController.GetSelectedPayee();
            if (aPayeeWrapper != null && aPayeeWrapper.PayeeTool == PayeeTool.NewPayee)
            {
                NewPayee();
            }
            else
            {
                // A null selection clears the field and raises no event. A payee fills the field,
                // selects all its text and raises OnPayeeSelected.
                Payee? aPayee = aPayeeWrapper?.Payee;
                m_aTextField.StringValue = aPayee?.Name ?? string.Empty;

                m_aTextField.SelectText(m_aTextField);

                if (aPayee != null)
                    OnPayeeSelected(new PayeeEventArgs(aPayee));
            }
        }

        private void AccessoryButton_Clicked(object? sender, EventArgs e)
        {
            _ShowBigPayeePicker();
        }


        #endregion

        #region Big Payee Picker

        private void PayeePickerController_Selected(object? sender, PayeeWrapper? e)
        {
            if (e != null)
            {
                switch (e.PayeeTool)
                {
                    // Payee entries and clipboard paste entries both select their wrapped payee;
                    // the create entry starts NewPayee.
                    case PayeeTool.None:
                        SelectPayee(e.Payee);
                        break;

                    case PayeeTool.NewPayee:
                        NewPayee();
                        break;

                    case PayeeTool.NewPastePayee:
                        SelectPayee(e.Payee);
                        break;
                }
            }

            // The picker closes after every report, including a null one.
            _CloseBigPayeePicker();
        }


        private void _CloseBigPayeePicker()
        {
            if (m_aPayeePickerController is not null)
            {
                m_aPayeePickerController.Selected -= PayeePickerController_Selected;
                // Closing the window runs its WillClose handler, which clears
                // m_aPayeePickerController so the next show builds a new picker.
                m_aPayeePickerController.View.Window.Close();
            }
        }

        private void _ShowBigPayeePicker()
        {
            // An open picker is brought to the front instead of a second one being created.
            if (m_aPayeePickerController is not null)
            {
                m_aPayeePickerController.View.Window.OrderFrontRegardless();
                return;
            }

            NSWindow aParentWindow = Form!.FullView.Window;

            bool fIncludeAdd = Options.HasFlag(PayeeComponentOptions.AllowCreatePayee);
            // The picker always gets the unfiltered list, with the create and paste entries when
            // AllowCreatePayee is set.
            PayeeWrapper[] vPayeeWrappers = GetPayees(false, fIncludeAdd);
            m_aPayeePickerController = new PayeePickerController(vPayeeWrappers);
            m_aPayeePickerController.Selected += PayeePickerController_Selected;

            NSWindow aPickerWindow = new Panel();
            aPickerWindow.StyleMask |= NSWindowStyle.Closable | NSWindowStyle.Resizable;
            aPickerWindow.ContentViewController = m_aPayeePickerController;
            aPickerWindow.WillClose += (a, e) => m_aPayeePickerController = null;

            // As a child window placed above, the picker moves with the form's window.
            aParentWindow.AddChildWindow(aPickerWindow, NSWindowOrderingMode.Above);

            aPickerWindow.MinSize = new CGSize(350, 350);
            aPickerWindow.MaxSize = new CGSize(1350, 1350);
            // The picker opens 16 points right of the parent's right edge, at the same bottom y,
            // 350 wide and as tall as the parent's content. For a parent at x 100 and 800 wide it
            // starts at x 916.
            aPickerWindow.SetFrameOrigin(new CGPoint(aParentWindow.Frame.Right + 16, aParentWindow.Frame.Y));
            aPickerWindow.SetContentSize(new CGSize(350, aParentWindow.ContentView.Frame.Height));
            aPickerWindow.MakeKeyAndOrderFront(Form.FullView.Window);
        }

        #endregion

    }
}
