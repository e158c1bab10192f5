using System;
using AppKit;
using CoreGraphics;
using Galvira.AppBase;
using Galvira.Mac;
using Galvira.FinModel;

namespace Galvira.BankingForms
{
	/// <summary>
	/// Scroll wrapper for a ModelTableView that also shows a badge with the selection summary,
	/// placed next to the mouse or, when the mouse is outside, at the top-right corner.
	/// </summary>
	public class ScrollableModelTableView : NSScrollView
	{
		private const float MARGIN = 16;

		private NSTrackingArea m_aFocusTrackingArea;
		private readonly BadgeView m_aSelectionView;

		public ScrollableModelTableView(CGRect aFrame, BaseModelTableSource aSource, Model aModel) : base(aFrame)
		{
			HasVerticalScroller = true;
			HasHorizontalScroller = true;
			AutohidesScrollers = true;
						
			AutohidesScrollers = true;

			AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			AutoresizesSubviews = true;

			ModelTableView = new ModelTableView(new CGRect(0, 0, aFrame.Width, aFrame.Height), aSource, aModel);
			// The source needs the table reference before sorting and scrolling below, since they
			// call into it.
			aSource.Table = ModelTableView;

			// Sort
			var tableLayout = aSource.TableLayout;
			if (tableLayout != null) {
				var sortOrder = aSource.TableSortOrder;
				var inhibitSorting = tableLayout.TableInfo.InhibitSorting;
				var sortColumn = aSource.GetTableSortedColumnIdentifer();
				// Same rule as the source's comparer: sort only with a column, a real order, and
				// sorting allowed.
				if (sortColumn != null && sortOrder != TableSortOrder.None && !inhibitSorting) 
					ModelTableView.SortDescriptors = new[] { new Foundation.NSSortDescriptor(sortColumn, sortOrder == TableSortOrder.Ascending) };
			}

			// Add table to our scroll view / clip view for scrolling
			DocumentView = ModelTableView;

			ModelTableView.AutoResizeColumns(false);
			ResetScroll();

			m_aSelectionView = _CreateSelectionView();
			// MinXMargin and MinYMargin keep the badge in the top-right corner when the view resizes.
			m_aSelectionView.AutoresizingMask = NSViewResizingMask.MinXMargin | NSViewResizingMask.MinYMargin;
			_DefaultLocationSelectionView();
			AddSubview(m_aSelectionView);

			// Sets the badge's initial visibility and text for any selection made before the view
			// is shown.
			_SelectionViewRefresh();

			ModelTableView.SelectionChanged += SelectionChanged_Changed;

			// Fix improper background colors on OS earlier than Mojave
			if (!MacVersion.IsMojaveOrHigher() && !AppThemeImplBase<NSColor>.Singleton.IsLightTheme) {
				HorizontalScroller.WantsLayer = true;
				HorizontalScroller.Layer.BackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground.CGColor;
				VerticalScroller.WantsLayer = true;
				VerticalScroller.Layer.BackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground.CGColor;
			}
		}

		public ModelTableView ModelTableView { get; private set; }

		public override void ViewDidMoveToWindow()
		{
			base.ViewDidMoveToWindow();
			// The tracking area follows the visible rect (InVisibleRect), so it keeps up with any
			// resize; it is rebuilt whenever the window changes.
			_UpdateTrackingArea();
		}

		protected override void Dispose(bool disposing)
		{
			// Teardown runs before the base dispose so the event handler and tracking area are
			// removed while the native view still exists; a finalizer leaves the views alone.
			if (disposing)
				Teardown();
			base.Dispose(disposing);
		}

		public void Teardown()
		{
			if (ModelTableView != null) {
				ModelTableView.SelectionChanged -= SelectionChanged_Changed;
				ModelTableView.Remove();
				ModelTableView = null;
			}
			if (m_aFocusTrackingArea != null) {
				RemoveTrackingArea(m_aFocusTrackingArea);
			}
		}

