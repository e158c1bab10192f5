// Stand-in for Apple's AppKit and CoreAnimation (macOS only): views hold their frame, subviews and
// state, controls their values and events. Text is measured by a plain rule (NSStringMetrics);
// nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreAnimation;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace CoreAnimation
{
	public class CALayer : NSObject
	{
		public CGColor BackgroundColor { get; set; }
		public NFloat CornerRadius { get; set; }
	}
}

namespace AppKit
{
	[Flags]
	public enum NSViewResizingMask : ulong
	{
		MinXMargin = 1,
		WidthSizable = 2,
		MaxXMargin = 4,
		MinYMargin = 8,
		HeightSizable = 16,
		MaxYMargin = 32,
	}

	public enum NSTextAlignment : ulong { Left = 0, Right = 1, Center = 2 }
	public enum NSLineBreakMode : ulong { ByWordWrapping = 0, CharWrapping = 1, Clipping = 2 }
	public enum NSImageAlignment : ulong { Center = 0, Top }
	public enum NSImageScale : ulong { None = 2, ProportionallyUpOrDown }
	public enum NSFocusRingType : ulong { None = 1, Exterior = 2 }
	public enum NSCellStateValue : long { Off = 0, On = 1 }
	public enum NSButtonType : ulong { PushOnPushOff = 1, Toggle, Switch, Radio, OnOff = 6 }
	public enum NSLayoutConstraintOrientation : long { Horizontal = 0 }
	public enum NSLayoutRelation : long { Equal = 0 }
	public enum NSLayoutAttribute : long { NoAttribute = 0, Left = 1, Right, Top, Bottom, Width = 7, Height, CenterY = 10 }
	[Flags]
	public enum NSStringDrawingOptions : ulong { UsesLineFragmentOrigin = 1 }

	public static class NSFontWeight
	{
		public static readonly NFloat Light = -0.4f;
		public static readonly NFloat Regular = 0;
		public static readonly NFloat Medium = 0.23f;
		public static readonly NFloat Bold = 0.4f;
	}

	public class NSFont : NSObject
	{
		/// <summary>
		/// nWeight is ignored in this stub, so every weight measures alike. AppKit gives a font of
		/// the weight asked for.
		/// </summary>
		NSFont(NFloat nPointSize, NFloat nWeight)
		{
			PointSize = nPointSize;
		}

		public NFloat PointSize { get; }

		public static NFloat SystemFontSize => 13;
		public static NFloat SmallSystemFontSize => 11;

		public static NSFont SystemFontOfSize(NFloat nSize) => new NSFont(nSize, NSFontWeight.Regular);
		public static NSFont SystemFontOfSize(NFloat nSize, NFloat nWeight) => new NSFont(nSize, nWeight);
		public static NSFont BoldSystemFontOfSize(NFloat nSize) => new NSFont(nSize, NSFontWeight.Bold);
	}

	/// <summary>
	/// The stand-in's plain text rule in place of a font engine: a line is ceil(1.2 x point size)
	/// high and a character half the point size wide; wrapping breaks at spaces.
	/// </summary>
	internal static class NSStringMetrics
	{
		public static NFloat LineHeight(NSFont aFont) => (NFloat)Math.Ceiling((double)aFont.PointSize * 1.2);
		public static NFloat CharWidth(NSFont aFont) => aFont.PointSize / 2;

		public static CGSize Measure(string sText, NSFont aFont, NFloat nMaxWidth)
		{
			int nMaxChars = nMaxWidth > 0 ? Math.Max(1, (int)(nMaxWidth / CharWidth(aFont))) : int.MaxValue;
			int nLines = 0;
			int nWidest = 0;
			foreach (string sParagraph in (sText ?? string.Empty).Split('\n'))
			{
				int nLine = 0;
				nLines++;
				foreach (string sWord in sParagraph.Split(' '))
				{
					int nNeeded = nLine == 0 ? sWord.Length : nLine + 1 + sWord.Length;
					if (nNeeded > nMaxChars && nLine > 0)
					{
						nWidest = Math.Max(nWidest, nLine);
						nLines += 1 + (sWord.Length - 1) / nMaxChars;
						nLine = (sWord.Length - 1) % nMaxChars + 1;
					}
					else
					{
						nLine = nNeeded;
					}
				}
				nWidest = Math.Max(nWidest, Math.Min(nLine, nMaxChars));
			}
			return new CGSize(nWidest * CharWidth(aFont), nLines * LineHeight(aFont));
		}
	}

