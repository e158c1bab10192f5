/*
 * Builds and runs a modal sheet that collects a secret for an AuthCredential, and where the
 * credential allows it a user name and a save choice, with tabs that show the credential's
 * challenge as a matrix image, a beamer control or a QR image, or send it to a Bluetooth or USB
 * device. Construction lays out everything at once: init sizes the view, _CreateMainView stacks
 * the credential view, the optional tab view and the header inside a scroll view, and a bottom
 * toolbar holds OK and Cancel. Run shows the controller in a sheet window and blocks in a modal
 * loop until OnClose stops it, after _Finish or the Cancel handler has closed the window. Device
 * events are marshalled to the main thread, fill the secret field and can finish the sheet on
 * their own. OnClose detaches both devices and releases them. The last chosen tab and the beamer
 * width persist in BankingFormSettings between runs.
 */
using System;
using CoreGraphics;
using Foundation;
using AppKit;
using Galvira.Mac;
using Galvira.AppBase;
using Galvira.Forms;
using Galvira.World;
using Galvira.Forms.Elements;
using Galvira.AuthUI;
using System.Collections.Generic;
using System.Linq;
using Galvira.Csv;
using Galvira.FinModel;
using Galvira.FinTS;
using Galvira.Sepa;
using Galvira.SmartCard;
using Galvira.VisionML;
using Galvira.FinTS.HHD;
using Galvira.BluetoothHHD;

namespace Galvira.BankingForms
{
    public partial class SecretCredentialViewController : NSViewController
    {
        /// <summary>
        /// Raised last in OnClose, after the beamer has stopped, both devices are released and the
        /// modal loop has been told to stop, so subscribers can read Cancelled and Credential.
        /// </summary>
        internal event EventHandler WillClose;

        /// <summary>
        /// Device-aware constructor: the HHD may be null, in which case no Bluetooth tab is built
        /// and m_aHHD stays null.
        /// </summary>
        internal SecretCredentialViewController(AuthCredential aCredential, HHD aHHD)
        {
            m_aCredential = aCredential;
            // Both flags must be set before init, because CreateControlTabView decides from them
            // which tabs exist.
            m_fBluetoothPresent = aHHD != null && aHHD.BluetoothPresent;
            m_fIsChipTan = !string.IsNullOrEmpty(aCredential.ChallengeHHDUC);

            if (m_fBluetoothPresent)
            {
                // The challenge goes to the Bluetooth device here, before any view is built, so
                // the device can start working while the sheet is still being laid out.
                FinChallengeHHDUC aChallenge = 
                    FinChallengeHHDUC.FromString(aCredential.ChallengeHHDUC, aCredential.VersionHHDUC);

                aHHD.TransmitHHDUC(aChallenge.CreateTransmissionBlock());

                // The HHD is kept only when Bluetooth is present, so _InstallHHD, the HHD handlers
                // and the abort in OnClose act only on a device that was actually sent a
                // challenge.
                m_aHHD = aHHD;
            }

            init();
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();

            // The window's WillClose is hooked here rather than in the constructor, because the
            // window only exists once Run has set this controller as its content view controller.
            if (this.View.Window != null)
            {
                this.View.Window.WillClose += OnClose;

                // Focus goes to an editable, still empty user name box first; otherwise it goes to
                // the secret field, but only if that field has been placed in the view hierarchy.
                if (m_aUserTextBox != null && m_aUserTextBox.Editable && string.IsNullOrEmpty(m_aUserTextBox.StringValue))
                {
                    this.View.Window.MakeFirstResponder(m_aUserTextBox);
                    m_aUserTextBox.SelectText(NSString.FromObject(m_aUserTextBox.StringValue)); // select the content
                }
                else if (m_aSecretTextField != null && m_aSecretTextField.Superview != null)
                {
                    this.View.Window.MakeFirstResponder(m_aSecretTextField);
                    m_aSecretTextField.SelectText(NSString.FromObject(m_aSecretTextField.StringValue)); // select the content
                }

                // Makes the sheet window key and brings it to the front, so typing reaches the
                // focused field.
                this.View.Window.BecomeKeyWindow();
                this.View.Window.OrderFrontRegardless();
            }
        }

        /// <summary>
        /// Constructor without a device: m_aHHD stays null and m_fBluetoothPresent false, so no
        /// Bluetooth tab is offered. A USB or QR tab can still appear when the credential has a
        /// chipTAN challenge.
        /// </summary>
        internal SecretCredentialViewController(AuthCredential aCredential)
        {
            m_aCredential = aCredential;
            
            init();
        }

        private void init()
        {
            // Every credential gets the full height of 610. The width depends on the challenge
            // type, for example 500 when only a beamer challenge is present.
            m_fWindowHeight = _GetWindowHeight(m_aCredential);
            m_fWindowWidth = _GetWindowWidth(m_aCredential);

            View = new NSView();
            View.SetFrameSize(new CGSize(m_fWindowWidth, m_fWindowHeight));

            // The main view is built before the toolbar, but both use View.Frame.Width, which the
            // SetFrameSize above has already fixed.
            NSView aMainView = _CreateMainView();
            NSView aBottomToolBarView = _CreateBottomToolBar(this.View.Frame.Width, false);

            this.View.AddSubview(aBottomToolBarView);

            // Example: if the main view is 328 high and the toolbar 48, then 328 < 610 - 48 = 562,
            // so the view shrinks to 376 and the sheet window, which Run sizes from this view,
            // gets no empty space. Taller content keeps 610, and the scroll view takes over.
            if (aMainView.Frame.Height < View.Frame.Height - aBottomToolBarView.Frame.Height)
            {
                // main view is smaller than the view, size the view tot he main view height
                View.SetFrameSize(new CGSize(View.Frame.Width, aMainView.Frame.Height + aBottomToolBarView.Frame.Height));
            }

            m_aScrollView = new ScrollView();
            // The scroll view fills everything above the toolbar. AppKit's y axis points up, so an
            // origin y of 48 sits directly on top of the toolbar.
            m_aScrollView.Frame = new CGRect(new CGPoint(0, aBottomToolBarView.Frame.Height), new CGSize(View.Frame.Width, View.Frame.Height - aBottomToolBarView.Frame.Height));
            m_aScrollView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            m_aScrollView.AutoresizesSubviews = true;
            m_aScrollView.HasHorizontalRuler = false;
            m_aScrollView.HasVerticalRuler = true;
            m_aScrollView.HasHorizontalScroller = false;
            m_aScrollView.HasVerticalScroller = true;
            m_aScrollView.AutohidesScrollers = true;
            m_aScrollView.DrawsBackground = false;

            m_aScrollView.DocumentView = aMainView;
            View.AddSubview(m_aScrollView);

            // Scrolls the document view to its upper edge, where _CreateMainView puts the header,
            // so a tall form opens showing its top rather than its bottom.
            aMainView.ScrollPoint(new CGPoint(0, aMainView.Bounds.Height));

            // Sets the OK button's initial enabled state. This must run after the toolbar exists,
            // since _Validate writes to m_aOKButton.
            _Validate();
        }

