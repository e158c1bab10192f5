// Stand-in for Apple's AppKit tables and scroll views (macOS only): the table asks its data source
// for the row count and values and its delegate for the views and heights of the rows, keeps
// columns, selection and sort descriptors, and a click on its header sorts by that column.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ObjCRuntime;

namespace Foundation
{
	public class NSIndexSet : NSObject, IEnumerable<nuint>
	{
		protected readonly SortedSet<nuint> m_vIndexes = new SortedSet<nuint>();

		public NSIndexSet()
		{
		}

		public NSIndexSet(nint nIndex)
		{
			m_vIndexes.Add((nuint)nIndex);
		}

		public NSIndexSet(nuint nIndex)
		{
			m_vIndexes.Add(nIndex);
		}

		public NSIndexSet(IEnumerable<nuint> vIndexes)
		{
			m_vIndexes.UnionWith(vIndexes);
		}

		public static NSIndexSet FromNSRange(NSRange tRange) => new NSIndexSet(Enumerable.Range((int)tRange.Location, (int)tRange.Length).Select(n => (nuint)n));

		public nuint Count => (nuint)m_vIndexes.Count;
		/// <summary>
		/// An empty set gives nuint.MaxValue in this stub. AppKit gives NSNotFound, which is the
		/// largest signed integer, not the largest unsigned one.
		/// </summary>
		public nuint FirstIndex => m_vIndexes.Count > 0 ? m_vIndexes.Min : nuint.MaxValue;
		public bool Contains(nuint nIndex) => m_vIndexes.Contains(nIndex);
		public nuint[] ToArray() => m_vIndexes.ToArray();

		public IEnumerator<nuint> GetEnumerator() => m_vIndexes.GetEnumerator();
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public class NSMutableIndexSet : NSIndexSet
	{
		public NSMutableIndexSet()
		{
		}

		public void Add(nuint nIndex) => m_vIndexes.Add(nIndex);
		public void Remove(nuint nIndex) => m_vIndexes.Remove(nIndex);
	}

	public class NSSortDescriptor : NSObject
	{
		public NSSortDescriptor(string sKey, bool fAscending)
		{
			Key = sKey;
			Ascending = fAscending;
		}

		public string Key { get; }
		public bool Ascending { get; }
		public NSSortDescriptor ReversedSortDescriptor => new NSSortDescriptor(Key, !Ascending);
	}
}

namespace AppKit
{
	[Flags]
	public enum NSTableColumnResizing : ulong { Autoresizing = 1, UserResizingMask = 2 }
	public enum NSTableViewColumnAutoresizingStyle : ulong { LastColumnOnly = 4 }
	public enum NSTableViewSelectionHighlightStyle : long { None = -1 }
	public enum NSTableViewStyle : long { Inset = 2 }
	[Flags]
	public enum NSTableViewAnimation : ulong { Fade = 1 }

	public class NSTableColumn : NSObject
	{
		public NSTableColumn(string sIdentifier)
		{
			Identifier = sIdentifier;
		}

		public NSTableColumn(NativeHandle aHandle) : base(aHandle)
		{
		}

		public string Identifier { get; set; }
		NFloat m_nWidth = 100;

		/// <summary>A change of width in a table is told to the table's delegate.</summary>
		public NFloat Width
		{
			get => m_nWidth;
			set
			{
				if (m_nWidth != value)
				{
					m_nWidth = value;
					TableView?.Delegate?.ColumnDidResize(new NSNotification("NSTableViewColumnDidResizeNotification", TableView));
				}
			}
		}

		public NFloat MinWidth { get; set; } = 10;
		public bool Hidden { get; set; }
		public string HeaderToolTip { get; set; }
		public NSTableColumnResizing ResizingMask { get; set; } = NSTableColumnResizing.Autoresizing | NSTableColumnResizing.UserResizingMask;
		public NSSortDescriptor SortDescriptorPrototype { get; set; }
		public NSTableHeaderCell HeaderCell { get; } = new NSTableHeaderCell();
		public NSTableView TableView { get; internal set; }
	}