	public class NSTextContainer : NSObject
	{
	}

	public class NSLayoutManager : NSObject
	{
		public NFloat DefaultLineHeightForFont(NSFont aFont) => NSStringMetrics.LineHeight(aFont);

		public NSTextContainer[] TextContainers { get; } = new[] { new NSTextContainer() };
	}

	public class NSColor : NSObject
	{
		protected NSColor(NFloat r, NFloat g, NFloat b, NFloat a)
		{
			RedComponent = r;
			GreenComponent = g;
			BlueComponent = b;
			AlphaComponent = a;
		}

		public NFloat RedComponent { get; }
		public NFloat GreenComponent { get; }
		public NFloat BlueComponent { get; }
		public NFloat AlphaComponent { get; }

		public CGColor CGColor => new CGColor(RedComponent, GreenComponent, BlueComponent, AlphaComponent);

		public static NSColor FromRgba(byte r, byte g, byte b, byte a) => new NSColor(r / 255f, g / 255f, b / 255f, a / 255f);

		public static NSColor Clear => new NSColor(0, 0, 0, 0);
		public static NSColor Black => new NSColor(0, 0, 0, 1);

		public NSColor ColorWithAlphaComponent(NFloat nAlpha) => new NSColor(RedComponent, GreenComponent, BlueComponent, nAlpha);

		/// <summary>This colour mixed with nFraction of aColor.</summary>
		public NSColor BlendedColor(NFloat nFraction, NSColor aColor)
		{
			NFloat Mix(NFloat a, NFloat b) => a + (b - a) * nFraction;
			return new NSColor(Mix(RedComponent, aColor.RedComponent), Mix(GreenComponent, aColor.GreenComponent), Mix(BlueComponent, aColor.BlueComponent), Mix(AlphaComponent, aColor.AlphaComponent));
		}

		/// <summary>Makes this the current context's fill colour.</summary>
		public void Set()
		{
			// AppKit's Set makes the colour both the fill and the stroke colour. This stub sets
			// only the fill, and does nothing when no context is current.
			if (NSGraphicsContext.CurrentContext != null)
			{
				NSGraphicsContext.CurrentContext.GraphicsPort.SetFillColor(CGColor);
			}
		}

		public void SetFill() => Set();

		public override bool Equals(object aOther) => aOther is NSColor c && c.RedComponent == RedComponent && c.GreenComponent == GreenComponent && c.BlueComponent == BlueComponent && c.AlphaComponent == AlphaComponent;
		public override int GetHashCode() => HashCode.Combine(RedComponent, GreenComponent, BlueComponent, AlphaComponent);
	}

	public static class NSStringAttributeKey
	{
		public static readonly NSString Font = new NSString("NSFont");
		public static readonly NSString ForegroundColor = new NSString("NSColor");
		public static readonly NSString ParagraphStyle = new NSString("NSParagraphStyle");
	}

	public class NSParagraphStyle : NSObject
	{
		public NSLineBreakMode LineBreakMode { get; set; }
	}

	public class NSMutableParagraphStyle : NSParagraphStyle
	{
	}

	public class NSAppearance : NSObject
	{
		/// <summary>
		/// The name is ignored here, so any name gives an appearance. AppKit returns null for a
		/// name it does not know.
		/// </summary>
		NSAppearance(string sName)
		{
		}

		public static readonly string NameAqua = "NSAppearanceNameAqua";
		public static readonly string NameVibrantDark = "NSAppearanceNameVibrantDark";

		public static NSAppearance GetAppearance(string sName) => new NSAppearance(sName);
	}

	/// <summary>The current drawing context: only what a view's DrawRect is handed while it draws.</summary>
	public class NSGraphicsContext : NSObject
	{
		public NSGraphicsContext(CGContext aContext)
		{
			GraphicsPort = aContext;
		}