        /// <summary>
        /// The credential passed in, with SecretValue, UserNameValue and SaveSecretValue written by
        /// _Finish when the user confirms.
        /// </summary>
        internal AuthCredential Credential
        {
            get { return m_aCredential; }
        }

        /// <summary>
        /// True only after Cancel was pressed. _Finish resets it to false, and a close through a
        /// device finalize also goes through _Finish.
        /// </summary>
        internal bool Cancelled
        {
            get { return m_fCancelled; }
        }

        // private

        private AuthCredential              m_aCredential;
        private bool                        m_fCancelled;

        private float                       m_fWindowWidth;
        private float                       m_fWindowHeight;

        private NSView 				        m_aHeaderView;
        
        private NSView                      m_aCredentialView;
        
        private NSTextField 				m_aUserNameLabel;
        private NSTextField 				m_aUserTextBox;
        private NSTextField                 m_aSecretTextLabel;
        private NSTextField 				m_aSecretTextField;
        private NSButton 				    m_aSaveSecretCheckbox;
        private TextView 					m_aSaveOptionDisclaimer;
        
        private NSButton                    m_aOKButton;
        private NSButton                    m_aCancelButton;

        private NSButton                    m_aMakeBiggerButton;
        private NSButton                    m_aMakeSmallerButton;

        private NSView                      m_aTanBeamerBackView;
        private FinTanBeamerControl         m_aTanBeamerControl;

        /// <summary>
        /// The three widths are chosen by _GetWindowWidth. A beamer challenge needs the wider 500
        /// so the beamer control can grow.
        /// </summary>
        const float WINDOWWIDTHSIMPLE = 350;
        const float WINDOWWIDTHPHOTO = 350;
        const float WINDOWWIDTHBEAMER = 500;
        /// <summary>
        /// Used as the height for every credential. init may shrink it when the content is shorter.
        /// </summary>
        const float WINDOWMAXHEIGHT = 610;

        /// <summary>
        /// HMARGIN spaces the main view's stack vertically and insets the OK button from the right
        /// edge. VMARGIN is the side inset for the tab view, the header and the beamer area.
        /// PADDING separates the stacked views.
        /// </summary>
        const int   HMARGIN = 16;
        const int   VMARGIN = 16;
        const int   PADDING = 8;

        const float BUTTONHEIGHT = 24;
        const float TEXTFIELDHEIGHT = 30;
        /// <summary>
        /// Height of the bottom toolbar. It is also the y offset at which the scroll view starts.
        /// </summary>
        const float TOOLBARHEIGHT = 48;

        private NSScrollView                m_aScrollView;
        /// <summary>
        /// Null when no tab applies to the credential. Tab identifiers are TabView names, which
        /// _SelectTab, _RemoveTab and TabController_DidSelect rely on.
        /// </summary>
        private NSTabView                   m_aControlTabView;
        private bool                        m_fBluetoothPresent;
        private bool                        m_fIsChipTan;
        private MultipleImageView           m_aBluetoothImageView;
        private NSTextField                 m_aBluetoothStatusLabel;
        private TextView                    m_aBluetoothPromptLabel;
        private TextView                    m_aGeneratePromptTextBlock;
        private NSButton                    m_aGenerateButton;

        /// <summary>
        /// Created only for chipTAN credentials, and kept only if IsSupported is true. Otherwise it
        /// is disposed immediately and left null, which the USB handlers check.
        /// </summary>
        private FinHHDUSB                   m_aChipTanUSB;

        private HHD                         m_aHHD;

        private static float _GetWindowHeight(AuthCredential aCredential)
        {
            return WINDOWMAXHEIGHT;
        }

        private static float _GetWindowWidth(AuthCredential aCredential)
        {
            // The matrix image check comes first, so a credential carrying both a matrix code and
            // a beamer challenge gets the narrower 350.
            if (aCredential.ChallengeMatrixCode != null)
            {
                return WINDOWWIDTHPHOTO;
            }
            else if (aCredential.ChallengeHHDUC != null)
            {
                return WINDOWWIDTHBEAMER;
            }
            else
            {
                return WINDOWWIDTHSIMPLE;
            }
        }

