/*
 * Lets the user pick a category icon from a pop-up button in a form, and keeps a read-only
 * image-and-text view in step with the choice. The menu lists Icons in order. When the field is
 * not Mandatory, a leading "no choice" entry comes first, so menu indices are offset by one from
 * Icons. Selection flows both ways: a user pick sets SelectedIcon, and a change to SelectedIcon
 * selects the matching menu item. Every such change also rewrites the read-only view.
 */
using System;
using AppKit;
using CoreGraphics;
using Foundation;

using Galvira.Forms;
using Galvira.AppBase;
using System.Drawing;
using Galvira.FinModel;

namespace Galvira.BankingForms
{
    public class CategoryIconSelectorComponentImpl : Galvira.BankingForms.CategoryIconSelectorComponent
    {
        private NSPopUpButton m_aCombo;
        private NSButton m_aMandatoryButton;
        private TextFieldImage m_aReadOnlyView;
        private NSImage m_aDefaultImage;
        private string m_sDefaultString;

        public CategoryIconSelectorComponentImpl(FormPanelImpl aPanel) 
            : base(aPanel)
        {
            // The default image and text are used both for the "no choice" menu entry and for the
            // read-only view when nothing is selected on an optional field.
            m_aDefaultImage = FinModelImages.GetCategory18px(FormIconsSourceCollection.Singleton, "default", AppThemeImpl.Singleton.ShinyColorTextPrimary);
            m_sDefaultString = Txt.Get("CategoryIconSelectorComponent_NoChoice");

            m_aCombo = FormComponentFactoryImpl.CreateNSPopUpButton();
            m_aCombo.PullsDown = false;

            m_aMandatoryButton = CreateMandatoryButton();
            m_aReadOnlyView = ElementFactory.CreateImageTextField();
            m_aReadOnlyView.Bezeled = false;

            SetComponentView(m_aCombo, m_aMandatoryButton, null, m_aReadOnlyView);
            SetUpMandatoryButton(m_aMandatoryButton);
            // Activated fires for user choices in the pop-up; Dispose detaches this handler again.
            m_aCombo.Activated += Combo_ItemSelected;
            SetAccessibilty();
        }

