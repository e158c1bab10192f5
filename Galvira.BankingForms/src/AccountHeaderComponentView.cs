/*
 * Draws one custom row for an NSMenu that shows an account's icon, name and description, and turns
 * clicks and keys on that row into the menu item's action. The constructor copies the account's
 * image, name and description once, and DrawRect paints the highlight, icon and two text lines
 * from those copies. The menu item's Highlighted state is the only selection flag the row
 * consults. MouseUp and the Return, Space and Enter keys go through _SelectItemAndCloseMenu, which
 * fires the action via _SelectItem and then cancels menu tracking; other keys on a highlighted row
 * fire the action but leave the menu open.
 */
namespace Galvira.BankingForms
{
  using System;
  using System.Drawing;
  using System.Runtime.InteropServices;

  using AppKit;
  using CoreGraphics;
  using Foundation;

  using Galvira.AppBase;
  using Galvira.AppTool;
  using Galvira.Forms;
  using Galvira.FinModel;

  public class AccountHeaderComponentView : NSView
  {
    #region Private Constants
    //──────────────────────────────────────────────────────────────────────
    //  Private Constants
    //──────────────────────────────────────────────────────────────────────

    private const float HEIGHT = 52;
    private const int VPADDING = 8;
    private const int ICONSIZE = 36;

    #endregion
    #region Private Fields
    //──────────────────────────────────────────────────────────────────────
    //  Private Fields
    //──────────────────────────────────────────────────────────────────────

    private NFloat m_nLeftMargin  = 8;
    private NFloat m_nRightMargin = 8;

    private NSMenuItem        m_aMenuItem;
    private NSImage           m_aAcctImage;
    private string            m_sAcctName;
    private string            m_sAcctDesc;

    #endregion
    #region Constructors
    //──────────────────────────────────────────────────────────────────────
    //  Constructors
    //──────────────────────────────────────────────────────────────────────

    public AccountHeaderComponentView(NFloat fWidth, Acct aAcct, NSMenuItem aMenuItem) : base(new CGRect(0, 0, fWidth, HEIGHT))
    {
      // The frame is fixed at the caller's width and HEIGHT (52) points; a null info string
      // becomes empty so DrawRect always has text to measure.
      m_aMenuItem       = aMenuItem;
      m_aAcctImage      = FinModelImages.GetImage(FormIconsSourceCollection.Singleton, aAcct);
      m_sAcctName       = aAcct.AcctName;
      m_sAcctDesc       = aAcct.AcctInfoDisplayString ?? string.Empty;

      // Marking the view as an enabled accessibility element with the menu-item role lets
      // assistive tools announce the row by the account name.
      this.AccessibilityTitle    = m_sAcctName;
      this.AccessibilityRole     = NSAccessibilityRoles.MenuItemRole;
      this.AccessibilityElement  = true;
      this.AccessibilityEnabled  = true;
    }

    #endregion
    #region NSView overrides
    //──────────────────────────────────────────────────────────────────────
    //  NSView overrides
    //──────────────────────────────────────────────────────────────────────

    protected override void Dispose(bool disposing)
    {
      // The base class is disposed first, then the cached image reference is dropped; with a null
      // image DrawRect skips the icon.
      base.Dispose(disposing);

      m_aAcctImage = null;
    }

    public override void MouseUp(NSEvent theEvent)
    {
      // A click anywhere in the row fires the item's action and closes the menu, whether or not
      // the row is highlighted.
      _SelectItemAndCloseMenu();
    }

    public override void KeyDown(NSEvent theEvent)
    {
      // Each key-down is offered to PerformKeyEquivalent first, so Return, Space and Enter can
      // select this row, and is then passed to the base class in every case, even when already
      // handled.
      PerformKeyEquivalent(theEvent);
      base.KeyDown(theEvent);
    }

    /// <summary>
    /// Accepting and keeping first-responder status lets the row receive KeyDown while the menu is
    /// open.
    /// </summary>
    public override bool AcceptsFirstResponder()
    {
      return true;
    }

    public override bool BecomeFirstResponder()
    {
      return true;
    }

    public override bool ResignFirstResponder()
    {
      return true;
    }

    public override bool CanBecomeKeyView => true;

    public override bool PerformKeyEquivalent(NSEvent key)
    {
      if (key.Type == NSEventType.KeyDown)
      {
        switch (key.KeyCode)
        {
          // Virtual key codes: Return, Space and keypad Enter select the highlighted item and
          // close the menu; every row's view is asked, so the others leave the key alone.
          case 36:  // Return
          case 49:  // Space
          case 76:  // Enter
            // A row that is not highlighted declines, so only the highlighted row acts on the key.
            if (!m_aMenuItem.Highlighted)
            {
              return false;
            }
            _SelectItemAndCloseMenu();
            return true;
          default:
            // Other keys go to the base class first; if this row is highlighted afterwards its
            // action fires without closing the menu, and the base result is returned unchanged.
            bool fHandled = base.PerformKeyEquivalent(key);
            if (m_aMenuItem.Highlighted)
            {
              _SelectItem();
            }
            return fHandled;  
        }
      }
      else
      {
        return base.PerformKeyEquivalent(key);
      }
    }

    #endregion
    #region Public Properties and Drawing
    //──────────────────────────────────────────────────────────────────────
    //  Public Properties and Drawing
    //──────────────────────────────────────────────────────────────────────