        private NSView _CreateMainView()
        {
            View aMainView = new View();
            // The main view starts at the full view size. Its height is replaced below by the sum
            // of its parts.
            aMainView.Frame = new CGRect(0, 0, View.Frame.Width, View.Frame.Height);

            // First pass: adds up the stacked heights to size the main view. For example, a
            // 156-high tab view, a 100-high credential view and a 24-high header give 16 + 164 +
            // 108 + 40 = 328.
            nfloat fY = HMARGIN;

            m_aControlTabView = CreateControlTabView();
            if (m_aControlTabView != null)
            {
                aMainView.AddSubview(m_aControlTabView);
                fY += m_aControlTabView.Frame.Height + PADDING;
            }

            m_aCredentialView = _CreateCredentialView(m_aCredential);
            aMainView.AddSubview(m_aCredentialView);
            fY += m_aCredentialView.Frame.Height + PADDING;

            m_aHeaderView = _CreateHeaderView(m_aCredential.Caption);
            aMainView.AddSubview(m_aHeaderView);
            fY += m_aHeaderView.Frame.Height + HMARGIN;

            aMainView.SetFrameSize(new CGSize(aMainView.Frame.Width, fY));

            // Second pass: with y growing upward, the stack is placed bottom first. The credential
            // view sits at the bottom, the tab view above it and the header on top, so the header
            // ends up visually first.
            nfloat fControlY = HMARGIN;

            m_aCredentialView.SetFrameOrigin(new CGPoint(0, fControlY));
            fControlY += m_aCredentialView.Frame.Height + PADDING;
            
            if (m_aControlTabView != null)
            {
                // The tab view is centred horizontally, so its VMARGIN side insets from
                // CreateControlTabView are split evenly.
                m_aControlTabView.SetFrameOrigin(new CGPoint((View.Frame.Width / 2) - (m_aControlTabView.Frame.Width / 2), fControlY));
                fControlY += m_aControlTabView.Frame.Height + PADDING;
            }

            m_aHeaderView.SetFrameOrigin(new CGPoint(VMARGIN, fControlY));

            return aMainView;
        }

        private NSTabView CreateControlTabView()
        {
            nfloat fWidth = View.Frame.Width - 2 * VMARGIN;
            // Base tab height. Another 48 is added when a beamer challenge is combined with a
            // Bluetooth device, giving 204.
            nfloat fHeight = 156;
            nfloat fTabPad = 48;
            if (m_aCredential.ChallengeHHDUC != null  && m_fBluetoothPresent)
            {
                fHeight += fTabPad;
            }
            NSTabView aTabView = new NSTabView(new CGRect(0, 0, fWidth, fHeight));
            // _UpdateBluetoothIcon below selects the Bluetooth tab through this field.
            m_aControlTabView = aTabView;
            aTabView.DrawsBackground = true;
            aTabView.WantsLayer = true;
            aTabView.Layer.BackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground.CGColor;

            // Tabs are added in enum order: image, beamer, Bluetooth, USB, then QR. Any later
            // Select call overrides an earlier one.
            if (m_aCredential.ChallengeMatrixCode != null)
            {
                NSTabViewItem aImageTab = new NSTabViewItem(new NSString(TabView.ImageTan.ToString()))
                {
                    Label = Txt.Get("SecretCredentialViewController_ImageTanTab"),
                    View = _CredentialTanImageView()
                };
                aTabView.Add(aImageTab);
            }

            if (m_aCredential.ChallengeHHDUC != null)
            {
                // The beamer view is built whenever a beamer challenge exists. This also sets
                // m_aTanBeamerControl.ChallengeHHDUC, which GenerateButton_Click later sends over
                // USB.
                NSTabViewItem aBeamerTab = new NSTabViewItem(new NSString(TabView.TanBeamer.ToString()))
                {
                    Label = Txt.Get("SecretCredentialViewController_ChipTanTab"),
                    View = _CreateTanBeamerBackView()
                };
                aTabView.Add(aBeamerTab);
            }

            if (m_fBluetoothPresent)
            {
                NSTabViewItem aBTTab = new NSTabViewItem(new NSString(TabView.BlueToothTan.ToString()))
                {
                    Label = Txt.Get("SecretCredentialViewController_BluetoothTab"),
                    View = CreateBlueToothView()
                };
                aTabView.Add(aBTTab);

                // Called before _InstallHHD, so the icon and status reflect the device's current
                // state. If the device is already connected, this selects the Bluetooth tab
                // straight away.
                _UpdateBluetoothIcon();
                _InstallHHD();

                // The stored preference only applies if that tab exists. Otherwise the tab view
                // keeps its default selection, or the one made by _UpdateBluetoothIcon.
                if (PreferedTab == TabView.BlueToothTan)
                {
                    aTabView.Select(aBTTab.Identifier);
                }
            }

            // m_fIsChipTan implies a non-empty ChallengeHHDUC, so the beamer tab, and with it
            // m_aTanBeamerControl, always exists by the time the USB tab is offered.
            if (m_fIsChipTan)
            {
                m_aChipTanUSB = new FinHHDUSB();
               
                if (m_aChipTanUSB.IsSupported)
                {
                    // The USB handlers are attached only for a supported device. OnClose detaches
                    // them again before disposing it.
                    _InstallUSB();

                    NSTabViewItem aUSBTab = new NSTabViewItem(new NSString(TabView.USBTan.ToString()));
                    aUSBTab.Label = Txt.Get("SecretCredentialViewController_USBTab");
                    aUSBTab.View = CreateUSBTanView();
                    aTabView.Add(aUSBTab);

                    if (PreferedTab == TabView.USBTan)
                    {
                        aTabView.Select(aUSBTab.Identifier);
                    }
                }
                else
                {
                    m_aChipTanUSB.Dispose();
                    m_aChipTanUSB = null;
                }
            }

            if (m_fIsChipTan)
            {
                // qr always available
                NSTabViewItem aQRTab = new NSTabViewItem(new NSString(TabView.QR.ToString()));
                aQRTab.Label = Txt.Get("SecretCredentialViewController_QRTab");
                aQRTab.View = _CreateQRTanView();
                aTabView.Add(aQRTab);

                if (PreferedTab == TabView.QR)
                {
                    aTabView.Select(aQRTab.Identifier);
                }
            }

            // No applicable tab means no tab view. _CreateMainView then skips it in both layout
            // passes.
            if (aTabView.Count < 1)
            {
                return null; // no tab view needed
            }

            if (aTabView.Count == 1)
            {
                // A single tab shows its content without a tab strip or border, so the user sees
                // no choice to make.
                aTabView.TabViewType = NSTabViewType.NSNoTabsNoBorder;
            }

            if (aTabView.Count > 1)
            {
                // Selection changes are recorded as the preference only when there is a real
                // choice. A single-tab sheet never changes the stored preference.
                aTabView.DidSelect += TabController_DidSelect;
            }

            return aTabView;
        }