		public static NSGraphicsContext CurrentContext { get; set; }
		public CGContext GraphicsPort { get; }

		/// <summary>
		/// Both do nothing in this stub. AppKit saves and restores the context's graphics state,
		/// such as its clipping and colours.
		/// </summary>
		public void SaveGraphicsState()
		{
		}

		public void RestoreGraphicsState()
		{
		}
	}

	/// <summary>A path that remembers its points; the stand-in strokes nothing.</summary>
	public class NSBezierPath : NSObject
	{
		readonly List<CGPoint> m_vPoints = new List<CGPoint>();

		public NFloat LineWidth { get; set; } = 1;

		public void MoveTo(CGPoint tPoint) => m_vPoints.Add(tPoint);
		public void LineTo(CGPoint tPoint) => m_vPoints.Add(tPoint);

		/// <summary>
		/// The pattern and phase are ignored in this stub.
		/// </summary>
		public void SetLineDash(NFloat[] vPattern, NFloat nPhase)
		{
		}

		public void Stroke()
		{
		}
	}

	public class NSImage : NSObject
	{
		public NSImage()
		{
		}

		public NSImage(CGSize tSize)
		{
			Size = tSize;
		}

		/// <summary>
		/// The data is not decoded in this stub, so Size stays zero and CGImage null. AppKit reads
		/// the image from the data.
		/// </summary>
		public NSImage(NSData aData)
		{
		}

		public NSImage(CGImage aImage, CGSize tSize)
		{
			CGImage = aImage;
			Size = tSize;
		}

		/// <summary>The stand-in has no images in its bundle: each name gives a blank 16 by 16 image of that name.</summary>
		public static NSImage ImageNamed(string sName) => string.IsNullOrEmpty(sName) ? null : new NSImage(new CGSize(16, 16)) { Name = sName };

		public CGSize Size { get; set; }
		public CGImage CGImage { get; }
		public bool Template { get; set; }
		public string Name { get; set; }

		public void Draw(CGRect tDestination, CGRect tSource, NSCompositingOperation nOperation, NFloat nFraction)
		{
			// The stand-in draws nothing.
		}
	}

	public class NSLayoutConstraint : NSObject
	{
		/// <summary>
		/// All arguments are ignored, so the constraint constrains nothing. AddConstraint only
		/// keeps it in a list that no layout here reads, whereas AppKit's Auto Layout sizes and
		/// places views by it.
		/// </summary>
		public static NSLayoutConstraint Create(NSObject aView1, NSLayoutAttribute nAttribute1, NSLayoutRelation nRelation, NSObject aView2, NSLayoutAttribute nAttribute2, NFloat nMultiplier, NFloat nConstant)
		{
			return new NSLayoutConstraint();
		}

		public static NSLayoutConstraint Create(NSObject aView1, NSLayoutAttribute nAttribute1, NSLayoutRelation nRelation, NFloat nMultiplier, NFloat nConstant)
		{
			return Create(aView1, nAttribute1, nRelation, null, NSLayoutAttribute.NoAttribute, nMultiplier, nConstant);
		}
	}

	public class NSResponder : NSObject
	{
		public NSResponder()
		{
		}

		public NSResponder(NativeHandle aHandle) : base(aHandle)
		{
		}

		public NSResponder NextResponder { get; set; }

		public virtual bool AcceptsFirstResponder() => false;
		public virtual bool BecomeFirstResponder() => true;
		public virtual bool ResignFirstResponder() => true;
		public NSMenu Menu { get; set; }

		public virtual void KeyDown(NSEvent aEvent) => NextResponder?.KeyDown(aEvent);
		public virtual bool PerformKeyEquivalent(NSEvent aEvent) => false;
		public virtual void MouseDown(NSEvent aEvent) => NextResponder?.MouseDown(aEvent);
		public virtual void MouseUp(NSEvent aEvent) => NextResponder?.MouseUp(aEvent);
		public virtual void RightMouseDown(NSEvent aEvent) => NextResponder?.RightMouseDown(aEvent);
		public virtual void MouseMoved(NSEvent aEvent)
		{
		}
		public virtual void MouseEntered(NSEvent aEvent)
		{
		}
		public virtual void MouseExited(NSEvent aEvent)
		{
		}
		public virtual NSMenu MenuForEvent(NSEvent aEvent) => Menu;
	}