	public class NSTableHeaderCell : NSObject
	{
		public string Title { get; set; } = string.Empty;
		public NSFont Font { get; set; }
		public NSTextAlignment Alignment { get; set; }
		public NSImage Image { get; set; }
		public bool Enabled { get; set; } = true;
	}

	/// <summary>The header of a table: a mouse-down over a column sorts the table by it.</summary>
	public class NSTableHeaderView : NSView
	{
		public NSTableHeaderView(CGRect tFrame) : base(tFrame)
		{
		}

		public NSTableView TableView { get; internal set; }

		public override void MouseDown(NSEvent aEvent)
		{
			NSTableColumn aColumn = TableView?.ColumnAtX(ConvertPointFromView(aEvent.LocationInWindow, null).X);
			if (aColumn?.SortDescriptorPrototype != null)
			{
				NSSortDescriptor aFirst = TableView.SortDescriptors.FirstOrDefault();
				NSSortDescriptor aNew = aFirst != null && aFirst.Key == aColumn.SortDescriptorPrototype.Key ? aFirst.ReversedSortDescriptor : aColumn.SortDescriptorPrototype;
				TableView.SortDescriptors = new[] { aNew }.Concat(TableView.SortDescriptors.Where(aSort => aSort.Key != aNew.Key)).ToArray();
			}
		}
	}

	public class NSTableRowView : NSView
	{
		public NSColor BackgroundColor { get; set; }
		public bool Selected { get; set; }
		public NSTableViewSelectionHighlightStyle SelectionHighlightStyle { get; set; }
	}

	public class NSTableViewDataSource : NSObject
	{
		public NSTableViewDataSource()
		{
		}

		public NSTableViewDataSource(NativeHandle aHandle) : base(aHandle)
		{
		}

		public virtual nint GetRowCount(NSTableView aTableView) => 0;
		public virtual NSObject GetObjectValue(NSTableView aTableView, NSTableColumn aTableColumn, nint nRow) => null;

		public virtual void SortDescriptorsChanged(NSTableView aTableView, NSSortDescriptor[] vOldDescriptors)
		{
		}
	}

	public class NSTableViewDelegate : NSObject
	{
		public virtual NSView GetViewForItem(NSTableView aTableView, NSTableColumn aTableColumn, nint nRow) => null;
		public virtual NFloat GetRowHeight(NSTableView aTableView, nint nRow) => aTableView.RowHeight;
		public virtual NSTableRowView CoreGetRowView(NSTableView aTableView, nint nRow) => null;

		public virtual void DidAddRowView(NSTableView aTableView, NSTableRowView aRowView, nint nRow)
		{
		}

		public virtual void SelectionDidChange(NSNotification aNotification)
		{
		}

		public virtual void ColumnDidResize(NSNotification aNotification)
		{
		}

		public virtual bool ShouldSelectRow(NSTableView aTableView, nint nRow) => true;
	}

	/// <summary>
	/// A table: ReloadData asks the data source for the rows; the rows' views are made when they
	/// are asked for, from the delegate, and kept until the next reload.
	/// </summary>
	public class NSTableView : NSControl
	{
		readonly List<NSTableColumn> m_vColumns = new List<NSTableColumn>();
		readonly Dictionary<nint, NSTableRowView> m_vRowViews = new Dictionary<nint, NSTableRowView>();
		NSMutableIndexSet m_vSelected = new NSMutableIndexSet();
		NSSortDescriptor[] m_vSortDescriptors = new NSSortDescriptor[0];
		NSTableHeaderView m_aHeaderView;
		nint m_nRowCount = -1;

		public NSTableView()
		{
			HeaderView = new NSTableHeaderView(new CGRect(0, 0, 0, 24));
		}

		public NSTableView(CGRect tFrame) : base(tFrame)
		{
			HeaderView = new NSTableHeaderView(new CGRect(0, 0, tFrame.Width, 24));
		}

		public NSTableView(NativeHandle aHandle) : base(aHandle)
		{
		}