        public override void SetReadOnlyValue(NSView aReadOnly)
        {
            // When nothing is selected, an optional field shows the "no choice" text and image,
            // while a mandatory field shows nothing.
            var aIcon = SelectedIcon;
            if (aIcon == null)
            {
                if (!Mandatory)
                {
                    m_aReadOnlyView.StringValue = m_sDefaultString;
                    m_aReadOnlyView.LeftImage = m_aDefaultImage;
                }
                else
                {
                    m_aReadOnlyView.StringValue = string.Empty;
                    m_aReadOnlyView.LeftImage = null;
                }
                return;
            }
            m_aReadOnlyView.StringValue = aIcon.CategoryName ?? string.Empty;
            m_aReadOnlyView.LeftImage = FinModelImages.GetCategory18px(FormIconsSourceCollection.Singleton, aIcon.IconName, AppThemeImpl.Singleton.ShinyColorTextPrimary);
        }
        protected override void Dispose(bool fDisposing)
        {
            if (m_aCombo != null)
            {
                // The handler is detached before base disposal so no Activated event reaches a
                // disposed component.
                m_aCombo.Activated -= Combo_ItemSelected;
            }
            base.Dispose(fDisposing);
        }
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
            m_aReadOnlyView.SizeToFit(); // Ensure correct size
            // The current width is saved before SizeToFit and restored afterwards, so only the
            // fitted height is adopted.
            var aSize = m_aCombo.Frame.Size;
            m_aCombo.SizeToFit(); // For combo controls, NSPopupButton, we sometimes need make this call, on initial views, Otherwise it will retain the Height (default height) of the control for all controls
            m_aCombo.SetFrameSize(new CGSize(aSize.Width, m_aCombo.Frame.Height));
            return m_aCombo.Frame.Height;
        }
        public override NSView GetKeyView()
        {
            return m_aCombo;
        }
        public override void SetNextKeyView(NSView aView)
        {
            m_aCombo.NextKeyView = aView;
        }
        protected override void OnEnabledChanged(EventArgs e)
        {
            // The pop-up's enabled state is set before the base notification, so anything reacting
            // to it sees the updated control.
            m_aCombo.Enabled = EffectiveEnabled;
            base.OnEnabledChanged(e);
            // logic to toggle read only vs edit mode for com
            SetReadOnlyValue(m_aReadOnlyView);
        }
        protected override void OnIconsChanged(EventArgs e)
        {
            // The menu is rebuilt whenever Icons changes, and the read-only view is refreshed
            // because the selected icon's entry may differ.
            _CreateItems();
            SetReadOnlyValue(m_aReadOnlyView);
        }
        private void _CreateItems()
        {
            // A new menu replaces the old one each time. Its order must match Icons and the
            // current Mandatory value, because the index arithmetic in Combo_ItemSelected and
            // OnSelectedIconChanged assumes that layout.
            NSMenu aMenu = new NSMenu("IconMenu");
            if (!Mandatory)
            {
                NSMenuItem aNullItem = new NSMenuItem();
                aNullItem.Title = m_sDefaultString;
                aNullItem.Image = m_aDefaultImage;
                aMenu.AddItem(aNullItem);
            }
            foreach (var aIcon in Icons)
            {
                NSMenuItem item = new NSMenuItem();
                item.Title = aIcon.CategoryName;
                item.Image = FinModelImages.GetCategory18px(FormIconsSourceCollection.Singleton, aIcon.IconName, AppThemeImpl.Singleton.ShinyColorTextPrimary);
                aMenu.AddItem(item);
            }
            m_aCombo.Menu = aMenu;
        }

        private void MandatoryButton_Clicked(object sender, EventArgs e)
        {
            // With no error text there is nothing to explain, so no popover is shown.
            string sText = ErrorText;
            if (sText == null)
                return;
            var popover = PopoverHelper.GetMandatoryPopover(sText);
            // The popover is anchored to the clicked button and opens off its right edge.
            popover.Show(new CGRect(), (NSButton)sender, NSRectEdge.MaxXEdge);
        }

        protected void Combo_ItemSelected(object obj, EventArgs e)
        {
            // For example, on an optional field, menu index 0 clears the selection and menu index
            // 3 maps to Icons[2]; on a mandatory field, index 3 maps to Icons[3].
            if (!Mandatory && m_aCombo.IndexOfSelectedItem == 0)
            {
                SelectedIcon = null;
            }
            else
            {
                // 1 if not mandatory, because index 0 is the 'none' item
                var iOffset = Mandatory ? 0 : 1;
                SelectedIcon = Icons[m_aCombo.IndexOfSelectedItem - iOffset];
            }          

            SetReadOnlyValue(m_aReadOnlyView);
        }

        protected override void OnSelectedIconChanged(EventArgs e)
        {
            if (!Mandatory && SelectedIcon == null)
            {
                m_aCombo.SelectItem(0);
            }
            else
            {
                // 1 if not mandatory, because index 0 is the 'none' item
                var iOffset = Mandatory ? 0 : 1;
                // IndexOf returns −1 for an icon not in Icons, so the item selected is then
                // iOffset − 1. For example, Icons[2] on an optional field selects menu item 3.
                var iIndex = Array.IndexOf<CategoryIcon>(Icons, SelectedIcon);
                m_aCombo.SelectItem(iIndex + iOffset);
            }

            // The pop-up is synchronised before the base notification, so handlers observe a
            // matching menu selection.
            base.OnSelectedIconChanged(e);
            // logic to toggle read only vs edit mode for com
            SetReadOnlyValue(m_aReadOnlyView);
        }
    }
}