        private NSView CreateBlueToothView()
        {
            // The fixed 400 by 120 is a starting frame. Autoresizing lets it follow the tab view's
            // actual size.
            float fWidth = 400;
            float fHeight = 120;
            float fImageSize = BUTTONHEIGHT;
            float fPadding = 16;

            NSView aView = new NSView()
            {
                Frame = new CGRect(0, 0, fWidth, fHeight),
                AutoresizesSubviews = true,
                AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable
            };

            // centered layout -- we center the label next to the image

            nfloat fY = aView.Frame.Height - fPadding;

            // The 24-point icon is pinned to the top-left, 16 points in from each edge. Example:
            // its y is 120 - 16 - 24 = 80.
            m_aBluetoothImageView = new MultipleImageView();
            m_aBluetoothImageView.Frame = new CGRect(fPadding, fY - fImageSize, fImageSize, fImageSize);
            m_aBluetoothImageView.AutoresizingMask = NSViewResizingMask.MaxXMargin | NSViewResizingMask.MinYMargin;
            aView.AddSubview(m_aBluetoothImageView);

            m_aBluetoothStatusLabel = ElementFactory.CreateHeader(string.Empty, null);
            m_aBluetoothStatusLabel.Alignment = NSTextAlignment.Left;
            // The status label sits to the right of the icon with an 8-point gap and is centred
            // vertically on the icon's middle.
            m_aBluetoothStatusLabel.Frame = new CGRect(fPadding + fImageSize + 8, fY - ((fImageSize / 2) + m_aBluetoothStatusLabel.Frame.Height / 2), fWidth - (2 * fPadding) - fImageSize - 8, m_aBluetoothStatusLabel.Frame.Height);
            m_aBluetoothStatusLabel.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.MinYMargin;
            aView.AddSubview(m_aBluetoothStatusLabel);

            // Moves the cursor below the icon row. Example: 104 - 32 = 72, so the prompt's top
            // edge is at 72.
            fY -= (fImageSize + 8);

            float fLabelWidth = (fWidth - 2 * fPadding);

            m_aBluetoothPromptLabel = ElementFactory.CreateReadOnlyTextView(Txt.Get("SecretCredentialViewController_BluetoothPrompt"), fLabelWidth);
            m_aBluetoothPromptLabel.Frame = new CGRect(fPadding, fY - m_aBluetoothPromptLabel.Frame.Height, fLabelWidth, m_aBluetoothPromptLabel.Frame.Height);
            m_aBluetoothPromptLabel.AutoresizingMask = NSViewResizingMask.WidthSizable;
            aView.AddSubview(m_aBluetoothPromptLabel);
            // The text view lays itself out after it has been added and sized, so its wrapped text
            // fits the 368-point width.
            m_aBluetoothPromptLabel.AdjustLayout();

            return aView;
        }

        private NSView _CreateQRTanView()
        {
            float fWidth = 400;
            float fHeight = 120;

            NSView aView = new NSView()
            {
                Frame = new CGRect(0, 0, fWidth, fHeight),
                AutoresizesSubviews = true,
                AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable
            };

            // The image fills the whole tab content and scales proportionally, so the 400 by 400
            // QR bitmap shrinks to fit the tab's height.
            NSImageView aImageView = new NSImageView(new CGRect(0, 0, fWidth - 0, fHeight - 0));
            aImageView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
            aImageView.ImageScaling = NSImageScale.ProportionallyUpOrDown;
            aView.AddSubview(aImageView);

            // The QR payload comes from the same challenge string and version as the beamer,
            // through CreateBQR.
            string sQRCode = FinChallengeHHDUC.FromString(m_aCredential.ChallengeHHDUC, m_aCredential.VersionHHDUC).CreateBQR();

            aImageView.Image = QRCode.CreateQRImage(sQRCode, new CGSize(400, 400));

            return aView;
        }

        private NSView CreateUSBTanView()
        {
            float fWidth = 400;
            float fHeight = 120;
            float fPadding = 16;

            float fLabelWidth = (fWidth - 2 * fPadding);

            NSView aView = new NSView()
            {
                Frame = new CGRect(0, 0, fWidth, fHeight),
                AutoresizesSubviews = true,
                AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable
            };

            // top down layout

            nfloat fY = aView.Frame.Height - fPadding;

            // Top-down layout: the prompt is laid out first so its wrapped height is known before
            // its frame is placed under the top padding.
            m_aGeneratePromptTextBlock = ElementFactory.CreateReadOnlyTextView(Txt.Get("SecretCredentialViewController_USB_PromptGenerateTan"), fLabelWidth);
            aView.AddSubview(m_aGeneratePromptTextBlock);
            m_aGeneratePromptTextBlock.AdjustLayout();
            m_aGeneratePromptTextBlock.Frame = new CGRect(fPadding, fY - m_aGeneratePromptTextBlock.Frame.Height, fLabelWidth, m_aGeneratePromptTextBlock.Frame.Height);
            m_aGeneratePromptTextBlock.AutoresizingMask = NSViewResizingMask.WidthSizable;

            // The Generate button is placed 8 points below the prompt, at its own natural size.
            fY -= m_aGeneratePromptTextBlock.Frame.Height + 8;

            m_aGenerateButton = ElementFactory.CreateTextButton(Txt.Get("SecretCredentialViewController_USB_ButtonGenerateTan"));
            m_aGenerateButton.Frame = new CGRect(fPadding, fY - m_aGenerateButton.Frame.Height, m_aGenerateButton.Frame.Width, m_aGenerateButton.Frame.Height);
            aView.AddSubview(m_aGenerateButton);
            // The only way this tab starts a USB transfer. The result arrives later through the
            // ChipTanUSB_ handlers.
            m_aGenerateButton.Activated += GenerateButton_Click;

            return aView;
        }

        private void TabController_DidSelect(object obj, NSTabViewItemEventArgs args)
        {
            try
            {
                // Identifiers are the TabView names used when the items were created, so
                // Enum.Parse maps the selection back to the enum. A parse failure is swallowed and
                // leaves the preference unchanged.
                string sIdentifier = args.Item.Identifier.ToString();
                PreferedTab = (TabView)Enum.Parse(typeof(TabView), sIdentifier);
            }
            catch { }
        }