		public event EventHandler SelectionDidChange;
		public event EventHandler DoubleClick;

		public NSTableViewDataSource DataSource { get; set; }
		public NSTableViewDelegate Delegate { get; set; }
		public NFloat RowHeight { get; set; } = 17;
		public CGSize IntercellSpacing { get; set; } = new CGSize(3, 2);
		public bool AllowsMultipleSelection { get; set; }
		public NSColor BackgroundColor { get; set; }
		public NSTableViewColumnAutoresizingStyle ColumnAutoresizingStyle { get; set; }
		public NSTableViewStyle Style { get; set; }
		public NSFocusRingType FocusRingType { get; set; }
		public override bool IsFlipped => true;

		public NSTableHeaderView HeaderView
		{
			get => m_aHeaderView;
			set
			{
				m_aHeaderView = value;
				if (value != null)
				{
					value.TableView = this;
				}
			}
		}

		#region Columns

		public NSTableColumn[] TableColumns() => m_vColumns.ToArray();

		public void AddColumn(NSTableColumn aColumn)
		{
			m_vColumns.Add(aColumn);
			aColumn.TableView = this;
		}

		public void RemoveColumn(NSTableColumn aColumn)
		{
			m_vColumns.Remove(aColumn);
			aColumn.TableView = null;
		}

		public nint FindColumn(string sIdentifier) => m_vColumns.FindIndex(aColumn => aColumn.Identifier == sIdentifier);

		internal NSTableColumn ColumnAtX(NFloat x)
		{
			foreach (NSTableColumn aColumn in m_vColumns.Where(aColumn => !aColumn.Hidden))
			{
				if (x < aColumn.Width + IntercellSpacing.Width)
				{
					return aColumn;
				}
				x -= aColumn.Width + IntercellSpacing.Width;
			}
			return null;
		}

		/// <summary>Fits the columns into the table's width: the last column takes what is left.</summary>
		public override void SizeToFit() => SizeLastColumnToFit();

		public void SizeLastColumnToFit()
		{
			NSTableColumn aLast = m_vColumns.LastOrDefault(aColumn => !aColumn.Hidden);
			if (aLast != null)
			{
				NFloat nOthers = m_vColumns.Where(aColumn => !aColumn.Hidden && aColumn != aLast).Aggregate((NFloat)0, (n, aColumn) => n + aColumn.Width + IntercellSpacing.Width);
				aLast.Width = NFloat.Max(aLast.MinWidth, Frame.Width - nOthers);
			}
		}

		#endregion

		#region Rows

		public nint RowCount
		{
			get
			{
				if (m_nRowCount < 0)
				{
					m_nRowCount = DataSource?.GetRowCount(this) ?? 0;
				}
				return m_nRowCount;
			}
		}

		/// <summary>Asks the data source again; the rows' views are made anew when asked for.</summary>
		public virtual void ReloadData()
		{
			m_nRowCount = -1;
			m_vRowViews.Clear();
			nint nRows = RowCount;
			foreach (nuint nRow in m_vSelected.ToArray().Where(nRow => (nint)nRow >= nRows))
			{
				m_vSelected.Remove(nRow);
			}
			SetFrameSize(new CGSize(Frame.Width, nRows * (RowHeight + IntercellSpacing.Height)));
		}

		public void NoteNumberOfRowsChanged()
		{
			m_nRowCount = -1;
		}

		/// <summary>
		/// Both do nothing in this stub. In AppKit, the row inserts and removals made between
		/// BeginUpdates and EndUpdates are animated together as one change.
		/// </summary>
		public void BeginUpdates()
		{
		}

		public void EndUpdates()
		{
		}