	public class NSView : NSResponder
	{
		CGRect m_tFrame;
		CGRect m_tBounds;
		readonly List<NSView> m_vSubviews = new List<NSView>();
		readonly List<NSLayoutConstraint> m_vConstraints = new List<NSLayoutConstraint>();
		internal NSWindow m_aWindow;
		CALayer m_aLayer;

		public NSView()
		{
		}

		public NSView(CGRect tFrame)
		{
			m_tFrame = tFrame;
			m_tBounds = new CGRect(CGPoint.Empty, tFrame.Size);
		}

		public NSView(NativeHandle aHandle) : base(aHandle)
		{
		}

		#region Geometry

		public virtual CGRect Frame
		{
			get => m_tFrame;
			set
			{
				CGSize tOld = m_tFrame.Size;
				m_tFrame = value;
				m_tBounds.Size = value.Size;
				if (AutoresizesSubviews && (tOld.Width != value.Width || tOld.Height != value.Height))
				{
					ResizeSubviewsWithOldSize(tOld);
				}
			}
		}

		public virtual CGRect Bounds
		{
			get => m_tBounds;
			set => m_tBounds = value;
		}

		public void SetFrameSize(CGSize tSize) => Frame = new CGRect(m_tFrame.Location, tSize);

		/// <summary>The point in this view's coordinates of a point in aView's (the window's when null); y runs down everywhere here.</summary>
		public CGPoint ConvertPointFromView(CGPoint tPoint, NSView aView)
		{
			CGPoint tFrom = aView?._OriginInWindow() ?? CGPoint.Empty;
			CGPoint tTo = _OriginInWindow();
			return new CGPoint(tPoint.X + tFrom.X - tTo.X, tPoint.Y + tFrom.Y - tTo.Y);
		}

		CGPoint _OriginInWindow()
		{
			NFloat x = 0, y = 0;
			for (NSView aView = this; aView != null; aView = aView.Superview)
			{
				x += aView.Frame.X - aView.Bounds.X;
				y += aView.Frame.Y - aView.Bounds.Y;
			}
			return new CGPoint(x, y);
		}

		/// <summary>
		/// This stub gives the whole bounds. AppKit gives only the part not clipped by the view's
		/// ancestors, such as the part a scroll view shows.
		/// </summary>
		public CGRect VisibleRect() => m_tBounds;

		/// <summary>Scrolls the clip view around this view, if any, so that tPoint is at its origin.</summary>
		public void ScrollPoint(CGPoint tPoint)
		{
			if (Superview is NSClipView aClipView)
			{
				aClipView.Bounds = new CGRect(tPoint, aClipView.Bounds.Size);
			}
		}
		public void SetFrameOrigin(CGPoint tPoint) => Frame = new CGRect(tPoint, m_tFrame.Size);
		public void SetBoundsSize(CGSize tSize) => m_tBounds.Size = tSize;

		public NSViewResizingMask AutoresizingMask { get; set; }
		public bool AutoresizesSubviews { get; set; } = true;
		public virtual bool IsFlipped => false;

		/// <summary>Applies each subview's autoresizing mask to the change of this view's size.</summary>
		public virtual void ResizeSubviewsWithOldSize(CGSize tOldSize)
		{
			NFloat dx = m_tFrame.Width - tOldSize.Width;
			NFloat dy = m_tFrame.Height - tOldSize.Height;
			foreach (NSView aView in m_vSubviews)
			{
				CGRect tFrame = aView.Frame;
				NSViewResizingMask nMask = aView.AutoresizingMask;
				// Where several parts are flexible, AppKit shares the size change among them. Here
				// WidthSizable takes all of it ahead of MinXMargin, so a view with both margins
				// flexible moves by the whole change instead of sharing it. The same holds for
				// height and the bottom or top margin.
				if (nMask.HasFlag(NSViewResizingMask.WidthSizable))
				{
					tFrame.Width += dx;
				}
				else if (nMask.HasFlag(NSViewResizingMask.MinXMargin))
				{
					tFrame.X += dx;
				}
				if (nMask.HasFlag(NSViewResizingMask.HeightSizable))
				{
					tFrame.Height += dy;
				}
				else if (nMask.HasFlag(IsFlipped ? NSViewResizingMask.MaxYMargin : NSViewResizingMask.MinYMargin))
				{
					tFrame.Y += dy;
				}
				aView.Frame = tFrame;
			}
		}