		public override void ViewDidEndLiveResize()
		{
			base.ViewDidEndLiveResize();
			_UpdateTrackingArea();

			_SelectionViewRefresh();
		}

		public override void MouseMoved(NSEvent theEvent)
		{
			base.MouseMoved(theEvent);
			_UpdateSelectionViewLocation(theEvent);
		}

		public override void MouseEntered(NSEvent theEvent)
		{
			base.MouseEntered(theEvent);
			_UpdateSelectionViewLocation(theEvent);
		}

		public override void MouseExited(NSEvent theEvent)
		{
			base.MouseExited(theEvent);
			_SelectionViewRefresh();
		}

		public void ResetScroll()
		{
			if (ModelTableView == null || ModelTableView.ModelViewTableSource == null)
				return;

			ModelTableView.ResetScroll();
		}
		void SelectionChanged_Changed(object o, EventArgs e)
		{
			_SelectionViewRefresh();
		}

		private void _UpdateTrackingArea()
		{
			// Only one tracking area is kept; the old one is removed before its replacement is
			// added.
			if (m_aFocusTrackingArea != null)
				RemoveTrackingArea(m_aFocusTrackingArea);

			var nOptions = NSTrackingAreaOptions.MouseEnteredAndExited | NSTrackingAreaOptions.MouseMoved | NSTrackingAreaOptions.ActiveInActiveApp | NSTrackingAreaOptions.InVisibleRect;
			m_aFocusTrackingArea = new NSTrackingArea(Bounds, nOptions, this, null);
			AddTrackingArea(m_aFocusTrackingArea);
		}

		private void _DefaultLocationSelectionView()
		{
			// Puts the badge MARGIN (16) points in from the right and top edges of this view's
			// frame.
			m_aSelectionView.SetFrameOrigin(new CGPoint(Frame.Width - MARGIN - m_aSelectionView.Frame.Width, Frame.Height - MARGIN - m_aSelectionView.Frame.Height));
		}

		private void _UpdateSelectionViewLocation(NSEvent theEvent)
		{
			// Position it next to the mouse
			var aMouseLoc = ConvertPointFromView(Window.ConvertRectFromScreen(new CGRect(NSEvent.CurrentMouseLocation, CGSize.Empty)).Location, Window.ContentView);
			// The badge starts 16 points to the right of the cursor, so it does not sit under the
			// pointer.
			var nXOffset = (int)aMouseLoc.X + (int)MARGIN;
			var nYOffset = (int)aMouseLoc.Y;

			aMouseLoc = new CGPoint(nXOffset, nYOffset);
			m_aSelectionView.SetFrameOrigin(aMouseLoc);

			_SelectionViewRefresh();
		}

		private BadgeView _CreateSelectionView()
		{
			return new BadgeView(18)
			{
				Padding = new CGSize(4, 2),
				BackgroundColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBranding.ColorWithAlphaComponent(0.8f),
				TextColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBrandingText
			};
		}

		private void _SelectionViewRefresh()
		{
			// ModelTableView is null after Teardown, so this must not run after the view has been
			// torn down.
			var sText = ModelTableView.GetSelectionText() ?? string.Empty;
			if (string.IsNullOrEmpty(sText)) {
				m_aSelectionView.Hidden = true;
			}
			else {
				m_aSelectionView.Hidden = false;
				m_aSelectionView.StringValue = sText;
			}
			
			// Move the selection view back to its default location when the mouse is outside
			if (Window != null) {
				var aMouseLoc = ConvertPointFromView(Window.ConvertRectFromScreen(new CGRect(NSEvent.CurrentMouseLocation, CGSize.Empty)).Location, Window.ContentView);
				// When the mouse is outside, the badge returns to the corner instead of staying at
				// the last mouse position.
				if (!Bounds.Contains(aMouseLoc)) {
					_DefaultLocationSelectionView();
				}
			}
		}
	}
}