        /// <summary>
        /// The names serve as tab item identifiers, and the integer values are what PreferedTab
        /// stores. Reordering these members would change the meaning of values already saved in
        /// settings.
        /// </summary>
        enum TabView
        {
            ImageTan,
            TanBeamer,
            BlueToothTan,
            USBTan,
            QR
        }

        private NSView _CreateHeaderView(string sLabel)
        {
            NSTextField aHeaderView = ElementFactory.CreateMultiLineLabel(sLabel);
            aHeaderView.Alignment = NSTextAlignment.Center;
            aHeaderView.AutoresizingMask = NSViewResizingMask.WidthSizable;
            // The header spans the window width less both side insets. Its y origin is set later
            // by _CreateMainView.
            aHeaderView.Frame = new CGRect(VMARGIN, 0, m_fWindowWidth - 2 * VMARGIN, BUTTONHEIGHT);
            aHeaderView.Font = NSFont.SystemFontOfSize(20, NSFontWeight.Light);
            aHeaderView.TextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary;

            // A zero height lets the label report the height its wrapped caption needs at the
            // given width. A long caption therefore yields a multi-line header instead of a
            // clipped one.
            CGSize aSize = aHeaderView.SizeThatFits(new CGSize(m_fWindowWidth - 2 * VMARGIN, 0));
            aHeaderView.SetFrameSize(new CGSize(m_fWindowWidth - 2 * VMARGIN, aSize.Height));
            return aHeaderView;
        }

        private void _SelectTab(TabView eTab)
        {
            // Selects by the enum name, the same identifier each tab item was created with.
            m_aControlTabView.Select(new NSString(eTab.ToString()));
        }

        private void _RemoveTab(TabView eTab)
        {
            // The item is looked up by its enum-name identifier and removed only when found.
            nint nItemIndex = m_aControlTabView.IndexOf(new NSString(eTab.ToString()));
            if (nItemIndex >= 0)
            {
                m_aControlTabView.Remove(m_aControlTabView.Item(nItemIndex));
            }

            // Keeps the same rule CreateControlTabView applies: with fewer than two tabs left, the
            // tab strip is hidden.
            if (m_aControlTabView.Items.Length < 2)
            {
                m_aControlTabView.TabViewType = NSTabViewType.NSNoTabsNoBorder;
            }
        }

        private void OnSecretTextFieldChange(object obj, EventArgs args)
        {
            // Re-runs validation as the secret is edited, so OK is enabled only while the current
            // text passes _IsValidSecret.
            _Validate();
        }

        private void FinishButton_Clicked(object obj, EventArgs args)
        {
            _Finish();
        }

        private void CancelButton_Clicked(object obj, EventArgs args)
        {
            // The flag is set before Close, because closing runs OnClose and ends the modal loop,
            // after which callers read Cancelled.
            m_fCancelled = true;
            View.Window.Close();
        }

        private bool _Validate()
        {
            // Without a save checkbox, the secret is not checked and OK stays enabled. The return
            // value of true also lets device finalize handlers finish the sheet.
            if (m_aSaveSecretCheckbox == null)
            {
                m_aOKButton.Enabled = true;
                return true;
            }

            // The result drives both the OK button and, for device finalize events, whether
            // _Finish is called automatically.
            bool fValidSecret = _IsValidSecret(m_aSecretTextField.StringValue, m_aCredential.SecretMaxLength);

            m_aOKButton.Enabled = fValidSecret;
            return fValidSecret;
        }

        private bool _IsValidSecret(string sSecret, int nSecretMaxLength)
        {
            // An empty or null secret is always rejected.
            if (string.IsNullOrEmpty(sSecret))
            {
                return false;
            }

            // A maximum of zero or less means no length limit. Example: with a maximum of 6,
            // "1234567" fails; with a maximum of 0, any non-empty string passes.
            if (sSecret.Length > nSecretMaxLength && nSecretMaxLength > 0)
            {
                return false;
            }

            return true;
        }