    public static float Height => HEIGHT;

    /// <summary>
    /// Not flipped: y is measured up from the bottom, so in DrawRect larger y values sit higher in
    /// the row.
    /// </summary>
    public override bool IsFlipped => false;

    /// <summary>
    /// Used as the icon's x position and subtracted twice when DrawRect computes the text width; a
    /// new value shows on the next redraw.
    /// </summary>
    public NFloat LeftMargin
    {
      get => m_nLeftMargin;

      set => m_nLeftMargin = value;
    }

    public NFloat RightMargin
    {
      get => m_nRightMargin;

      set => m_nRightMargin = value;
    }

    public override void DrawRect(CGRect dirtyRect)
    {
      // The selected background fills the whole bounds before the icon and text, so they draw on
      // top of it.
      if (m_aMenuItem.Highlighted)
      {
        AppThemeImplBase<NSColor>.Singleton.ShinyColorBackgroundSelected.SetFill();
        NSGraphics.RectFill(this.Bounds);
      }

      CGSize aIconSize = CGSize.Empty;
      if (m_aAcctImage != null)
      {
        // The source rectangle starts 12 points up from the image's bottom edge and the
        // destination has the same reduced height, so the bottom 12 points of the image are left
        // out; the icon sits VPADDING (8) above the row's bottom.
        CGRect aIconRect = new CGRect(m_nLeftMargin, VPADDING, m_aAcctImage.Size.Width, m_aAcctImage.Size.Height - 12);
        CGRect anImageRect = new CGRect(0, 12, m_aAcctImage.Size.Width, m_aAcctImage.Size.Height - 12);
        m_aAcctImage.Draw(aIconRect, anImageRect, NSCompositingOperation.SourceOver, 1);
        // The full image size, not the cropped one, sets the text offset below.
        aIconSize = m_aAcctImage.Size;
      }

      // With the default 8-point margin, a 36-point-wide image and a 300-point row: 300 - 8 - 36 -
      // 8 - 8 = 240 points of text width, starting at x = 8 + 36 + 8 = 52.
      NFloat nTextWidth = this.Frame.Width - m_nLeftMargin - aIconSize.Width - VPADDING - m_nLeftMargin;
      // In a 52-point row the name's box starts at y = 52 - 18 - 8 = 26 and the description's at
      // 26 - 14 = 12, so the name sits above the description.
      _DrawString(m_sAcctName, AppThemeImplBase<NSColor>.Singleton.GetFont(AppThemeFonts.Body1), AppThemeImplBase<NSColor>.Singleton.ShinyColorTextPrimary, new CGRect(m_nLeftMargin + aIconSize.Width + VPADDING, this.Frame.Height - 18 - VPADDING, nTextWidth, 18));
      _DrawString(m_sAcctDesc ?? string.Empty, AppThemeImplBase<NSColor>.Singleton.GetFont(AppThemeFonts.Body2), AppThemeImplBase<NSColor>.Singleton.ShinyColorTextSecondary, new CGRect(m_nLeftMargin + aIconSize.Width + VPADDING, this.Frame.Height - 18 - VPADDING - 14, nTextWidth, 14));

      base.DrawRect(dirtyRect);
    }

    #endregion
    #region Private Methods
    //──────────────────────────────────────────────────────────────────────
    //  Private Methods
    //──────────────────────────────────────────────────────────────────────

    private void _DrawString(string sMessage, NSFont aFont, NSColor aColor, CGRect aRect)
    {
      NSObject[]     aAttributeValues = { aFont, aColor };
      NSObject[]     aAttributeKeys   = { NSStringAttributeKey.Font, NSStringAttributeKey.ForegroundColor };
      NSDictionary   anAttributes     = NSDictionary.FromObjectsAndKeys(aAttributeValues, aAttributeKeys);
      NSString       aNSString        = new NSString(sMessage);
      // The text is measured against a 9999 by 9999 area, so the drawn frame takes its size from
      // the string's own extent and only its origin from aRect.
      CGRect         aStringRect      = aNSString.BoundingRectWithSize(new CGSize(9999, 9999), NSStringDrawingOptions.UsesLineFragmentOrigin, anAttributes);
      CGRect         aStringFrame     = new CGRect(aRect.Location.X, aRect.Location.Y, aStringRect.Size.Width, aStringRect.Size.Height);
      aNSString.DrawInRect(aStringFrame, anAttributes);
    }

    private void _SelectItem()
    {
      // The item's position in its menu is looked up because PerformActionForItem takes an index.
      nint nItemIndex = Array.IndexOf(m_aMenuItem.Menu.Items, m_aMenuItem);
      m_aMenuItem.Menu.PerformActionForItem(nItemIndex);

      // This row and every other row with a custom view are marked for redraw, so each repaints
      // from the current Highlighted state after the action runs.
      SetNeedsDisplayInRect(Bounds);
      foreach (NSMenuItem aMenuItem in m_aMenuItem.Menu.Items)
      {
        if (aMenuItem.View != null)
        {
          aMenuItem.View.SetNeedsDisplayInRect(aMenuItem.View.Bounds);
        }
      }
    }

    private void _SelectItemAndCloseMenu()
    {
      _SelectItem();
      // Cancelling tracking after the action closes the menu.
      m_aMenuItem.Menu.CancelTracking();
    }

    #endregion
  }
}
