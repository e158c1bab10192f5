// Stand-in for Apple's AppKit (macOS only): windows, sheets, alerts, menus and the application
// with its run loop. Where a window, sheet or alert opens or closes, one line with its title goes to
// standard output: that is what a person sees of the program here.
using System;
using System.Collections.Generic;
using System.Linq;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	[Flags]
	public enum NSWindowStyle : ulong { Borderless = 0, Titled = 1, Closable = 2, Miniaturizable = 4, Resizable = 8, Utility = 16 }
	public enum NSBackingStore : ulong { Buffered = 2 }
	public enum NSWindowOrderingMode : long { Above = 1 }

	public enum NSModalResponse : long { Abort = -1001, Cancel = 0, OK = 1, Stop = -1000 }

	public class NSWindow : NSResponder
	{
		NSView m_aContentView;
		NSViewController m_aContentViewController;
		string m_sTitle = string.Empty;
		readonly List<NSWindow> m_vChildWindows = new List<NSWindow>();

		public NSWindow()
		{
			ContentView = new NSView();
		}

		public NSWindow(CGRect tContentRect, NSWindowStyle nStyle, NSBackingStore nBacking, bool fDefer)
		{
			Frame = tContentRect;
			StyleMask = nStyle;
			ContentView = new NSView(new CGRect(CGPoint.Empty, tContentRect.Size));
		}

		public event EventHandler WillClose;
		public event EventHandler DidResize;

		public string Title
		{
			get => m_sTitle;
			set => m_sTitle = value ?? string.Empty;
		}

		public CGRect Frame { get; set; }
		public NSWindowStyle StyleMask { get; set; }
		public NSAppearance Appearance { get; set; }
		public CGSize MinSize { get; set; }
		public CGSize MaxSize { get; set; }
		public bool IsVisible { get; private set; }
		public bool IsSheet { get; internal set; }
		public NSWindow AttachedSheet { get; internal set; }
		public NSWindow SheetParent { get; internal set; }
		public NSResponder FirstResponder { get; private set; }
		internal Action<nint> SheetHandler;

		public NSView ContentView
		{
			get => m_aContentView;
			set
			{
				if (m_aContentView != null)
				{
					m_aContentView.m_aWindow = null;
				}
				m_aContentView = value;
				if (value != null)
				{
					value.m_aWindow = this;
					value.NextResponder = this;
				}
			}
		}

		public NSViewController ContentViewController
		{
			get => m_aContentViewController;
			set
			{
				m_aContentViewController = value;
				ContentView = value?.View;
				if (value?.View != null)
				{
					SetContentSize(value.View.Frame.Size);
				}
			}
		}

		/// <summary>The name a person reads for the window: its title, else its controller's title or class.</summary>
		internal string Caption
		{
			get
			{
				if (!string.IsNullOrEmpty(m_sTitle))
				{
					return m_sTitle;
				}
				return m_aContentViewController?.Title ?? m_aContentViewController?.GetType().Name ?? GetType().Name;
			}
		}

		public void SetContentSize(CGSize tSize)
		{
			Frame = new CGRect(Frame.Location, tSize);
			if (m_aContentView != null)
			{
				m_aContentView.SetFrameSize(tSize);
			}
			DidResize?.Invoke(this, EventArgs.Empty);
		}

		public void SetFrameOrigin(CGPoint tPoint)
		{
			Frame = new CGRect(tPoint, Frame.Size);
		}

		public CGRect ConvertRectFromScreen(CGRect tRect) => new CGRect(tRect.X - Frame.X, tRect.Y - Frame.Y, tRect.Width, tRect.Height);

		/// <summary>Shows the window; when it was not shown, its opening line is written.</summary>
		internal void Show(string sKind)
		{
			if (!IsVisible)
			{
				IsVisible = true;
				NSApplication.SharedApplication.AddWindow(this);
				Console.WriteLine(sKind + " opened: " + Caption);
				m_aContentViewController?.ViewWillAppear();
				m_aContentView?.LayoutSubtreeIfNeeded();
				m_aContentViewController?.ViewDidAppear();
			}
		}

		internal void Hide(string sKind)
		{
			if (IsVisible)
			{
				IsVisible = false;
				m_aContentViewController?.ViewWillDisappear();
				Console.WriteLine(sKind + " closed: " + Caption);
				NSApplication.SharedApplication.RemoveWindow(this);
				m_aContentViewController?.ViewDidDisappear();
			}
		}

		public void MakeKeyAndOrderFront(NSObject aSender)
		{
			Show("Window");
			NSApplication.SharedApplication.KeyWindow = this;
		}

		public void OrderFront(NSObject aSender) => Show("Window");
		public void OrderFrontRegardless() => Show(IsSheet ? "Sheet" : "Window");

		public void OrderOut(NSObject aSender)
		{
			Hide(IsSheet ? "Sheet" : "Window");
		}

		public void BecomeKeyWindow()
		{
			NSApplication.SharedApplication.KeyWindow = this;
		}

		/// <summary>A text field that loses the focus ends its editing.</summary>
		public bool MakeFirstResponder(NSResponder aResponder)
		{
			NSResponder aPrevious = FirstResponder;
			FirstResponder = aResponder;
			if (aPrevious != aResponder && aPrevious is NSTextField aField)
			{
				aField.EndEditing();
			}
			return true;
		}

		/// <summary>Closes the window: WillClose is raised, then it goes off screen.</summary>
		public virtual void Close()
		{
			WillClose?.Invoke(this, EventArgs.Empty);
			Hide(IsSheet ? "Sheet" : "Window");
			if (NSApplication.SharedApplication.KeyWindow == this)
			{
				NSApplication.SharedApplication.KeyWindow = null;
			}
			NSApplication.SharedApplication.WindowClosed();
		}

		public void AddChildWindow(NSWindow aChild, NSWindowOrderingMode nPlace)
		{
			m_vChildWindows.Add(aChild);
		}

		/// <summary>Runs aSheet as a sheet on this window; the handler gets the code EndSheet passes.</summary>
		public void BeginSheet(NSWindow aSheet, Action<nint> aHandler)
		{
			NSApplication.SharedApplication.BeginSheet(aSheet, this, aHandler);
		}

		public void EndSheet(NSWindow aSheet, NSModalResponse nCode) => NSApplication.SharedApplication.EndSheet(aSheet, (nint)nCode);
	}

	public class NSPanel : NSWindow
	{
		public NSPanel()
		{
		}

		public NSPanel(CGRect tContentRect, NSWindowStyle nStyle, NSBackingStore nBacking, bool fDefer) : base(tContentRect, nStyle, nBacking, fDefer)
		{
		}
	}

	public class NSApplicationDelegate : NSObject
	{
		public virtual void DidFinishLaunching(NSNotification aNotification)
		{
		}

		public virtual void WillTerminate(NSNotification aNotification)
		{
		}

		public virtual bool OpenFile(NSApplication aSender, string sFilename) => false;

		public virtual void OpenUrls(NSApplication aApplication, NSUrl[] vUrls)
		{
		}

		public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication aSender) => false;
	}

	/// <summary>The application: its windows, sheets, modal sessions and the main run loop.</summary>
	public partial class NSApplication : NSResponder
	{
		readonly List<NSWindow> m_vWindows = new List<NSWindow>();
		readonly Stack<nint?> m_vModalResults = new Stack<nint?>();
		bool m_fRunning;

		public static NSApplication SharedApplication { get; } = new NSApplication();

		public NSApplicationDelegate Delegate { get; set; }
		public NSWindow KeyWindow { get; internal set; }
		public NSWindow[] Windows => m_vWindows.ToArray();
		public NSMenu MainMenu { get; set; }
		public NSMenu WindowsMenu { get; set; }
		public NSWindow ModalWindow { get; private set; }
		public bool IsRunning => m_fRunning;

		/// <summary>Makes the calling thread the main thread.</summary>
		public static void Init()
		{
			NSThread.SetMain();
		}

		internal void AddWindow(NSWindow aWindow)
		{
			if (!m_vWindows.Contains(aWindow))
			{
				m_vWindows.Add(aWindow);
			}
		}

		internal void RemoveWindow(NSWindow aWindow) => m_vWindows.Remove(aWindow);

		internal void WindowClosed()
		{
			if (m_fRunning && m_vWindows.Count == 0 && Delegate != null && Delegate.ApplicationShouldTerminateAfterLastWindowClosed(this))
			{
				Terminate(this);
			}
		}

		public void BeginSheet(NSWindow aSheet, NSWindow aParent, Action aOnEnded)
		{
			BeginSheet(aSheet, aParent, nCode => aOnEnded?.Invoke());
		}

		public void BeginSheet(NSWindow aSheet, NSWindow aParent)
		{
			BeginSheet(aSheet, aParent, (Action<nint>)null);
		}

		internal void BeginSheet(NSWindow aSheet, NSWindow aParent, Action<nint> aHandler)
		{
			aSheet.IsSheet = true;
			aSheet.SheetParent = aParent;
			aSheet.SheetHandler = aHandler;
			if (aParent != null)
			{
				aParent.AttachedSheet = aSheet;
			}
			aSheet.Show("Sheet");
		}

		public void EndSheet(NSWindow aSheet) => EndSheet(aSheet, (nint)NSModalResponse.Stop);

		/// <summary>Detaches the sheet and runs its completion handler; the sheet stays on screen until ordered out.</summary>
		public void EndSheet(NSWindow aSheet, nint nCode)
		{
			if (aSheet == null || !aSheet.IsSheet)
			{
				return;
			}
			if (aSheet.SheetParent != null && aSheet.SheetParent.AttachedSheet == aSheet)
			{
				aSheet.SheetParent.AttachedSheet = null;
			}
			Action<nint> aHandler = aSheet.SheetHandler;
			aSheet.SheetHandler = null;
			if (ModalWindow == aSheet)
			{
				StopModalWithCode(nCode);
			}
			aHandler?.Invoke(nCode);
		}

		/// <summary>Runs the loop until StopModal is called for this window, and returns its code.</summary>
		public nint RunModalForWindow(NSWindow aWindow)
		{
			NSWindow aOuter = ModalWindow;
			ModalWindow = aWindow;
			if (!aWindow.IsVisible)
			{
				aWindow.Show(aWindow.IsSheet ? "Sheet" : "Window");
			}
			m_vModalResults.Push(null);
			// Outside a running application no one can answer the window: what is queued runs, then it ends.
			// A stop meant for a session inside this one returns here too: the loop goes on.
			do
			{
				NSRunLoop.Main.RunUntil(() => m_vModalResults.Peek() != null || !m_fRunning, DateTime.MaxValue);
			}
			while (m_vModalResults.Peek() == null && m_fRunning);
			nint nCode = m_vModalResults.Pop() ?? (nint)NSModalResponse.Abort;
			ModalWindow = aOuter;
			return nCode;
		}

		public void StopModal() => StopModalWithCode((nint)NSModalResponse.Stop);

		public void StopModalWithCode(nint nCode)
		{
			if (m_vModalResults.Count > 0)
			{
				m_vModalResults.Pop();
				m_vModalResults.Push(nCode);
			}
			NSRunLoop.Main.Stop();
		}

		/// <summary>Runs the main loop until Terminate.</summary>
		public void Run()
		{
			m_fRunning = true;
			// A stop meant for a modal session returns here too: the loop goes on until Terminate.
			while (m_fRunning)
			{
				NSRunLoop.Main.RunUntil(() => !m_fRunning, DateTime.MaxValue);
			}
		}

		public void Terminate(NSObject aSender)
		{
			if (m_fRunning)
			{
				Delegate?.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification"));
				m_fRunning = false;
				NSRunLoop.Main.Stop();
			}
		}
	}

	public class NSAlert : NSObject
	{
		readonly List<NSButton> m_vButtons = new List<NSButton>();
		NSWindow m_aWindow;

		public string MessageText { get; set; } = string.Empty;
		public string InformativeText { get; set; } = string.Empty;
		public NSAlertStyle AlertStyle { get; set; }

		public NSButton AddButton(string sTitle)
		{
			NSButton aButton = new NSButton { Title = sTitle };
			m_vButtons.Add(aButton);
			return aButton;
		}

		/// <summary>The alert's window, with its buttons, made when first asked for; its title is the message.</summary>
		public NSWindow Window
		{
			get
			{
				if (m_aWindow == null)
				{
					m_aWindow = new NSPanel(new CGRect(0, 0, 420, 120), NSWindowStyle.Titled, NSBackingStore.Buffered, false) { Title = MessageText };
					for (int n = 0; n < m_vButtons.Count; n++)
					{
						nint nCode = 1000 + n;
						m_vButtons[n].Activated += (sender, e) => NSApplication.SharedApplication.EndSheet(m_aWindow, nCode);
						m_aWindow.ContentView.AddSubview(m_vButtons[n]);
					}
				}
				return m_aWindow;
			}
		}

		/// <summary>
		/// Shows the alert as a sheet on aParent. A click on a button ends it, and the handler gets
		/// 1000 for the first button, 1001 for the second; an EndSheet from the program passes its code.
		/// </summary>
		public void BeginSheetForResponse(NSWindow aParent, Action<nint> aHandler)
		{
			NSWindow aWindow = Window;
			NSApplication.SharedApplication.BeginSheet(aWindow, aParent, nCode =>
			{
				aWindow.OrderOut(this);
				aHandler?.Invoke(nCode);
			});
		}

		/// <summary>
		/// Writes the alert's line. No one can click here, so the alert is answered as Return
		/// answers it: with its first button.
		/// </summary>
		public nint RunModal()
		{
			Console.WriteLine("Alert: " + MessageText + (string.IsNullOrEmpty(InformativeText) ? string.Empty : " - " + InformativeText));
			return 1000;
		}
	}

	public enum NSAlertStyle : ulong { Warning = 0, Informational = 1, Critical = 2 }

	/// <summary>A menu's delegate: it gets menuWillOpen: and menuDidClose: if it exports them.</summary>
	public interface INSMenuDelegate
	{
	}

	public class NSMenu : NSObject
	{
		readonly List<NSMenuItem> m_vItems = new List<NSMenuItem>();
		static NSMenu g_aTracking;

		public NSMenu()
		{
		}

		public NSMenu(string sTitle)
		{
			Title = sTitle;
		}

		public string Title { get; set; } = string.Empty;
		public NSMenuItem[] Items => m_vItems.ToArray();
		public nint Count => m_vItems.Count;
		public bool AutoEnablesItems { get; set; } = true;
		public INSMenuDelegate Delegate { get; set; }
		internal NSPopUpButton PopUpButton;

		/// <summary>
		/// Opens the menu at the event, as a right click does, until an item is picked or tracking is
		/// cancelled; the user's steps queued before run meanwhile. Writes a line when it opens and closes.
		/// </summary>
		public static void PopUpContextMenu(NSMenu aMenu, NSEvent aEvent, NSView aView)
		{
			_EndTracking();
			g_aTracking = aMenu;
			Console.WriteLine("Menu opened: " + aMenu.Title);
			(aMenu.Delegate as NSObject)?.SendMessage("menuWillOpen:", aMenu);
			foreach (NSMenuItem aItem in aMenu.m_vItems)
			{
				aMenu._Validate(aItem);
			}
			NSRunLoop.Main.RunUntil(() => g_aTracking != aMenu || !NSApplication.SharedApplication.IsRunning, DateTime.MaxValue);
			if (g_aTracking == aMenu)
			{
				_EndTracking();
			}
		}

		/// <summary>Closes the open menu: no item stays highlighted.</summary>
		public void CancelTracking()
		{
			HighlightItem(null);
			if (g_aTracking == this)
			{
				_EndTracking();
			}
		}

		internal static void _EndTracking()
		{
			NSMenu aMenu = g_aTracking;
			if (aMenu != null)
			{
				g_aTracking = null;
				(aMenu.Delegate as NSObject)?.SendMessage("menuDidClose:", aMenu);
				Console.WriteLine("Menu closed: " + aMenu.Title);
			}
		}

		/// <summary>An item with an action is enabled when its target has the action and, if it validates items, lets it.</summary>
		void _Validate(NSMenuItem aItem)
		{
			if (AutoEnablesItems && aItem.Action != null && aItem.Target != null)
			{
				aItem.Enabled = aItem.Target.RespondsToSelector(aItem.Action) && (aItem.Target.SendMessage("validateMenuItem:", aItem) as bool? ?? true);
			}
		}

		/// <summary>Runs the enabled item whose key equivalent and modifier keys the key event has.</summary>
		public bool PerformKeyEquivalent(NSEvent aEvent)
		{
			foreach (NSMenuItem aItem in m_vItems)
			{
				if (aItem.Submenu != null && aItem.Submenu.PerformKeyEquivalent(aEvent))
				{
					return true;
				}
				if (aItem.KeyEquivalent.Length > 0 && aItem.KeyEquivalent == aEvent.CharactersIgnoringModifiers && (aEvent.ModifierFlags & NSEventModifierMask.DeviceIndependentModifierFlagsMask) == aItem.KeyEquivalentModifierMask)
				{
					_Validate(aItem);
					if (aItem.Enabled)
					{
						aItem.PerformAction();
						return true;
					}
				}
			}
			return false;
		}

		public void AddItem(NSMenuItem aItem) => InsertItem(aItem, m_vItems.Count);

		public void InsertItem(NSMenuItem aItem, nint nIndex)
		{
			m_vItems.Insert((int)nIndex, aItem);
			aItem.Menu = this;
		}

		public void RemoveItem(NSMenuItem aItem)
		{
			m_vItems.Remove(aItem);
			aItem.Menu = null;
		}

		public void RemoveAllItems()
		{
			foreach (NSMenuItem aItem in m_vItems)
			{
				aItem.Menu = null;
			}
			m_vItems.Clear();
		}

		/// <summary>The user moves onto the item in the open menu (pointer or arrow key): it alone is highlighted.</summary>
		public void HighlightItem(NSMenuItem aHighlighted)
		{
			foreach (NSMenuItem aItem in m_vItems)
			{
				aItem.Highlighted = aItem == aHighlighted;
			}
		}


		public NSMenuItem ItemAt(nint nIndex) => nIndex >= 0 && nIndex < m_vItems.Count ? m_vItems[(int)nIndex] : null;
		public nint IndexOf(NSMenuItem aItem) => m_vItems.IndexOf(aItem);
		public NSMenuItem ItemWithTitle(string sTitle) => m_vItems.FirstOrDefault(aItem => aItem.Title == sTitle);

		/// <summary>Picks the item at nIndex as a click does: its action runs when it is enabled.</summary>
		public void PerformActionForItem(nint nIndex)
		{
			if (PopUpButton != null)
			{
				PopUpButton.Pick(nIndex);
			}
			else
			{
				ItemAt(nIndex)?.PerformAction();
			}
		}
	}

	public class NSMenuItem : NSObject
	{
		NSMenu m_aSubmenu;

		public NSMenuItem()
		{
		}

		public NSMenuItem(string sTitle)
		{
			Title = sTitle;
		}

		public NSMenuItem(string sTitle, EventHandler aHandler) : this(sTitle)
		{
			Activated += aHandler;
		}

		public NSMenuItem(string sTitle, string sKeyEquivalent, EventHandler aHandler) : this(sTitle, aHandler)
		{
			KeyEquivalent = sKeyEquivalent;
		}

		public event EventHandler Activated;

		public static NSMenuItem SeparatorItem => new NSMenuItem { IsSeparatorItem = true };

		public string Title { get; set; } = string.Empty;
		public string KeyEquivalent { get; set; } = string.Empty;
		public NSEventModifierMask KeyEquivalentModifierMask { get; set; }
		public bool Enabled { get; set; } = true;
		public bool Hidden { get; set; }
		public NSImage Image { get; set; }
		public NSView View { get; set; }
		public Selector Action { get; set; }
		public NSObject Target { get; set; }
		public string Identifier { get; set; }
		public bool IsSeparatorItem { get; private set; }
		public bool Highlighted { get; internal set; }
		public NSMenu Menu { get; internal set; }

		public NSMenu Submenu
		{
			get => m_aSubmenu;
			set => m_aSubmenu = value;
		}

		/// <summary>
		/// Runs the item's action, as a click on it does, when it is enabled: an open context menu
		/// closes, then Activated is raised and the action is sent to the target.
		/// </summary>
		public void PerformAction()
		{
			if (Enabled && !Hidden)
			{
				NSMenu._EndTracking();
				Activated?.Invoke(this, EventArgs.Empty);
				if (Action != null)
				{
					Target?.SendMessage(Action.Name, this);
				}
			}
		}
	}
}