		public virtual CGSize IntrinsicContentSize => new CGSize(-1, -1);
		public virtual CGSize FittingSize => m_tFrame.Size;

		public void InvalidateIntrinsicContentSize()
		{
			NeedsLayout = true;
		}

		public bool TranslatesAutoresizingMaskIntoConstraints { get; set; } = true;

		public void AddConstraint(NSLayoutConstraint aConstraint) => m_vConstraints.Add(aConstraint);

		public void SetContentCompressionResistancePriority(float nPriority, NSLayoutConstraintOrientation nOrientation)
		{
		}

		public void SetContentHuggingPriorityForOrientation(float nPriority, NSLayoutConstraintOrientation nOrientation)
		{
		}

		#endregion

		#region Hierarchy

		public NSView Superview { get; private set; }
		public NSView[] Subviews => m_vSubviews.ToArray();

		public NSWindow Window => m_aWindow ?? Superview?.Window;

		/// <summary>
		/// Unlike AppKit, adding a subview here sends none of the move notifications, such as
		/// ViewDidMoveToWindow.
		/// </summary>
		public virtual void AddSubview(NSView aView)
		{
			aView.RemoveFromSuperview();
			m_vSubviews.Add(aView);
			aView.Superview = this;
			aView.NextResponder = this;
		}

		public virtual void RemoveFromSuperview()
		{
			if (Superview != null)
			{
				Superview.m_vSubviews.Remove(this);
				Superview = null;
			}
		}

		#endregion

		#region State

		public virtual bool Hidden { get; set; }
		public virtual bool CanBecomeKeyView => AcceptsFirstResponder() && !Hidden;
		public string Identifier { get; set; }
		public nint Tag { get; set; }
		public NSView NextKeyView { get; set; }
		public string ToolTip { get; set; }

		public bool WantsLayer { get; set; }

		public CALayer Layer
		{
			get => m_aLayer ??= WantsLayer ? new CALayer() : null;
			set => m_aLayer = value;
		}

		public bool AccessibilityElement { get; set; } = true;
		public bool AccessibilityEnabled { get; set; } = true;
		public string AccessibilityLabel { get; set; }
		public string AccessibilityTitle { get; set; }
		public string AccessibilityRole { get; set; }
		public NSObject AccessibilityValue { get; set; }

		#endregion

		#region Display and layout

		public bool NeedsDisplay { get; set; }
		bool m_fNeedsLayout;

		public bool NeedsLayout
		{
			get => m_fNeedsLayout;
			set => m_fNeedsLayout = value;
		}

		public void SetNeedsDisplayInRect(CGRect tRect) => NeedsDisplay = true;

		public virtual void DrawRect(CGRect tDirtyRect)
		{
		}

		public virtual void Layout()
		{
		}

		/// <summary>Lays out this view and its subviews where they asked for it.</summary>
		public void LayoutSubtreeIfNeeded()
		{
			if (m_fNeedsLayout)
			{
				m_fNeedsLayout = false;
				Layout();
			}
			foreach (NSView aView in m_vSubviews.ToArray())
			{
				aView.LayoutSubtreeIfNeeded();
			}
		}

		public virtual void ViewDidMoveToWindow()
		{
		}

		/// <summary>Shows the view's menu for the event, as a right click does.</summary>
		public override void RightMouseDown(NSEvent aEvent)
		{
			NSMenu aMenu = MenuForEvent(aEvent);
			if (aMenu != null)
			{
				NSMenu.PopUpContextMenu(aMenu, aEvent, this);
			}
			else
			{
				base.RightMouseDown(aEvent);
			}
		}

		readonly List<NSTrackingArea> m_vTrackingAreas = new List<NSTrackingArea>();

		public void AddTrackingArea(NSTrackingArea aArea) => m_vTrackingAreas.Add(aArea);
		public void RemoveTrackingArea(NSTrackingArea aArea) => m_vTrackingAreas.Remove(aArea);

