/*
 * Supplies data and behaviour to a ModelTableView. The abstract base gives defaults for striped
 * rows, column resizing, comparer-based sorting and key handling, and leaves row data to
 * subclasses through its abstract members. BaseModelViewTableSource is backed by an
 * IModelObjectView: it takes the layout, sort column, sort order and scroll position from that
 * view and passes sort requests back to it. It also builds a context menu whose Activated and
 * SelectObjects events lead to category assignment and row selection. Table must be assigned
 * before ResetColumns, ChooseColumns or SelectRows run, because they call it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AppKit;
using CoreGraphics;
using Foundation;
using Galvira.Forms;
using Galvira.FinModel;
using Galvira.FinModelClient;
using Galvira.BankingViews;
using Galvira.AppBase;
using Galvira.World;
using Galvira.Mac;

namespace Galvira.BankingForms
{
	public abstract class BaseModelTableSource
	{
		/// <summary>
		/// Rows alternate between the theme's background colour and its alternate-row colour, both
		/// read from the theme singleton when the source is built.
		/// </summary>
		NSColor m_aEvenColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground;
		NSColor m_aOddColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorAlternateRow;

		private TableLayout m_aTableLayout ;
		private ModelTableView m_aTable;
		private ContextMenu m_aModelContextMenu;
		private ModelContextMenuMac m_aMacContextMenu;
		private IFormHost m_aFormHost;

		public BaseModelTableSource(TableLayout aTableLayout, IFormHost aFormHost)
		{
			m_aTableLayout = aTableLayout;
			m_aFormHost = aFormHost;
		}

		public TableLayout TableLayout { get  {  return  m_aTableLayout;  }  set {  m_aTableLayout = value;  }  }
		public ModelTableView Table { get {  return  m_aTable;  }  set {  m_aTable = value; }  }
		/// <summary>
		/// The default is the layout's natural order; the view-backed subclass overrides this with
		/// the view's own order.
		/// </summary>
		public virtual TableSortOrder TableSortOrder { get { return this.TableLayout.TableInfo.NaturalSortOrder; } }
		public void ResetColumns()
		{
			m_aTable.ResetColumns();
		}
		public void ResetSorting()
		{
			m_aTable.ResetSortOrder();
		}
		public void ChooseColumns()
		{
			var aChooseColumnPanel = new TableColumnsPanel();
			// The panel edits the shared TableLayout, and the columns are refreshed after ShowForm
			// returns so the table picks up any changes.
			m_aFormHost.ShowForm(aChooseColumnPanel, m_aTableLayout, FormMode.Invoke);

			m_aTable.RefreshColumns();
		}

		public virtual int RowHeightInTextLines()
		{
			return 1;
		}

		public virtual string GetTableSortedColumnIdentifer()
		{
			return null;
		}

		public virtual TableScrollPosition GetScrollPosition()
		{
			return TableScrollPosition.MaintainPosition;
		}

		public virtual bool CanUserResizeColumn(string sColumnIdentifier)
		{
			return true;
		}

		public virtual bool CanWindowResizeColumn(string sColumnIdentifier)
		{
			var aColumn = m_aTableLayout.FindColumn(sColumnIdentifier);
			// DisplayStyle is tested as a bit set, so only columns with the AutoFit bit follow
			// window resizes; an unknown identifier finds no column and returns false.
			if ((aColumn != null) && ((int)aColumn.DisplayStyle & (int)TableColumnDisplayStyle.AutoFit) != 0)
				return true;

			return false;
		}

		public virtual NSColor GetRowColor(NSTableView aTableView, nint nRow)
		{
			// Row 0 gets the even colour, row 1 the odd colour, row 2 the even colour again.
			if (nRow % 2 != 0)
				return m_aOddColor;

			return m_aEvenColor;
		}

		// create optional context menu to be seen when the user right clicks on a row for this model table
		public virtual NSMenu CreateMenu()
		{
			return null;
		}

		public virtual bool IsColumnDefaultAscending(string sColumnIdentifier)
		{
			return false;
		}

		public virtual int GetRowForObject(object obj)
		{
			// A null object maps to -1; any other object must be a ModelObject, since the cast
			// throws otherwise.
			if(obj == null) {
				return -1;
			}
			else {
				return ((ModelObject)obj).RowNumber;
			}
		}

		public virtual NSView CustomViewFormatting(NSView aView, NSTableColumn tableColumn, object aObjectValue, int nRow)
		{
			return aView;
		}

		public virtual void SortSource(string sColumnIdentifier, bool fAscending)
		{
			// When _CreateComparer returns null, nothing is sorted. The comparer overload below is
			// empty here, so a subclass must override it for rows to be reordered.
			var aComparer = this._CreateComparer(sColumnIdentifier, fAscending ? TableSortOrder.Ascending : TableSortOrder.Descending);
			if (aComparer != null)
				this.SortSource(aComparer);
		}

		public virtual void SortSource(IComparer<ModelObject> aComparer)
		{
		}

		public virtual void DeleteKeyPressed(ModelTableView sortableTableView)
		{
			// Does nothing while a banking operation is in progress for this host.
			if(Banking.InProgress(m_aFormHost))
				return;

			var aMenu = m_aModelContextMenu;
			if(aMenu != null) {
				var aDeleteItem = aMenu.FindShortcutKey(CommandShortcutKey.Delete) as ContextMenuItem;
				if(aDeleteItem != null) {
					var vSelectedObjects = sortableTableView.GetSelectedModelObjects();
					// The enabled state is refreshed for the current selection before the check,
					// so the Delete command runs only if it is enabled for exactly those objects.
					aDeleteItem.RefreshEnabledState(vSelectedObjects);

					if (aDeleteItem.IsEnabled)
						aDeleteItem.Execute(vSelectedObjects);
				}
			}
		}
		public virtual bool PerformNumKey(ushort keyCode)
		{
			return false;
		}
		public virtual bool RightArrowPressed()
		{
			return false;
		}
		public virtual bool LeftArrowPressed()
		{
			return false;
		}
		public virtual bool PlusPressed()
		{
			return false;
		}
		public virtual bool MinusPressed()
		{
			return false;
		}
		public void SelectRows(ModelObjectList vList)
		{
			if (vList != null) {
				// The cache is reloaded first so the objects resolve to their current rows; the
				// table then scrolls to the first object in the list.
				m_aTable.ReloadCache();
				m_aTable.SelectRowsForObjects(vList.ToArray(), false);
				m_aTable.ScrollToRowForObject(vList[0]);
			}
		}

		public abstract void ReloadCache();
		public abstract object GetValue(ModelTableView tableView, string sIdentifer, int nRow);
		public abstract ModelObject GetObject(int nRow);
		public abstract ModelObject[] GetAllObjects();
		public abstract int GetRowCount();
		public abstract string GetStatusValueColumnTag();
		public abstract void DoubleClick(ModelTableView sortableTableView);
		public abstract void SpaceBarPressed(ModelTableView sortableTableView);

		IComparer<ModelObject> _CreateComparer(string sSortColumn, TableSortOrder nSortOrder)
		{
		var aTableInfo = this.TableLayout.TableInfo;
			// Returns null for a null column, for order None, or when the layout inhibits sorting.
			// For example, "Amount" with Descending and sorting allowed yields a ModelObject
			// comparer.
			if (sSortColumn != null && nSortOrder != TableSortOrder.None && !aTableInfo.InhibitSorting)
				return ModelObject.CreateComparer<ModelObject>(sSortColumn, nSortOrder);

			return null;
		}
	}

	/// <summary>
	/// A table source whose layout, sorting and scroll behaviour come from an IModelObjectView, and
	/// which owns the table's context menu.
	/// </summary>
	public abstract class BaseModelViewTableSource : BaseModelTableSource, IContextMenuTableActions
	{
		NSColor m_aEvenColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorBackground;
		NSColor m_aOddColor = AppThemeImplBase<NSColor>.Singleton.ShinyColorAlternateRow;
		private IModelObjectView m_aIModelObjectView;
		private ContextMenu m_aModelContextMenu;
		private ModelContextMenuMac m_aMacContextMenu;
		private IFormHost m_aFormHost;

		/// <summary>
		/// The base receives the view's layout at construction, while the TableLayout property
		/// below reads it from the view on every access.
		/// </summary>
		public BaseModelViewTableSource(IModelObjectView aModelObjectView, IFormHost aFormHost) : base(aModelObjectView.TableLayout, aFormHost)
		{
			m_aIModelObjectView = aModelObjectView;
			m_aFormHost = aFormHost;
		}

		public TableLayout TableLayout { get { return m_aIModelObjectView.TableLayout; } }
		public IModelObjectView TableView { get { return m_aIModelObjectView; } }

		public void ResetColumns()
		{
			this.Table.ResetColumns();
		}
		public void ResetSorting()
		{
			this.Table.ResetSortOrder();
		}
		public void ChooseColumns()
		{
			var aPanel = new TableColumnsPanel();
			m_aFormHost.ShowForm(aPanel, m_aIModelObjectView.TableLayout, FormMode.Invoke);

			this.Table.RefreshColumns();
		}
		public override TableSortOrder TableSortOrder { get { return m_aIModelObjectView.SortOrder; } }
		public override string GetTableSortedColumnIdentifer()
		{
			return m_aIModelObjectView.SortColumn;
		}
		public override TableScrollPosition GetScrollPosition()
		{
			return m_aIModelObjectView.DefaultScrollPosition;
		}
		public override NSMenu CreateMenu()
		{
			// The factory may return no menu, and then no menu is shown. Otherwise the Mac wrapper
			// gets a callback that reads the table's selection each time it is invoked, not once
			// at creation.
			m_aModelContextMenu = ContextMenuFactory.CreateModelContextMenu(this.TableView.ViewID, m_aFormHost as IMainWindow, this);
			if (m_aModelContextMenu == null) {
				return null;
			}
			else {
				m_aMacContextMenu = new ModelContextMenuMac(m_aModelContextMenu, () => { return this.Table.GetSelectedModelObjects(); });
				m_aModelContextMenu.Activated += ModelContextMenu_Activated;
				m_aModelContextMenu.SelectObjects += ModelContextMenu_SelectObjects;
				return m_aMacContextMenu.Menu;
			}
		}

		protected virtual void OnContextMenu_Activated(ContextMenuItem aMenuItem, ModelObjectList vSelectedObjects)
		{
			var sItemID = aMenuItem.ID;
			// Only the category item is handled here. Its popover is anchored on the window's
			// content view.
			if (sItemID == "ContextMenuItemCategory") {
				var aTable = this.Table;
				var aNSView = aTable.Window.ContentView;
				this.SelectCategory(aNSView, vSelectedObjects);
			}
		}

		public override void SortSource(string sColumnIdentifier, bool fAscending)
		{
			// Sorting is left to the view: a null column clears the sort with None, and a column
			// is passed on with Ascending or Descending.
			if (sColumnIdentifier == null) {
				m_aIModelObjectView.SetSortOrder(null, TableSortOrder.None);
			}
			else {
				m_aIModelObjectView.SetSortOrder(sColumnIdentifier, fAscending ? TableSortOrder.Ascending : TableSortOrder.Descending);
			}
		}
		public override void DeleteKeyPressed(ModelTableView sortableTableView)
		{
			if(Banking.InProgress(m_aFormHost))
				return;

			var aMenu = m_aModelContextMenu;
			if(aMenu != null) {
				var aDeleteItem = aMenu.FindShortcutKey(CommandShortcutKey.Delete) as ContextMenuItem;
				if(aDeleteItem != null) {
					var vSelectedObjects = sortableTableView.GetSelectedModelObjects();
					aDeleteItem.RefreshEnabledState(vSelectedObjects);

					if (aDeleteItem.IsEnabled)
						aDeleteItem.Execute(vSelectedObjects);
				}
			}
		}

		protected void SelectCategory(NSView aSourceView, ModelObjectList aObjects)
		{
			// An empty selection does nothing. With exactly one object it is passed on if
			// categorizable; with several, null is passed. The chosen category is then applied to
			// every object in the list.
			if (aObjects.Count < 1) {
				return;
			}

			ICategorizableObject aSingleObject = null;
			if(aObjects.Count == 1)
				aSingleObject = aObjects[0] as ICategorizableObject;

			var aCategoryPopover = CategoryTreeViewController.CreateSingleSelection(aSingleObject, this.TableView.ViewID);
			aCategoryPopover.CategoryTable.Selected += delegate {
				var aCategory = aCategoryPopover.CategoryTable.SelectedCategory;
				Util.SelectCategory(aObjects, aCategory);
			};

			aCategoryPopover.ShowPopover(aSourceView);
		}

		private void ModelContextMenu_Activated(object sender, ContextMenu.ActivatedArgs e)
		{
			// Forwards to the virtual handler so subclasses can react to their own items.
			this.OnContextMenu_Activated(e.MenuItem, e.SelectedObjects);
		}

		private void ModelContextMenu_SelectObjects(object sender, ContextMenu.ActivatedArgs e)
		{
			var aObjects = e.SelectedObjects;
			// A null list is ignored; otherwise SelectRows reloads the cache and selects and
			// scrolls to the objects.
			if(aObjects != null) {
				this.SelectRows(aObjects);
			}
		}
	}
}
