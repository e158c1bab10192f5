using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.FinModel;

namespace Galvira.BankingViews
{
	/// <summary>
	/// Picks one category from those the objects of the open wallet have, in a small window beside
	/// the view it is shown for; it closes when one is picked.
	/// </summary>
	public class CategoryTreeViewController : NSViewController
	{
		private NSPanel m_aPanel;

		private CategoryTreeViewController(string[] vsCategories, string sSelected)
		{
			Title = Txt.Get("CategoryTreeViewController_Title");
			CategoryTable = new CategoryTableView(vsCategories, sSelected);
			CategoryTable.Selected += (sender, e) => m_aPanel?.Close();
			View = CategoryTable;
		}

		public CategoryTableView CategoryTable { get; }

		/// <summary>The categories in use, with the one of aSelected (if given) selected.</summary>
		public static CategoryTreeViewController CreateSingleSelection(ICategorizableObject aSelected, string sViewID)
		{
			Model aModel = ModelSession.Singleton?.Model;
			IEnumerable<ModelObject> vObjects = aModel == null ? Enumerable.Empty<ModelObject>() : aModel.Accts.Concat<ModelObject>(aModel.Invoices).Concat(aModel.OnlineContacts);
			string[] vsCategories = vObjects.OfType<ICategorizableObject>().Select(aObject => aObject.Category).Where(s => !string.IsNullOrEmpty(s)).Distinct().OrderBy(s => s).ToArray();
			return new CategoryTreeViewController(vsCategories, aSelected?.Category);
		}

		public void ShowPopover(NSView aSourceView)
		{
			m_aPanel = new NSPanel(new CGRect(0, 0, 240, 300), NSWindowStyle.Titled | NSWindowStyle.Closable, NSBackingStore.Buffered, false);
			m_aPanel.ContentViewController = this;
			aSourceView.Window?.AddChildWindow(m_aPanel, NSWindowOrderingMode.Above);
			m_aPanel.OrderFront(null);
		}
	}

	/// <summary>The list of categories; Selected is raised when the user picks one.</summary>
	public class CategoryTableView : NSTableView
	{
		private readonly string[] m_vsCategories;

		public CategoryTableView(string[] vsCategories, string sSelected) : base(new CGRect(0, 0, 240, 300))
		{
			m_vsCategories = vsCategories;
			AddColumn(new NSTableColumn("Category") { Width = 240 });
			DataSource = new Source(vsCategories);
			ReloadData();
			if (Array.IndexOf(vsCategories, sSelected) >= 0)
			{
				SelectRow(Array.IndexOf(vsCategories, sSelected), false);
			}
			SelectionDidChange += (sender, e) => Selected?.Invoke(this, EventArgs.Empty);
		}

		public event EventHandler Selected;

		public string SelectedCategory => SelectedRow >= 0 ? m_vsCategories[SelectedRow] : null;

		private sealed class Source : NSTableViewDataSource
		{
			private readonly string[] m_vsCategories;

			public Source(string[] vsCategories)
			{
				m_vsCategories = vsCategories;
			}

			public override nint GetRowCount(NSTableView aTableView) => m_vsCategories.Length;

			public override NSObject GetObjectValue(NSTableView aTableView, NSTableColumn aTableColumn, nint nRow) => new NSString(m_vsCategories[nRow]);
		}
	}

	public static class Util
	{
		/// <summary>Gives the objects that have a category this one.</summary>
		public static void SelectCategory(ModelObjectList vObjects, string sCategory)
		{
			foreach (ICategorizableObject aObject in vObjects.OfType<ICategorizableObject>())
			{
				aObject.Category = sCategory;
			}
		}
	}
}