		#endregion
	}

	public class NSControl : NSView
	{
		string m_sStringValue = string.Empty;

		public NSControl()
		{
		}

		public NSControl(CGRect tFrame) : base(tFrame)
		{
		}

		public NSControl(NativeHandle aHandle) : base(aHandle)
		{
		}

		public event EventHandler Activated;

		public virtual string StringValue
		{
			get => m_sStringValue;
			set => m_sStringValue = value ?? string.Empty;
		}

		public virtual bool Enabled { get; set; } = true;
		public NSFont Font { get; set; } = NSFont.SystemFontOfSize(NSFont.SystemFontSize);
		public NSTextAlignment Alignment { get; set; }
		public NSLineBreakMode LineBreakMode { get; set; } = NSLineBreakMode.Clipping;

		/// <summary>Sends the control's action, as a click or Return does.</summary>
		public virtual void PerformClick(NSObject aSender)
		{
			NSEvent.Receive(NSEventType.LeftMouseDown);
			if (Enabled)
			{
				OnActivated();
			}
		}

		protected void OnActivated()
		{
			Activated?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>The size the text needs; a width above 0 wraps a wrapping control's text at it.</summary>
		public virtual CGSize SizeThatFits(CGSize tSize)
		{
			bool fWraps = LineBreakMode == NSLineBreakMode.ByWordWrapping || LineBreakMode == NSLineBreakMode.CharWrapping;
			return NSStringMetrics.Measure(StringValue, Font, fWraps ? tSize.Width : 0);
		}

		public virtual void SizeToFit()
		{
			SetFrameSize(SizeThatFits(new CGSize(0, 0)));
		}
	}

	public class NSTextField : NSControl
	{
		public NSTextField()
		{
		}

		public NSTextField(CGRect tFrame) : base(tFrame)
		{
		}

		NSTextFieldCell m_aCell;
		NSTextView m_aFieldEditor;

		/// <summary>Raised with the notification as sender, as AppKit's delegate gives it: its UserInfo holds the field editor as "NSFieldEditor".</summary>
		public event EventHandler Changed;
		public event EventHandler EditingEnded;

		public NSControlCommand DoCommandBySelector { get; set; }
		public NSTextFieldCell Cell => m_aCell ??= new NSTextFieldCell(this);

		/// <summary>The field editor while the field is its window's first responder, else null.</summary>
		public NSText CurrentEditor => Window != null && Window.FirstResponder == this ? FieldEditor : null;

		NSTextView FieldEditor
		{
			get
			{
				if (m_aFieldEditor == null)
				{
					m_aFieldEditor = new NSTextView(this);
					AddSubview(m_aFieldEditor);
				}
				return m_aFieldEditor;
			}
		}

		public NSColor TextColor { get; set; }
		public NSColor BackgroundColor { get; set; }
		public bool DrawsBackground { get; set; }
		public bool Selectable { get; set; } = true;
		public bool Editable { get; set; } = true;
		public bool Bordered { get; set; } = true;
		public bool Bezeled { get; set; } = true;
		public bool UsesSingleLineMode { get; set; }

		/// <summary>Types the text into the field as a user does: the value changes and Changed is raised.</summary>
		public void TypeText(string sText)
		{
			NSEvent.Receive(NSEventType.KeyDown, sText);
			Window?.MakeFirstResponder(this);
			StringValue = sText;
			FieldEditor.SelectedRange = new NSRange(StringValue.Length, 0);
			NSDictionary aUserInfo = NSDictionary.FromObjectsAndKeys(new NSObject[] { FieldEditor }, new NSObject[] { new NSString("NSFieldEditor") });
			Changed?.Invoke(new NSNotification("NSControlTextDidChangeNotification", this, aUserInfo), EventArgs.Empty);
		}

		/// <summary>
		/// The user presses the key of a field editor command (down "moveDown:", up "moveUp:",
		/// Return "insertNewline:"): the delegate gets it first; what it does not take, the field
		/// editor does.
		/// </summary>
		public void PerformKeyCommand(string sCommand)
		{
			NSEvent.Receive(NSEventType.KeyDown);
			Selector aSelector = new Selector(sCommand);
			if (DoCommandBySelector?.Invoke(this, FieldEditor, aSelector) != true)
			{
				FieldEditor.PerformSelector(aSelector, null, 0);
			}
		}

