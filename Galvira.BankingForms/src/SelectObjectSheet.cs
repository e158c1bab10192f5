/*
 * Builds and runs a sheet that asks the user to pick one object from an array by radio button,
 * under a heading and a prompt. The constructor creates the labels, one radio button per object
 * and an OK/Cancel bar, chained from top to bottom by Auto Layout constraints. Run wraps the
 * controller in a titled window and begins it as a sheet on a parent window. OK and Cancel record
 * m_fCancelled and end the sheet, whose completion calls OnEnded to raise WillClose and hide the
 * window. Callers then read Cancelled and GetSelectedObject.
 */
using AppKit;
using Galvira.Mac;
using CoreGraphics;
using Foundation;
using System;
using System.Collections.Generic;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	public class SelectObjectSheet : NSViewController
	{
		const float BUTTONWIDTH = 100.0f;
		const float BUTTONHEIGHT = 40.0f;
		const float PADDING = 8.0f;
		const float PADDINGTOP = 16.0f;
		const float MARGIN = 16.0f;
		const float SMALLICON = 30.0f;
		const float HEIGHTTITLE = 24.0f;
		const float WIDTHPANEL = 400.0f;
		const float HEIGHTHEADER = 24.0f;
		const float CHECKBOXHEIGHT = 24;
		const float TOOLBARHEIGHT = 48;

		NSTextField m_aLabelTitle;
		NSTextField m_aLabelReason;
		NSView m_aToolBar;
		NSButton m_aOKButton;
		bool m_fCancelled;
		List<NSButton> m_vListButtons = new List<NSButton>();
		/// <summary>
		/// Objects behind the radio buttons; each button's Tag is its index here.
		/// </summary>
		object[] m_vObjects;

		/// <summary>
		/// Raised both by OnEnded and by OnClose.
		/// </summary>
		internal event EventHandler WillClose;

		/// <summary>
		/// vObjects must not be null, because its Length is read unguarded, and each element's
		/// ToString becomes a button title.
		/// </summary>
		public SelectObjectSheet(string sHeading, string sPrompt, object[] vObjects)
		{
			m_vObjects = vObjects;

			// 368 is the 400-point panel minus two 16-point margins.
			nfloat fTextWidth = 368;
			nfloat fTextHeight = Forms.Elements.TextView.HeightOfText(sPrompt, fTextWidth, null);
			// These frame positions only seed the initial layout. Every view here has
			// TranslatesAutoresizingMaskIntoConstraints turned off, so the constraints added below
			// decide the final placement.
			nfloat fReasonY = 64 + HEIGHTHEADER * vObjects.Length;
			nfloat fTitleY = 56 + fTextHeight + PADDING + (HEIGHTHEADER * vObjects.Length);
			nfloat fViewWidth = WIDTHPANEL;
			// The initial height covers only the text and the toolbar; the bottom constraint added
			// last ties the height to the whole stacked content.
			nfloat fViewHeight = fTextHeight + 24 + TOOLBARHEIGHT + PADDINGTOP + 24;

			View = new NSView();
			View.TranslatesAutoresizingMaskIntoConstraints = false;
			View.SetFrameSize(new CGSize(fViewWidth, fViewHeight));
			View.AddConstraint(NSLayoutConstraint.Create(View, NSLayoutAttribute.Width, NSLayoutRelation.Equal, 0, fViewWidth));

			m_aLabelTitle = new NSTextField(new CGRect(MARGIN, fTitleY, fTextWidth, HEIGHTTITLE));
			m_aLabelTitle.Selectable = false;
			m_aLabelTitle.Bordered = false;
			m_aLabelTitle.Font = NSFont.SystemFontOfSize (20, NSFontWeight.Light);
			m_aLabelTitle.TextColor = AppBase.AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary;
			m_aLabelTitle.BackgroundColor = NSColor.Clear;
			m_aLabelTitle.Alignment = NSTextAlignment.Center;
			m_aLabelTitle.StringValue = sHeading ?? string.Empty;
			m_aLabelTitle.TranslatesAutoresizingMaskIntoConstraints = false;
			View.AddSubview(m_aLabelTitle);

			m_aLabelReason = new NSTextField(new CGRect(MARGIN, fReasonY, fTextWidth, fTextHeight));
			m_aLabelReason.Selectable = false;
			m_aLabelReason.Bordered = false;
			m_aLabelReason.BackgroundColor = NSColor.Clear;
			m_aLabelReason.TextColor = AppBase.AppThemeImplBase<NSColor>.Singleton.ShinyColorTextSecondary;
			m_aLabelReason.Alignment = NSTextAlignment.Left;
			m_aLabelReason.StringValue = sPrompt ?? string.Empty;
			m_aLabelReason.TranslatesAutoresizingMaskIntoConstraints = false;
			View.AddSubview(m_aLabelReason);

			View.AddConstraint(NSLayoutConstraint.Create(m_aLabelTitle, NSLayoutAttribute.Top, NSLayoutRelation.Equal, View, NSLayoutAttribute.Top, 1, PADDINGTOP));
			View.AddConstraint(NSLayoutConstraint.Create(m_aLabelTitle, NSLayoutAttribute.Left, NSLayoutRelation.Equal, View, NSLayoutAttribute.Left, 1, 24));
			View.AddConstraint(NSLayoutConstraint.Create(m_aLabelTitle, NSLayoutAttribute.Right, NSLayoutRelation.Equal, View, NSLayoutAttribute.Right, 1, -24));

			View.AddConstraint(NSLayoutConstraint.Create(m_aLabelReason, NSLayoutAttribute.Top, NSLayoutRelation.Equal, m_aLabelTitle, NSLayoutAttribute.Bottom, 1, MARGIN));
			View.AddConstraint(NSLayoutConstraint.Create(m_aLabelReason, NSLayoutAttribute.Left, NSLayoutRelation.Equal, View, NSLayoutAttribute.Left, 1, 24));
			View.AddConstraint(NSLayoutConstraint.Create(m_aLabelReason, NSLayoutAttribute.Right, NSLayoutRelation.Equal, View, NSLayoutAttribute.Right, 1, -24));

			// Each new button is pinned below the previous view, so title, prompt, buttons and
			// toolbar form one vertical chain.
			NSView aPreceding = m_aLabelReason;

			for (int i = 0; i < vObjects.Length; i++)
			{
				NSButton aButton = new NSButton();
				aButton.SetBoundsSize(new CGSize(fTextWidth, 9999));
				aButton.SetButtonType(NSButtonType.Radio);
				aButton.FocusRingType = NSFocusRingType.Exterior;
				aButton.TranslatesAutoresizingMaskIntoConstraints = false;
				aButton.SetContentCompressionResistancePriority(2000f, NSLayoutConstraintOrientation.Horizontal);
				aButton.SetContentHuggingPriorityForOrientation(2000f, NSLayoutConstraintOrientation.Horizontal);
				// Word wrapping lets long ToString text break across lines within the fixed
				// 368-point button width.
				NSMutableParagraphStyle  aStyle = new NSMutableParagraphStyle();
				aStyle.LineBreakMode = NSLineBreakMode.ByWordWrapping;
				List<NSObject> aValues = new List<NSObject>();
				aValues.Add(aStyle);
				List<NSObject> aKeys = new List<NSObject>();
				aKeys.Add(NSStringAttributeKey.ParagraphStyle);
				NSDictionary aOptions = NSDictionary.FromObjectsAndKeys(aValues.ToArray(), aKeys.ToArray());
				aButton.AttributedTitle = new NSAttributedString(vObjects[i].ToString(), aOptions);
				aButton.Activated += RadioButton_Selected;
				// GetSelectedObject uses the Tag to map the button back to its object.
				aButton.Tag = i;
				m_vListButtons.Add(aButton);

				View.AddSubview(aButton);
				View.AddConstraint(NSLayoutConstraint.Create(aButton, NSLayoutAttribute.Width, NSLayoutRelation.Equal, 0, fTextWidth));
				View.AddConstraint(NSLayoutConstraint.Create(aButton, NSLayoutAttribute.Top, NSLayoutRelation.Equal, aPreceding, NSLayoutAttribute.Bottom, 1, MARGIN));
				View.AddConstraint(NSLayoutConstraint.Create(aButton, NSLayoutAttribute.Left, NSLayoutRelation.Equal, View, NSLayoutAttribute.Left, 1, MARGIN));
				View.AddConstraint(NSLayoutConstraint.Create(aButton, NSLayoutAttribute.Right, NSLayoutRelation.Equal, View, NSLayoutAttribute.Right, 1, -MARGIN));
				aPreceding = aButton;

				// Select 1st by default
				if (i == 0)
					aButton.State = NSCellStateValue.On;
			}

			m_aToolBar = CreateBottomToolBar(View.Frame.Width);
			m_aToolBar.TranslatesAutoresizingMaskIntoConstraints = false;
			View.AddSubview(m_aToolBar);

			View.AddConstraint(NSLayoutConstraint.Create(m_aToolBar, NSLayoutAttribute.Height, NSLayoutRelation.Equal, 0, TOOLBARHEIGHT));
			// With no objects, the toolbar attaches directly below the prompt.
			View.AddConstraint(NSLayoutConstraint.Create(m_aToolBar, NSLayoutAttribute.Top, NSLayoutRelation.Equal, aPreceding, NSLayoutAttribute.Bottom, 1, 0));
			View.AddConstraint(NSLayoutConstraint.Create(m_aToolBar, NSLayoutAttribute.Left, NSLayoutRelation.Equal, View, NSLayoutAttribute.Left, 1, MARGIN));
			View.AddConstraint(NSLayoutConstraint.Create(m_aToolBar, NSLayoutAttribute.Right, NSLayoutRelation.Equal, View, NSLayoutAttribute.Right, 1, -MARGIN));
			// Pinning the view's bottom to the toolbar makes the view as tall as the whole chain.
			View.AddConstraint(NSLayoutConstraint.Create(View, NSLayoutAttribute.Bottom, NSLayoutRelation.Equal, m_aToolBar, NSLayoutAttribute.Bottom, 1, 0));
		}

		public override void ViewDidAppear()
		{
			base.ViewDidAppear();

			if (View != null)
			{
				// If the window closes by other means, OnClose still raises WillClose and ends the
				// sheet.
				View.Window.WillClose += new EventHandler(OnClose);
				View.Window.BecomeKeyWindow();
				View.Window.OrderFrontRegardless();
				View.Window.SetContentSize(new CGSize(View.Frame.Width, View.Frame.Height));
			}
		}

		void RadioButton_Selected(object obj, EventArgs args)
		{
		}

		NSView CreateBottomToolBar(nfloat fWidth)
		{
			NSView aBar = new NSView();
			aBar.Frame = new CGRect(0, 0, fWidth, TOOLBARHEIGHT);
			aBar.TranslatesAutoresizingMaskIntoConstraints = false;

			m_aOKButton = _CreateTextButton(Txt.Get("OK"));
			m_aOKButton.Activated += new EventHandler(OnOk);
			// Pressing Return activates OK through this key equivalent.
			m_aOKButton.KeyEquivalent = "\r";
			m_aOKButton.TranslatesAutoresizingMaskIntoConstraints = false;
			aBar.AddSubview(m_aOKButton);

			NSButton aCancelButton = _CreateTextButton(Txt.Get("Cancel"));
			aCancelButton.Activated += new EventHandler(OnCancel);
			aCancelButton.TranslatesAutoresizingMaskIntoConstraints = false;
			aBar.AddSubview(aCancelButton);

			// OK sits at the right edge with Cancel to its left, and each keeps the width the
			// factory gave its frame.
			aBar.AddConstraint(NSLayoutConstraint.Create(m_aOKButton, NSLayoutAttribute.Width, NSLayoutRelation.Equal, 0, m_aOKButton.Frame.Width));
			aBar.AddConstraint(NSLayoutConstraint.Create(m_aOKButton, NSLayoutAttribute.CenterY, NSLayoutRelation.Equal, aBar, NSLayoutAttribute.CenterY, 1, 0));
			aBar.AddConstraint(NSLayoutConstraint.Create(m_aOKButton, NSLayoutAttribute.Right, NSLayoutRelation.Equal, aBar, NSLayoutAttribute.Right, 1, -MARGIN));

			aBar.AddConstraint(NSLayoutConstraint.Create(aCancelButton, NSLayoutAttribute.Width, NSLayoutRelation.Equal, 0, aCancelButton.Frame.Width));
			aBar.AddConstraint(NSLayoutConstraint.Create(aCancelButton, NSLayoutAttribute.CenterY, NSLayoutRelation.Equal, aBar, NSLayoutAttribute.CenterY, 1, 0));
			aBar.AddConstraint(NSLayoutConstraint.Create(aCancelButton, NSLayoutAttribute.Right, NSLayoutRelation.Equal, m_aOKButton, NSLayoutAttribute.Left, 1, -MARGIN));

			return aBar;
		}

		NSButton _CreateTextButton(string sTitle)
		{
			return Galvira.Forms.ElementFactory.CreateTextButton(sTitle);
		}

		public object GetSelectedObject()
		{
			// -1 means no selection.
			nint nSelectedIndex = -1;

			// If several buttons are on, the last one in list order wins; with none on, or with no
			// objects, the result is null.
			foreach (NSButton aButton in m_vListButtons)
			{
				if (aButton.State == NSCellStateValue.On)
				{
					nSelectedIndex = aButton.Tag;
				}
			}

			if (nSelectedIndex < 0)
			{
				return null;
			}

			return m_vObjects[nSelectedIndex];
		}

		/// <summary>
		/// Completion path of the sheet begun in Run: EndSheet from OK, Cancel or OnClose leads
		/// here. OrderOut then hides the sheet window, which ending the sheet alone does not do.
		/// </summary>
		public void OnEnded()
		{
			if (WillClose != null)
				WillClose(this, EventArgs.Empty);

			View.Window.OrderOut(this);
		}

		/// <summary>
		/// Call this after construction: the window is sized from the controller's View frame, so
		/// the constructor's layout must already exist.
		/// </summary>
		public static void Run(SelectObjectSheet aSheet, NSWindow aParentWindow)
		{
			// Get reference to global NSApplication object
			NSApplication aApp = NSApplication.SharedApplication;

			NSWindow aWindow = new NSWindow(new CGRect(0, 0, aSheet.View.Frame.Width, aSheet.View.Frame.Height), NSWindowStyle.Titled, NSBackingStore.Buffered, false);
			// From Mojave on, the appearance is always set to match the theme; earlier systems
			// change it only for the dark theme and otherwise keep the default.
			if (MacVersion.IsMojaveOrHigher())
			{
				aWindow.Appearance = AppBase.AppThemeImplBase<NSColor>.Singleton.IsLightTheme ? NSAppearance.GetAppearance(NSAppearance.NameAqua) : NSAppearance.GetAppearance(NSAppearance.NameVibrantDark);
			}
			else if (!AppBase.AppThemeImplBase<NSColor>.Singleton.IsLightTheme)
			{
				aWindow.Appearance = NSAppearance.GetAppearance(NSAppearance.NameVibrantDark);
			}

			aWindow.ContentViewController = aSheet;
		
			// The delegate runs once the sheet is ended through EndSheet.
			aApp.BeginSheet(aWindow, aParentWindow, delegate() 
			{
				aSheet.OnEnded();
			});
		}

		void OnClose(object sender, EventArgs e)
		{
			if (WillClose != null)
				WillClose(this, EventArgs.Empty);

			NSApplication.SharedApplication.EndSheet(View.Window);
		}

		void OnCancel(object obj, EventArgs args)
		{
			// Only OK and Cancel write this flag, so closing through OnClose leaves its last
			// value, which is false if neither button ran.
			m_fCancelled = true;
			NSApplication.SharedApplication.EndSheet(View.Window);
		}

		void OnOk(object obj, EventArgs args)
		{
			m_fCancelled = false;
			NSApplication.SharedApplication.EndSheet(View.Window);
		}

		internal bool Cancelled
		{
			get
			{
				return m_fCancelled;
			}
		}
	}
}