        NSView _CreateTanBeamerBackView()
        {
            // Layout: the beamer control sits at y 0 and is 120 high, and the plus and minus
            // buttons sit above it at y 120. Example: a total height of 120 + 24 + 16 = 160, and a
            // width of 500 - 32 = 468 in the beamer window.
            float fViewWidth = m_fWindowWidth - VMARGIN - VMARGIN;
            float fYTanBeamer = 120;
            float fViewHeight = fYTanBeamer + BUTTONHEIGHT + VMARGIN;

            // The stored width from earlier sessions is restored here. The resize handlers below
            // write it back after every click.
            float fWidth = BankingFormSettings.TanBeamerControlWidth;

            m_aTanBeamerBackView = new NSView(new CGRect(0, 0, fViewWidth, fViewHeight));

            m_aTanBeamerControl = new FinTanBeamerControl();
            m_aTanBeamerControl.SetFrameSize(new CGSize(fWidth, fYTanBeamer));
            // The control is centred horizontally. The resize handlers keep it centred by moving
            // its origin half the width change.
            m_aTanBeamerControl.SetFrameOrigin(new CGPoint((m_aTanBeamerBackView.Frame.Width - fWidth) / 2, 0));
            m_aTanBeamerBackView.AddSubview(m_aTanBeamerControl);

            // create the buttons

            m_aMakeBiggerButton = _CreateTextButton("+");
            m_aMakeBiggerButton.WantsLayer = true; // black frame always, even Light
            m_aMakeBiggerButton.IgnoresMultiClick = false; // want to be able to press - many many times very fast
            m_aMakeBiggerButton.SetFrameSize(new CGSize(40, BUTTONHEIGHT));
            m_aMakeBiggerButton.SetFrameOrigin(new CGPoint(fViewWidth - m_aMakeBiggerButton.Frame.Width, fYTanBeamer));
            m_aMakeBiggerButton.AutoresizingMask = NSViewResizingMask.MinXMargin;
            m_aTanBeamerBackView.AddSubview(m_aMakeBiggerButton);

            m_aMakeSmallerButton = _CreateTextButton("-");
            m_aMakeSmallerButton.IgnoresMultiClick = false; // want to be able to press - many many times very fast
            m_aMakeSmallerButton.SetFrameSize(new CGSize(40, BUTTONHEIGHT));
            // The minus button sits to the left of the plus button and overlaps it by 4 points.
            m_aMakeSmallerButton.SetFrameOrigin(new CGPoint(m_aMakeBiggerButton.Frame.X - m_aMakeSmallerButton.Frame.Width + 4, fYTanBeamer));
            m_aMakeSmallerButton.AutoresizingMask = NSViewResizingMask.MinXMargin;
            m_aTanBeamerBackView.AddSubview(m_aMakeSmallerButton);

            m_aMakeBiggerButton.Activated += (a,e) => 
            {
                const float fDeltaWidth = 10;
                // Grows the control by 10 and moves it left by 5, so it stays centred.
                m_aTanBeamerControl.SetFrameSize(new CGSize(m_aTanBeamerControl.Frame.Width + fDeltaWidth, m_aTanBeamerControl.Frame.Height));
                m_aTanBeamerControl.SetFrameOrigin(new CGPoint(m_aTanBeamerControl.Frame.X - fDeltaWidth / 2, m_aTanBeamerControl.Frame.Y));

                // This checks the next step rather than the current size. Example: with a back
                // width of 468, a control grown to 460 would reach 470, so plus is disabled at
                // 460.
                if (m_aTanBeamerControl.Frame.Width + fDeltaWidth >= m_aTanBeamerBackView.Frame.Width)
                {
                    m_aMakeBiggerButton.Enabled = false;
                }

                BankingFormSettings.TanBeamerControlWidth = (int)m_aTanBeamerControl.Frame.Width;

                m_aMakeSmallerButton.Enabled = true;
            };

            m_aMakeSmallerButton.Activated += (a, e) =>
            {
                const float fDeltaWidth = -10;
                // Shrinks the control by 10 and moves it right by 5, so it stays centred.
                m_aTanBeamerControl.SetFrameSize(new CGSize(m_aTanBeamerControl.Frame.Width + fDeltaWidth, m_aTanBeamerControl.Frame.Height));
                m_aTanBeamerControl.SetFrameOrigin(new CGPoint(m_aTanBeamerControl.Frame.X - fDeltaWidth / 2, m_aTanBeamerControl.Frame.Y));

                // Minus is disabled once the width minus 10 is at most 30. Example: shrinking from
                // 50 to 40 gives 40 - 10 = 30, so 40 is the smallest width reached.
                if (m_aTanBeamerControl.Frame.Width - System.Math.Abs(fDeltaWidth)  <= System.Math.Abs(3 * fDeltaWidth))
                {
                    m_aMakeSmallerButton.Enabled = false;
                }

                BankingFormSettings.TanBeamerControlWidth = (int)m_aTanBeamerControl.Frame.Width;

                m_aMakeBiggerButton.Enabled = true;
            };

            // The challenge is stored on the control even when it is not started. The USB Generate
            // button reads it from here.
            m_aTanBeamerControl.ChallengeHHDUC = FinChallengeHHDUC.FromString(m_aCredential.ChallengeHHDUC, m_aCredential.VersionHHDUC);

            if (m_aCredential.ChallengeHHDUC != null && ! m_aTanBeamerControl.Hidden)
            {
                m_aTanBeamerControl.Start();
            }

            return m_aTanBeamerBackView;
        }

        NSImageView _CredentialTanImageView()
        {
            // The matrix challenge bytes are decoded as an image. The image view's frame takes the
            // image's own size, and the tab lays it out from there.
            NSImage aTanImage = new NSImage(NSData.FromArray(m_aCredential.ChallengeMatrixCode));

            return new NSImageView()
            {
                ImageScaling = NSImageScale.ProportionallyUpOrDown,
                Image = aTanImage,
                Frame = new CGRect(new CGPoint(0, 0), aTanImage.Size)
            };
        }

        NSView _CreateBottomToolBar(nfloat fWidth, bool fOKButtonOnly)
        {
            NSView aBottomToolBar = new NSView();
            aBottomToolBar.Frame = new CGRect(0, 0, fWidth, TOOLBARHEIGHT);

            m_aOKButton = _CreateTextButton(Txt.Get("OK"));
            m_aOKButton.WantsLayer = true; // black frame always, even Light
            // The OK button is right-aligned with a 16-point margin and centred vertically in the
            // 48-point toolbar. Example: a 24-high button gets y = 12.
            m_aOKButton.Frame = new CGRect(fWidth - m_aOKButton.Frame.Width - HMARGIN, (TOOLBARHEIGHT - m_aOKButton.Frame.Height) / 2, m_aOKButton.Frame.Width, m_aOKButton.Frame.Height);
            m_aOKButton.Activated += FinishButton_Clicked;
            aBottomToolBar.AddSubview(m_aOKButton);

            // Return triggers OK. That goes through FinishButton_Clicked to _Finish even when the
            // button is disabled by _Validate only if AppKit allows it, so enabling state matters
            // here.
            m_aOKButton.KeyEquivalent = "\r";

            if (!fOKButtonOnly)
            {
                m_aCancelButton = _CreateTextButton(Txt.Get("Cancel"));
                m_aCancelButton.WantsLayer = true; // black frame always, even Light
                // Cancel is placed to the left of OK, offset from OK's left edge by OK's width.
                m_aCancelButton.Frame = new CGRect(m_aOKButton.Frame.Left - m_aOKButton.Frame.Width, (TOOLBARHEIGHT - m_aCancelButton.Frame.Height) / 2, m_aCancelButton.Frame.Width, m_aCancelButton.Frame.Height);
                m_aCancelButton.Activated += CancelButton_Clicked;
                aBottomToolBar.AddSubview(m_aCancelButton);
            }

            return aBottomToolBar;
        }

        NSButton _CreateTextButton(string sTitle)
        {
            return ElementFactory.CreateTextButton(sTitle);
        }