		/// <summary>Starts editing with the whole text selected.</summary>
		public void SelectText(NSObject aSender)
		{
			Window?.MakeFirstResponder(this);
			FieldEditor.SelectedRange = new NSRange(0, StringValue.Length);
		}

		internal void EndEditing()
		{
			EditingEnded?.Invoke(new NSNotification("NSControlTextDidEndEditingNotification", this), EventArgs.Empty);
		}
	}

	public class NSButton : NSControl
	{
		NSButtonType m_nType;

		public NSButton()
		{
		}

		public NSButton(CGRect tFrame) : base(tFrame)
		{
		}

		public virtual string Title { get; set; } = string.Empty;
		public NSAttributedString AttributedTitle { get; set; }
		public NSCellStateValue State { get; set; }
		public string KeyEquivalent { get; set; } = string.Empty;
		public NSFocusRingType FocusRingType { get; set; }
		public NSImage Image { get; set; }
		public bool Bordered { get; set; } = true;
		public bool IgnoresMultiClick { get; set; }

		public void SetButtonType(NSButtonType nType)
		{
			m_nType = nType;
		}

		/// <summary>
		/// A switch or toggle flips its state; a radio button turns on and turns off the radio
		/// buttons beside it in the same superview. Then the action is sent.
		/// </summary>
		public override void PerformClick(NSObject aSender)
		{
			NSEvent.Receive(NSEventType.LeftMouseDown);
			if (!Enabled)
			{
				return;
			}
			if (m_nType == NSButtonType.Radio)
			{
				State = NSCellStateValue.On;
				foreach (NSButton aOther in Superview?.Subviews.OfType<NSButton>() ?? Enumerable.Empty<NSButton>())
				{
					if (aOther != this && aOther.m_nType == NSButtonType.Radio)
					{
						aOther.State = NSCellStateValue.Off;
					}
				}
			}
			else if (m_nType == NSButtonType.Switch || m_nType == NSButtonType.PushOnPushOff || m_nType == NSButtonType.Toggle || m_nType == NSButtonType.OnOff)
			{
				State = State == NSCellStateValue.On ? NSCellStateValue.Off : NSCellStateValue.On;
			}
			OnActivated();
		}

		public override string StringValue
		{
			get => Title;
			set => Title = value;
		}
	}

	public class NSImageView : NSControl
	{
		public NSImageView()
		{
		}

		public NSImageView(CGRect tFrame) : base(tFrame)
		{
		}

		public NSImage Image { get; set; }
		public NSImageAlignment ImageAlignment { get; set; }
		public NSImageScale ImageScaling { get; set; }
	}

	public class NSViewController : NSResponder
	{
		NSView m_aView;

		public NSViewController()
		{
		}

		public virtual NSView View
		{
			get
			{
				// The base LoadView does nothing here, so View stays null unless a subclass's
				// LoadView sets it or View is set directly. AppKit's LoadView loads the view from
				// the controller's nib.
				if (m_aView == null)
				{
					LoadView();
					if (m_aView != null)
					{
						ViewDidLoad();
					}
				}
				return m_aView;
			}
			set => m_aView = value;
		}

		public string Title { get; set; }

		public virtual void LoadView()
		{
		}

		public virtual void ViewDidLoad()
		{
		}

		public virtual void ViewDidLayout()
		{
		}

		public virtual void ViewWillAppear()
		{
		}

		public virtual void ViewDidAppear()
		{
		}

		public virtual void ViewWillDisappear()
		{
		}

		public virtual void ViewDidDisappear()
		{
		}
	}
}

namespace AppKit
{
	[Flags]
	public enum NSEventModifierMask : ulong
	{
		ShiftKeyMask = 131072,
		ControlKeyMask = 262144,
		AlternateKeyMask = 524288,
		CommandKeyMask = 1048576,
		NumericPadKeyMask = 2097152,
		HelpKeyMask = 4194304,
		FunctionKeyMask = 8388608,
		DeviceIndependentModifierFlagsMask = 4294901760,
	}

