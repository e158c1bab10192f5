// Stand-in for Apple's AppKit and CoreFoundation (macOS only): popovers (shown in a window of their
// own, which writes its line like other windows), the field editor of text fields and its key
// commands, simple drawing calls and the main dispatch queue.
using System;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace AppKit
{
	public enum NSPopoverBehavior : long { Transient = 1, Semitransient = 2 }
	public enum NSRectEdge : ulong { MaxXEdge = 2, MaxYEdge = 3 }
	public enum NSCompositingOperation : ulong { SourceOver = 2 }

	/// <summary>What the delegate of a text field does with a key command of its field editor; true when it took it.</summary>
	public delegate bool NSControlCommand(NSControl aControl, NSTextView aFieldEditor, Selector aCommandSelector);

	/// <summary>A popover: its content is shown in a window of its own beside the positioning view.</summary>
	public class NSPopover : NSResponder
	{
		NSWindow m_aWindow;

		public CGSize ContentSize { get; set; }
		public NSViewController ContentViewController { get; set; }
		public NSPopoverBehavior Behavior { get; set; }
		public bool Shown => m_aWindow != null && m_aWindow.IsVisible;

		/// <summary>Opens the popover at aView; it writes "Popover opened: " and its controller's title (or class).</summary>
		public void Show(CGRect tRelativeToRect, NSView aView, NSRectEdge nPreferredEdge)
		{
			if (!Shown)
			{
				m_aWindow = new NSWindow(new CGRect(CGPoint.Empty, ContentSize), NSWindowStyle.Borderless, NSBackingStore.Buffered, false);
				m_aWindow.ContentViewController = ContentViewController;
				m_aWindow.Show("Popover");
			}
		}

		public void Close()
		{
			if (Shown)
			{
				m_aWindow.Hide("Popover");
			}
		}
	}

	public class NSTextFieldCell : NSObject
	{
		readonly NSTextField m_aField;

		internal NSTextFieldCell(NSTextField aField)
		{
			m_aField = aField;
		}

		public bool UsesSingleLineMode { get => m_aField.UsesSingleLineMode; set => m_aField.UsesSingleLineMode = value; }
		public NSAttributedString PlaceholderAttributedString { get; set; }
	}

	/// <summary>A view of text, wrapped at its width; a text field's field editor shows the field's text.</summary>
	public class NSText : NSView
	{
		internal readonly NSTextField m_aField;
		string m_sValue = string.Empty;

		public NSText()
		{
		}

		internal NSText(NSTextField aField)
		{
			m_aField = aField;
		}

		/// <summary>The text shown, or being edited: the field's for a field editor.</summary>
		public string Value
		{
			get => m_aField != null ? m_aField.StringValue : m_sValue;
			set
			{
				if (m_aField != null)
				{
					m_aField.StringValue = value;
				}
				else
				{
					m_sValue = value ?? string.Empty;
				}
			}
		}

		public NSRange SelectedRange { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSColor TextColor { get; set; }
		public NSFont Font { get; set; } = NSFont.SystemFontOfSize(NSFont.SystemFontSize);
		public bool Editable { get; set; } = true;
		public bool Selectable { get; set; } = true;

		/// <summary>Keeps the width and takes the height the text needs at it.</summary>
		public void SizeToFit()
		{
			SetFrameSize(new CGSize(Frame.Width, NSStringMetrics.Measure(Value, Font, Frame.Width).Height));
		}
	}

	/// <summary>A text view; as the field editor of a text field it does the key commands the field's delegate leaves to it.</summary>
	public class NSTextView : NSText
	{
		public NSTextView()
		{
		}

		internal NSTextView(NSTextField aField) : base(aField)
		{
		}

		public NSLayoutManager LayoutManager { get; } = new NSLayoutManager();

		public bool RespondsToSelector(Selector aSelector) => aSelector.Name is "insertNewline:" or "moveUp:" or "moveDown:";

		/// <summary>Return ends the editing and sends the field's action; up and down move the caret to the start or end.</summary>
		public void PerformSelector(Selector aSelector, NSObject aArgument, double nDelay)
		{
			switch (aSelector.Name)
			{
				case "insertNewline:":
					m_aField.EndEditing();
					m_aField.PerformClick(this);
					break;
				case "moveUp:":
					SelectedRange = new NSRange(0, 0);
					break;
				case "moveDown:":
					SelectedRange = new NSRange(Value.Length, 0);
					break;
			}
		}
	}

	public static class NSAccessibilityRoles
	{
		public static readonly NSString MenuItemRole = new NSString("AXMenuItem");
	}

	public static class NSGraphics
	{
		/// <summary>Fills the rectangle of the current context with its fill colour.</summary>
		public static void RectFill(CGRect tRect)
		{
			NSGraphicsContext.CurrentContext?.GraphicsPort.FillRect(tRect);
		}
	}
}

namespace CoreFoundation
{
	/// <summary>The main queue: what is dispatched to it runs on the main run loop.</summary>
	public class DispatchQueue
	{
		public static DispatchQueue MainQueue { get; } = new DispatchQueue();

		/// <summary>Queues the action.</summary>
		public void DispatchAsync(Action aAction)
		{
			NSRunLoop.Main.Enqueue(aAction);
		}
	}
}