		/// <summary>
		/// The animation argument is ignored here, and the rows are only renumbered. A kept view
		/// moves down by the number of inserted indexes at or before it: with views kept for rows 2
		/// and 5, inserting {3} moves 5 to 6 and leaves 2. The new rows' views are made when first
		/// asked for. AppKit animates the new rows in.
		/// </summary>
		public void InsertRows(NSIndexSet vIndexes, NSTableViewAnimation nAnimation)
		{
			m_nRowCount = -1;
			foreach (nint nRow in m_vRowViews.Keys.Where(nRow => vIndexes.Any(nNew => (nint)nNew <= nRow)).OrderByDescending(nRow => nRow).ToArray())
			{
				m_vRowViews[nRow + vIndexes.Count(nNew => (nint)nNew <= nRow)] = m_vRowViews[nRow];
				m_vRowViews.Remove(nRow);
			}
		}

		/// <summary>The view of a row, made with its cell views from the delegate.</summary>
		public NSTableRowView GetRowView(nint nRow, bool fMakeIfNecessary)
		{
			if (m_vRowViews.TryGetValue(nRow, out NSTableRowView aRowView) || !fMakeIfNecessary || nRow < 0 || nRow >= RowCount)
			{
				return aRowView;
			}
			aRowView = Delegate?.CoreGetRowView(this, nRow) ?? new NSTableRowView();
			NFloat nHeight = Delegate?.GetRowHeight(this, nRow) ?? RowHeight;
			// Each row is placed at nRow times (RowHeight + IntercellSpacing.Height), whatever
			// heights the delegate gives the rows above it. Rows of other heights therefore
			// overlap or leave gaps here, while AppKit stacks rows by their actual heights.
			aRowView.Frame = new CGRect(0, nRow * (RowHeight + IntercellSpacing.Height), Frame.Width, nHeight);
			aRowView.Selected = m_vSelected.Contains((nuint)nRow);
			NFloat x = 0;
			foreach (NSTableColumn aColumn in m_vColumns.Where(aColumn => !aColumn.Hidden))
			{
				NSView aCell = Delegate?.GetViewForItem(this, aColumn, nRow);
				if (aCell != null)
				{
					aCell.Frame = new CGRect(x, 0, aColumn.Width, nHeight);
					aCell.Identifier ??= aColumn.Identifier;
					aRowView.AddSubview(aCell);
				}
				x += aColumn.Width + IntercellSpacing.Width;
			}
			m_vRowViews[nRow] = aRowView;
			AddSubview(aRowView);
			Delegate?.DidAddRowView(this, aRowView, nRow);
			return aRowView;
		}

		/// <summary>The cell view of a column in a row, made if need be.</summary>
		public NSView GetView(nint nColumn, nint nRow, bool fMakeIfNecessary)
		{
			string sIdentifier = nColumn >= 0 && nColumn < m_vColumns.Count ? m_vColumns[(int)nColumn].Identifier : null;
			return GetRowView(nRow, fMakeIfNecessary)?.Subviews.FirstOrDefault(aView => aView.Identifier == sIdentifier);
		}

		/// <summary>A view for reuse; the stand-in keeps none, so the caller makes a new one.</summary>
		public NSView MakeView(string sIdentifier, NSObject aOwner) => null;

		public nint GetRow(CGPoint tPoint)
		{
			// Like RectForRow, this treats every row as RowHeight high and ignores the delegate's
			// GetRowHeight, which AppKit takes into account.
			nint nRow = (nint)Math.Floor((double)(tPoint.Y / (RowHeight + IntercellSpacing.Height)));
			return nRow >= 0 && nRow < RowCount ? nRow : -1;
		}

		public CGRect RectForRow(nint nRow) => new CGRect(0, nRow * (RowHeight + IntercellSpacing.Height), Frame.Width, RowHeight);

		public void ScrollRowToVisible(nint nRow)
		{
			// This always puts the row at the top of the clip view. AppKit scrolls only when the
			// row is not fully visible, and then only as far as needed.
			if (Superview?.Superview is NSScrollView aScrollView && nRow >= 0)
			{
				aScrollView.ContentView.Bounds = new CGRect(new CGPoint(0, RectForRow(nRow).Y), aScrollView.ContentView.Bounds.Size);
			}
		}

		#endregion

		#region Selection