	[Flags]
	public enum NSTrackingAreaOptions : ulong { MouseEnteredAndExited = 1, MouseMoved = 2, ActiveInActiveApp = 64, InVisibleRect = 512 }

	/// <summary>A region of a view in which the owner is told of the mouse's moves.</summary>
	public class NSTrackingArea : NSObject
	{
		/// <summary>
		/// Every argument is ignored in this stub, so no tracking area sends MouseEntered,
		/// MouseExited or MouseMoved. In AppKit, the owner gets these for the rect.
		/// </summary>
		public NSTrackingArea(CGRect tRect, NSTrackingAreaOptions nOptions, NSObject aOwner, NSDictionary aUserInfo)
		{
		}
	}

	public enum NSEventType : ulong { LeftMouseDown = 1, RightMouseDown = 3, KeyDown = 10, ScrollWheel = 22 }

	/// <summary>The event types a monitor takes: bit n stands for the type of value n.</summary>
	[Flags]
	public enum NSEventMask : ulong { LeftMouseDown = 1 << 1, RightMouseDown = 1 << 3, KeyDown = 1 << 10, ScrollWheel = 1 << 22 }

	public delegate NSEvent LocalEventHandler(NSEvent aEvent);

	/// <summary>A keyboard or mouse event as the program is handed it.</summary>
	public class NSEvent : NSObject
	{
		public NSEventType Type { get; private set; }
		public CGPoint LocationInWindow { get; private set; }
		public NSEventModifierMask ModifierFlags { get; private set; }
		public string Characters { get; private set; } = string.Empty;
		public string CharactersIgnoringModifiers { get; private set; } = string.Empty;
		public ushort KeyCode { get; private set; }

		/// <summary>Where the mouse is on the screen: where the last mouse event happened.</summary>
		public static CGPoint CurrentMouseLocation { get; private set; }

		static readonly List<(NSEventMask, LocalEventHandler)> g_vMonitors = new List<(NSEventMask, LocalEventHandler)>();

		/// <summary>aHandler sees each event of the mask that the application receives; the stand-in's controls act on the event whatever it returns.</summary>
		public static NSObject AddLocalMonitorForEventsMatchingMask(NSEventMask nMask, LocalEventHandler aHandler)
		{
			g_vMonitors.Add((nMask, aHandler));
			return new NSObject();
		}

		/// <summary>The application receives an event the user makes (typing, a key, a click): the local monitors of its type see it, as AppKit's sendEvent hands it them.</summary>
		internal static void Receive(NSEventType nType, string sCharacters = "")
		{
			NSEvent aEvent = new NSEvent { Type = nType, Characters = sCharacters, CharactersIgnoringModifiers = sCharacters };
			foreach ((NSEventMask nMask, LocalEventHandler aHandler) in g_vMonitors.ToArray())
			{
				if (((ulong)nMask & (1UL << (int)nType)) != 0)
				{
					aHandler(aEvent);
				}
			}
		}

		/// <summary>
		/// nTime, nWindowNumber, aContext and fRepeat are ignored in this stub, so the event keeps
		/// no timestamp, window or repeat flag.
		/// </summary>
		public static NSEvent KeyEvent(NSEventType nType, CGPoint tLocation, NSEventModifierMask nFlags, double nTime, nint nWindowNumber, NSGraphicsContext aContext, string sCharacters, string sCharactersIgnoringModifiers, bool fRepeat, ushort nKeyCode)
		{
			return new NSEvent { Type = nType, LocationInWindow = tLocation, ModifierFlags = nFlags, Characters = sCharacters, CharactersIgnoringModifiers = sCharactersIgnoringModifiers, KeyCode = nKeyCode };
		}

		public static NSEvent MouseEvent(NSEventType nType, CGPoint tLocation, NSEventModifierMask nFlags, double nTime, nint nWindowNumber, NSGraphicsContext aContext, nint nEventNumber, nint nClickCount, float nPressure)
		{
			CurrentMouseLocation = tLocation;
			return new NSEvent { Type = nType, LocationInWindow = tLocation, ModifierFlags = nFlags };
		}
	}
}
