// Stand-in for Apple's AppKit (macOS only): tab views. A tab view shows the view of its selected
// item as its subview; selecting an item, as a click on its tab does, raises DidSelect.
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace AppKit
{
	public enum NSTabViewType : ulong { NSNoTabsNoBorder = 6 }

	public class NSTabViewItemEventArgs : EventArgs
	{
		public NSTabViewItemEventArgs(NSTabViewItem aItem)
		{
			Item = aItem;
		}

		public NSTabViewItem Item { get; }
	}

	public class NSTabViewItem : NSObject
	{
		public NSTabViewItem(NSObject aIdentifier)
		{
			Identifier = aIdentifier;
		}

		public NSObject Identifier { get; set; }
		public string Label { get; set; } = string.Empty;
		public NSView View { get; set; }
	}

	public class NSTabView : NSView
	{
		readonly List<NSTabViewItem> m_vItems = new List<NSTabViewItem>();

		public NSTabView(CGRect tFrame) : base(tFrame)
		{
		}

		public event EventHandler<NSTabViewItemEventArgs> DidSelect;

		public bool DrawsBackground { get; set; }
		public NSTabViewType TabViewType { get; set; }
		public NSTabViewItem[] Items => m_vItems.ToArray();
		public nint Count => m_vItems.Count;
		public NSTabViewItem Selected { get; private set; }

		/// <summary>Adds the item; the first one added is selected.</summary>
		public void Add(NSTabViewItem aItem)
		{
			m_vItems.Add(aItem);
			if (Selected == null)
			{
				Select(aItem.Identifier);
			}
		}

		public void Remove(NSTabViewItem aItem)
		{
			m_vItems.Remove(aItem);
			if (Selected == aItem)
			{
				aItem.View?.RemoveFromSuperview();
				Selected = null;
				if (m_vItems.Count > 0)
				{
					Select(m_vItems[0].Identifier);
				}
			}
		}

		public NSTabViewItem Item(nint nIndex) => m_vItems[(int)nIndex];

		public nint IndexOf(NSObject aIdentifier) => m_vItems.FindIndex(aItem => Equals(aItem.Identifier, aIdentifier));

		/// <summary>Selects the item of that identifier, as a click on its tab does: its view is shown and DidSelect is raised.</summary>
		public void Select(NSObject aIdentifier)
		{
			nint nIndex = IndexOf(aIdentifier);
			if (nIndex < 0 || m_vItems[(int)nIndex] == Selected)
			{
				return;
			}
			Selected?.View?.RemoveFromSuperview();
			Selected = m_vItems[(int)nIndex];
			if (Selected.View != null)
			{
				Selected.View.Frame = new CGRect(CGPoint.Empty, Frame.Size);
				AddSubview(Selected.View);
			}
			DidSelect?.Invoke(this, new NSTabViewItemEventArgs(Selected));
		}
	}
}
