/*
 * Shows an entry's flag as a pop-up button whose menu holds one item per entry of AllFlagItems,
 * each with its description and flag image, plus a borderless text field used in read-only mode. A
 * user pick maps the popup index back to AllFlagItems and sets SelectedFlag, and a change of
 * SelectedFlag moves the popup to the matching index. A new item list rebuilds the menu. Each of
 * these handlers ends by refreshing the read-only field, so its text and flag image follow the
 * current selection.
 */
using System;
using AppKit;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
    /// <summary>
    /// A Form Component for selecting a "Flag" Value of an Entry.
    /// </summary>
    public class FlagSelectorComponentImpl : FlagSelectorComponent
    {
        #region Data

        private readonly NSPopUpButton m_aCombo;
        private readonly NSButton m_aMandatoryButton;

        private readonly TextFieldImage m_aReadOnlyView;

        #endregion

        #region C'nor & Dispose

        public FlagSelectorComponentImpl(BankingPanel aPanel)
          : base(aPanel)
        {
            m_aCombo = ElementFactory.CreateNSPopUpButton();
            m_aCombo.PullsDown = false;

            // Add Mandatory Button
            m_aMandatoryButton = base.CreateMandatoryButton();

            // Add Views
            SetUpMandatoryButton(m_aMandatoryButton);
            SetComponentView(m_aCombo, m_aMandatoryButton);

            // Hook up Popup text field
            m_aCombo.Activated += this.Combo_ItemSelected;

            // Create "Read Only" Version:
            m_aReadOnlyView = ElementFactory.CreateImageTextField();
            m_aReadOnlyView.Bezeled = false;
            m_aReadOnlyView.BackgroundColor = NSColor.Clear;
            m_aReadOnlyView.TextColor = AppTheme.ShinyColorTextPrimary;
            FormComponentView.SetReadOnlyView(m_aReadOnlyView);

            // Add Items
            _CreateItems();

            SetAccessibilty();
        }

        protected override void Dispose(bool fDisposing)
        {
            if (m_aCombo is not null)
            {
                // Detaching the handler stops a popup click after disposal from reaching this
                // component.
                m_aCombo.Activated -= this.Combo_ItemSelected;
            }

            base.Dispose(fDisposing);
        }

        #endregion

        #region Methods

        public override NSView GetControl()
        {
            return m_aCombo;
        }

        protected override void SetAccessibilty()
        {
            base.SetAccessibilty();
        }

        public override nfloat GetComponentHeight()
        {
            // Only the height is taken from SizeToFit; the width from before the fit is put back,
            // so the popup keeps its laid-out width. The read-only field is fitted too, but only
            // the popup height is returned.
            CoreGraphics.CGSize aSize = m_aCombo!.Frame.Size;
            m_aCombo.SizeToFit();
            m_aCombo.SetFrameSize(new CoreGraphics.CGSize(aSize.Width, m_aCombo.Frame.Height));
            m_aReadOnlyView.SizeToFit();
            return m_aCombo.Frame.Height;
        }

        public override NSView GetKeyView()
        {
            return m_aCombo;
        }

        public override void SetNextKeyView(NSView? aView)
        {
            m_aCombo.NextKeyView = aView;
        }

        #endregion

        #region Event Handler

        protected override void OnEnabledChanged(EventArgs e)
        {
            // The popup is updated before the base call, and the read-only text is refreshed
            // before read-only mode is switched on, so the view that becomes visible already shows
            // the current flag.
            m_aCombo.Enabled = EffectiveEnabled;
            base.OnEnabledChanged(e);

            _UpdateReadOnlyView();
            FormComponentView!.SetReadOnlyMode(!EffectiveEnabled);
        }

        protected override void OnAllFlagItemsChanged(EventArgs e)
        {
            // The menu is rebuilt first so that the indexes used for selection match the new item
            // list.
            _CreateItems();
            base.OnAllFlagItemsChanged(e);

            _UpdateReadOnlyView();
        }

        protected void Combo_ItemSelected(object? obj, EventArgs e)
        {
            // Menu items are added in AllFlagItems order, so the popup index is also the index
            // into AllFlagItems.
            SelectedFlag = AllFlagItems[m_aCombo.IndexOfSelectedItem].Flag;
            _UpdateReadOnlyView();
        }

        protected override void OnSelectedFlagChanged(EventArgs e)
        {
            m_aCombo.SelectItem(SelectedIndex);
            _UpdateReadOnlyView();
        }

        #endregion

        #region Helper Methods

        private int SelectedIndex
        {
            get
            {
                // Linear search for the first item whose Flag equals SelectedFlag: for items A, B,
                // C with B selected it returns 1. It returns -1 when nothing matches, which
                // SelectItem takes as no selection.
                AcctStmtEntryFlag flag = SelectedFlag;
                for (int i = 0; i < AllFlagItems.Length; i++)
                {
                    if (flag == AllFlagItems[i].Flag)
                        return i;
                }
                return -1;
            }
            set
            {
                // The setter does no range check; an index outside AllFlagItems throws.
                SelectedFlag = AllFlagItems[value].Flag;
            }
        }

        private void _CreateItems()
        {
            // Create Menu
            NSMenu menu = new NSMenu("FlagMenu");

            foreach (AcctStmtEntryFlagItem flagItem in AllFlagItems)
            {
                NSMenuItem menuItem = new NSMenuItem();
                menuItem.Title = flagItem.Description ?? String.Empty;
                menuItem.Image = FlagColor.GetFlag(flagItem.Flag, false);
                menu.AddItem(menuItem);
            }

            m_aCombo.Menu = menu;
            m_aCombo.SelectItem(SelectedIndex);
            _UpdateReadOnlyView();
        }

        private void _UpdateReadOnlyView()
        {
            m_aReadOnlyView.StringValue = Text ?? string.Empty;

            m_aReadOnlyView.LeftImage = FlagColor.GetFlag(SelectedFlag, false);
        }

        #endregion

    }
}