		public NSIndexSet SelectedRows => new NSIndexSet(m_vSelected);
		public nint SelectedRowCount => (nint)m_vSelected.Count;
		public nint SelectedRow => m_vSelected.Count > 0 ? (nint)m_vSelected.FirstIndex : -1;

		public void SelectRow(nint nRow, bool fByExtendingSelection)
		{
			SelectRows(new NSIndexSet(nRow), fByExtendingSelection);
		}

		public void SelectRows(NSIndexSet vIndexes, bool fByExtendingSelection)
		{
			NSMutableIndexSet vSelected = new NSMutableIndexSet();
			foreach (nuint nRow in (fByExtendingSelection ? m_vSelected.Concat(vIndexes) : vIndexes).Where(nRow => (nint)nRow < RowCount && Delegate?.ShouldSelectRow(this, (nint)nRow) != false))
			{
				vSelected.Add(nRow);
			}
			_SetSelection(vSelected);
		}

		public void DeselectAll(NSObject aSender) => _SetSelection(new NSMutableIndexSet());

		public void SelectAll(NSObject aSender)
		{
			if (AllowsMultipleSelection)
			{
				SelectRows(NSIndexSet.FromNSRange(new NSRange(0, RowCount)), false);
			}
		}

		void _SetSelection(NSMutableIndexSet vSelected)
		{
			if (vSelected.SequenceEqual(m_vSelected))
			{
				return;
			}
			m_vSelected = vSelected;
			foreach (KeyValuePair<nint, NSTableRowView> aPair in m_vRowViews)
			{
				aPair.Value.Selected = m_vSelected.Contains((nuint)aPair.Key);
			}
			NSNotification aNotification = new NSNotification("NSTableViewSelectionDidChangeNotification", this);
			Delegate?.SelectionDidChange(aNotification);
			SelectionDidChange?.Invoke(this, new NSNotificationEventArgs(aNotification));
		}

		/// <summary>A double click on a row, as the user gives it.</summary>
		public void PerformDoubleClick(nint nRow)
		{
			SelectRow(nRow, false);
			DoubleClick?.Invoke(this, EventArgs.Empty);
		}

		#endregion

		#region Sorting

		public NSSortDescriptor[] SortDescriptors
		{
			get => m_vSortDescriptors;
			set
			{
				NSSortDescriptor[] vOld = m_vSortDescriptors;
				m_vSortDescriptors = value ?? new NSSortDescriptor[0];
				DataSource?.SortDescriptorsChanged(this, vOld);
			}
		}

		#endregion
	}

	public class NSClipView : NSView
	{
	}

	public class NSScroller : NSView
	{
	}

	public class NSScrollView : NSView
	{
		NSView m_aDocumentView;

		public NSScrollView()
		{
			_Init();
		}

		public NSScrollView(CGRect tFrame) : base(tFrame)
		{
			_Init();
		}

		void _Init()
		{
			ContentView = new NSClipView();
			ContentView.Frame = new CGRect(CGPoint.Empty, Frame.Size);
			ContentView.AutoresizingMask = NSViewResizingMask.WidthSizable | NSViewResizingMask.HeightSizable;
			AddSubview(ContentView);
		}

		public NSClipView ContentView { get; private set; }
		public NSScroller VerticalScroller { get; set; } = new NSScroller();
		public NSScroller HorizontalScroller { get; set; } = new NSScroller();
		public bool HasVerticalScroller { get; set; }
		public bool HasHorizontalScroller { get; set; }
		public bool HasVerticalRuler { get; set; }
		public bool HasHorizontalRuler { get; set; }
		public bool AutohidesScrollers { get; set; }
		public bool DrawsBackground { get; set; } = true;
		public NFloat VerticalLineScroll { get; set; }

		public NSView DocumentView
		{
			get => m_aDocumentView;
			set
			{
				m_aDocumentView?.RemoveFromSuperview();
				m_aDocumentView = value;
				if (value != null)
				{
					ContentView.AddSubview(value);
				}
			}
		}

		public virtual void ViewDidEndLiveResize()
		{
		}
	}
}