        private void _Finish()
        {
            // Values are copied back only when a secret field exists. Otherwise the credential is
            // left untouched and the sheet just closes as confirmed.
            if (m_aSecretTextField != null)
            {
                m_aCredential.SecretValue = m_aSecretTextField.StringValue;
                // The user name is written only when the credential marks it editable, so a
                // read-only name is never replaced by the text box.
                if (m_aCredential.Flags.HasFlag(AuthCredentialFlags.EditableUsername) && m_aUserTextBox != null)
                {
                    m_aCredential.UserNameValue = m_aUserTextBox.StringValue;
                }
                if ((m_aCredential.Flags & AuthCredentialFlags.SaveSecretOption) != 0)
                {
                    // The save choice is recorded only when the credential offers that option. It
                    // is read from the checkbox's On state.
                    m_aCredential.SaveSecretValue = m_aSaveSecretCheckbox.State == NSCellStateValue.On;
                }
            }

            m_fCancelled = false;

            // Closing the window triggers OnClose, which releases devices and ends the modal loop
            // in Run.
            View.Window.Close();
        }

        private void OnClose(object sender, EventArgs e)
        {
            // The beamer is stopped only if it is running. The beamer control is null when no
            // beamer tab was built.
            if (m_aTanBeamerControl != null && m_aTanBeamerControl.IsRunning)
            {
                m_aTanBeamerControl.Stop();
            }

            // Handlers are detached before the USB device is disposed, so events raised during
            // disposal no longer reach this controller.
            _UnInstallUSB();

            if (m_aChipTanUSB != null)
            {
                m_aChipTanUSB.Dispose();
                m_aChipTanUSB = null;
            }

            // Likewise, the HHD handlers are detached before the Bluetooth transfer is aborted and
            // the reference dropped.
            _UninstallHHD();

            if (m_aHHD != null)
            {
                m_aHHD.AbortHHDUC();
                m_aHHD = null;
            }

            // Ends the RunModalForWindow loop started in Run, so Run can end the sheet and return
            // to its caller.
            NSApplication.SharedApplication.StopModal();

            if (WillClose != null)
            {
                WillClose(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Blocks until the sheet closes. Afterwards, the caller reads Cancelled and Credential
        /// from the controller.
        /// </summary>
        public static void Run(SecretCredentialViewController aSheet, NSWindow aParentWindow )
        {
            NSApplication aApp = NSApplication.SharedApplication;

            // The window takes the view's final size, which init may have shrunk below 610.
            NSWindow aSheetWindow = new NSWindow(new CGRect(0, 0, aSheet.View.Frame.Width, aSheet.View.Frame.Height), NSWindowStyle.Titled, NSBackingStore.Buffered, false);

            // note that sheets don't normally use Appearance, just inherit


            if (MacVersion.IsMojaveOrHigher())
            {
                // Mojave appearance is not inherited, so we set it
                aSheetWindow.Appearance = AppThemeImplBase<NSColor>.Singleton.IsLightTheme ? NSAppearance.GetAppearance(NSAppearance.NameAqua) : NSAppearance.GetAppearance(NSAppearance.NameVibrantDark);
            }
            else
            {
                // pre Mojave, we have to inherit to get the vibrant course appearance
                if (! AppThemeImplBase<NSColor>.Singleton.IsLightTheme)
                {
                    aSheetWindow.Appearance = NSAppearance.GetAppearance(NSAppearance.NameVibrantDark);
                }
            }

            // Setting the content view controller puts the view in this window, which
            // ViewDidAppear needs in order to hook WillClose and set focus.
            aSheetWindow.ContentViewController = aSheet;

            // BeginSheet attaches the window to the parent, and RunModalForWindow then blocks
            // until OnClose calls StopModal. Only after that are the sheet ended and the window
            // ordered out.
            aApp.BeginSheet(aSheetWindow, aParentWindow);
            aApp.RunModalForWindow(aSheetWindow);
            aApp.EndSheet(aSheetWindow);
            aSheetWindow.OrderOut(aSheet);
        }

        // Chip TAN USB support

        void GenerateButton_Click(object sender, EventArgs e)
        {
           // The USB object is null when the device is unsupported or the credential has no
           // chipTAN challenge. In that case a click does nothing.
           if (m_aChipTanUSB != null)
            {
                try
                {
                    // Sends the challenge held by the beamer control, which is always set when the
                    // USB tab exists.
                    FinHHDError eError = m_aChipTanUSB.TransmitHHDUC(m_aTanBeamerControl.ChallengeHHDUC);
                    if (eError == FinHHDError.None)
                    {
                        // The button stays disabled until the device reports an error, which
                        // resets it in ChipTanUSB_ReceiveError.
                        m_aGenerateButton.Enabled = false;
                        m_aGeneratePromptTextBlock.Value = Txt.Get("SecretCredentialViewController_USB_PromptGeneratingTan");
                    }
                    else
                    {
                        // A non-None error code is shown as text, and the button stays enabled so
                        // the user can retry.
                        MsgBox.ShowError(FinHHD.GetErrorText(eError, 0));
                    }
                }
                catch (Exception aException)
                {
                    // Exceptions from the transfer are shown to the user rather than propagated
                    // into the AppKit event handler.
                    MsgBox.ShowError(aException.Message);
                }
            }
        }

        private void ChipTanUSB_ReceiveTAN(object sender, FinHHDTanEventArgs e)
        {
            // Device events may come from another thread, so UI work is posted to the main thread.
            base.InvokeOnMainThread(() => {
                if (m_aSecretTextField != null)
                {
                    // A null TAN clears the field. Finalizing with true is answered by
                    // ReceiveFinalize, whose handler validates and finishes the sheet.
                    m_aSecretTextField.StringValue = e.Tan == null ? string.Empty : e.Tan;
                    if (m_aChipTanUSB != null)
                    {
                        m_aChipTanUSB.FinalizeHHDUC(true);
                    }
                }
            });
        }

        private void ChipTanUSB_ReceiveFinalize(object sender, FinHHDFinalizeEventArgs e)
        {
            base.InvokeOnMainThread(() => {
                // The sheet finishes only if the received secret passes _Validate. Otherwise it
                // stays open with OK disabled and the value visible.
                if ( _Validate())
                {
                    _Finish();
                }
            });
        }

        /// <summary>
        /// This restores the generate button and its prompt, so the user can try again after an
        /// error. Like the other device events, it can arrive off the main thread.
        /// </summary>
        private void ChipTanUSB_ReceiveError(object sender, FinHHDErrorEventArgs e)
        {
            base.InvokeOnMainThread(() => {
                MsgBox.ShowError(e.ErrorText);

                // Re-enables Generate and restores the original prompt, undoing what
                // GenerateButton_Click set on a successful send.
                m_aGenerateButton.Enabled = true;
                m_aGeneratePromptTextBlock.Value = Txt.Get("SecretCredentialViewController_USB_PromptGenerateTan");
            });
        }

        void _InstallUSB()
        {
            // Attaches the three USB events. _UnInstallUSB must remove exactly the same set before
            // the device is disposed.
            if (m_aChipTanUSB != null)
            {
                m_aChipTanUSB.ReceiveTAN += ChipTanUSB_ReceiveTAN;
                m_aChipTanUSB.ReceiveFinalize += ChipTanUSB_ReceiveFinalize;
                m_aChipTanUSB.ReceiveError += ChipTanUSB_ReceiveError;
            }
        }

        void _UnInstallUSB()
        {
            if (m_aChipTanUSB != null)
            {
                m_aChipTanUSB.ReceiveTAN -= ChipTanUSB_ReceiveTAN;
                m_aChipTanUSB.ReceiveFinalize -= ChipTanUSB_ReceiveFinalize;
                m_aChipTanUSB.ReceiveError -= ChipTanUSB_ReceiveError;
            }
        }

        void _InstallHHD()
        {
            // m_aHHD is non-null only when Bluetooth was present at construction, so this is a
            // no-op otherwise.
            if (m_aHHD != null)
            {
                m_aHHD.BluetoothStateChanged += HHD_BluetoothStateChanged;
                m_aHHD.ReceiveTAN += HHD_ReceiveTAN;
                m_aHHD.ReceiveFinalize += HHD_ReceiveFinalize;
            }
        }

        void _UninstallHHD()
        {
            if (m_aHHD != null)
            {
                m_aHHD.BluetoothStateChanged -= HHD_BluetoothStateChanged;
                m_aHHD.ReceiveTAN -= HHD_ReceiveTAN;
                m_aHHD.ReceiveFinalize -= HHD_ReceiveFinalize;
            }
        }

        void HHD_BluetoothStateChanged(object sender, EventArgs e)
        {
            base.InvokeOnMainThread(() => 
            {
                // The icon view exists only when the Bluetooth tab was built. State changes before
                // or without it are ignored.
                if (m_aBluetoothImageView != null)
                {
                    _UpdateBluetoothIcon();
                }
            });
        }

        void HHD_ReceiveTAN(object sender, HHDTanEventArgs e)
        {
            base.InvokeOnMainThread(() => {
                if (m_aSecretTextField != null)
                {
                    m_aSecretTextField.StringValue = e.Tan == null ? string.Empty : e.Tan;
                    // m_aHHD is not null-checked here because these handlers are attached only
                    // when m_aHHD was set. They are removed in OnClose before m_aHHD is cleared.
                    m_aHHD.FinalizeHHDUC(true);
                }
            });
        }

        void HHD_ReceiveFinalize(object sender, EventArgs e)
        {
            base.InvokeOnMainThread(() =>
            {
                // Same rule as the USB path: the sheet finishes only if the received secret passes
                // _Validate.
                if (_Validate())
                {
                    _Finish();
                }
            });
        }

        void _UpdateBluetoothIcon()
        {
            if (m_aBluetoothStatusLabel != null)
            {
                // A missing device or missing text yields an empty label rather than a null
                // StringValue.
                string sBluetoothStateText = m_aHHD == null ? null : m_aHHD.BluetoothStateText;
                m_aBluetoothStatusLabel.StringValue = sBluetoothStateText == null ? string.Empty : sBluetoothStateText;
            }

            if (m_aBluetoothImageView != null)
            {
                // Without a device, the state is treated as Unknown, which shows the off icon.
                HHDHostState eState = m_aHHD == null ? HHDHostState.Unknown : m_aHHD.BluetoothState;

                try
                {
                    switch (eState)
                    {
                        case HHDHostState.Unknown:
                        case HHDHostState.PoweredOff:
                            m_aBluetoothImageView.SetImages(new NSImage[] { BankingFormImages.BluetoothOff });
                            break;
                        case HHDHostState.Scanning:
                            // Scanning supplies two images and calls Start on the image view. The
                            // other states supply a single image.
                            m_aBluetoothImageView.SetImages(new NSImage[] { BankingFormImages.BluetoothScan, BankingFormImages.Bluetooth });
                            m_aBluetoothImageView.Start();
                            break;
                        case HHDHostState.Disconnected:
                            m_aBluetoothImageView.SetImages(new NSImage[] { BankingFormImages.Bluetooth });
                            break;
                        case HHDHostState.Connected:
                            m_aBluetoothImageView.SetImages(new NSImage[] { BankingFormImages.BluetoothConnected });
                            // A connection switches to the Bluetooth tab, overriding whichever tab
                            // the user or the stored preference had selected.
                            _SelectTab(TabView.BlueToothTan);
                            break;
                    }
                }
                catch (Exception aException)
                {
                    // Icon failures are logged and do not interrupt the device event or sheet
                    // construction.
                    App.Singleton.Logging.Message(aException.ToString());
                }
            }
        }

        TabView PreferedTab
        {
            get
            {
                // The default applies when nothing else is chosen. The stored integer is cast
                // directly, so for example a stored 3 yields USBTan. A value outside the enum
                // matches no tab, and no preference selection happens.
                TabView eTabView = TabView.TanBeamer;
                int nPrefTab = BankingFormSettings.SecretCredentialPrefTab;

                try
                {
                    eTabView = (TabView)nPrefTab;
                }
                catch { }

                return eTabView;
            }
            set
            {
                // Stores the enum's integer value, which is why the member order of TabView must
                // stay stable.
                BankingFormSettings.SecretCredentialPrefTab = (int) value;
            }
        }
    }
}
