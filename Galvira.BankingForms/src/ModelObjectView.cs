using System;
using System.Collections.Generic;
using System.Linq;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	/// <summary>
	/// A view of a list of the model: its objects in the view's sort order, and its columns as the
	/// user left them, kept in the settings through ColumnConfig under the view's ID.
	/// </summary>
	public class ModelObjectView<T> : IModelObjectView where T : ModelObject
	{
		private readonly ModelObjectList<T> m_vList;
		private string m_sSortColumn;
		private TableSortOrder m_nSortOrder;
		private ModelObject[] m_vObjects;

		public ModelObjectView(string sViewID, TableInfo aTableInfo, ModelObjectList<T> vList)
		{
			ViewID = sViewID;
			m_vList = vList;
			m_nSortOrder = aTableInfo.NaturalSortOrder;
			TableLayout = new TableLayout(aTableInfo);
			_LoadColumnConfig();
			TableLayout.Changed += (sender, e) => _SaveColumnConfig();
			m_vList.Changed += (sender, e) =>
			{
				_Sort();
				ObjectsChanged?.Invoke(this, EventArgs.Empty);
			};
			_Sort();
		}

		public event EventHandler ObjectsChanged;

		public string ViewID { get; }
		public TableLayout TableLayout { get; }
		public string SortColumn => m_sSortColumn;
		public TableSortOrder SortOrder => m_nSortOrder;
		public TableScrollPosition DefaultScrollPosition => TableLayout.TableInfo.DefaultScrollPosition;
		public ModelObject[] Objects => m_vObjects;

		public void SetSortOrder(string sColumn, TableSortOrder nSortOrder)
		{
			m_sSortColumn = sColumn;
			m_nSortOrder = nSortOrder;
			_Sort();
		}

		private void _Sort()
		{
			IEnumerable<ModelObject> vObjects = m_vList;
			if (m_sSortColumn != null && m_nSortOrder != TableSortOrder.None && !TableLayout.TableInfo.InhibitSorting)
			{
				vObjects = vObjects.OrderBy(aObject => aObject, ModelObject.CreateComparer<ModelObject>(m_sSortColumn, m_nSortOrder));
			}
			m_vObjects = vObjects.ToArray();
		}

		private string _ConfigName => "TableColumns." + ViewID;

		/// <summary>The saved columns come first, in their saved order; columns not saved follow in theirs.</summary>
		private void _LoadColumnConfig()
		{
			Column[] vSaved = ColumnConfig.GetConfigColumns(_ConfigName);
			TableLayout.BeginUpdate();
			foreach (TableColumn aColumn in TableLayout)
			{
				aColumn.DisplayIndex += vSaved.Length;
			}
			for (int i = 0; i < vSaved.Length; i++)
			{
				TableColumn aColumn = TableLayout.FindColumn(vSaved[i].Identifier);
				if (aColumn != null)
				{
					aColumn.Visible = !vSaved[i].Hidden;
					aColumn.DisplayIndex = i;
					if (vSaved[i].Width > 0)
					{
						aColumn.Width = (int)vSaved[i].Width;
					}
				}
			}
			TableLayout.EndUpdate();
		}

		private void _SaveColumnConfig()
		{
			ColumnConfig.SaveConfig(_ConfigName, TableLayout.Select(aColumn => new Column(aColumn.Tag) { Hidden = !aColumn.Visible, Width = aColumn.Width }).ToArray());
		}
	}

	/// <summary>The rows of a table over a model view: the view's objects as they were at the last reload.</summary>
	public class ModelObjectViewTableSource : BaseModelViewTableSource
	{
		private ModelObject[] m_vRows = new ModelObject[0];

		public ModelObjectViewTableSource(IModelObjectView aModelObjectView, IFormHost aFormHost) : base(aModelObjectView, aFormHost)
		{
			ReloadCache();
			aModelObjectView.ObjectsChanged += (sender, e) => this.Table?.ReloadCache();
		}

		public override void ReloadCache()
		{
			m_vRows = ModelTableRows.Reload(m_vRows, this.TableView.Objects);
		}

		public override object GetValue(ModelTableView tableView, string sIdentifer, int nRow) => GetObject(nRow)?.GetTableValue(sIdentifer);
		public override ModelObject GetObject(int nRow) => nRow >= 0 && nRow < m_vRows.Length ? m_vRows[nRow] : null;
		public override ModelObject[] GetAllObjects() => m_vRows;
		public override int GetRowCount() => m_vRows.Length;
		public override string GetStatusValueColumnTag() => this.TableLayout.TableInfo.ValueColumn;

		/// <summary>The view sorts; the rows are then taken again in its new order.</summary>
		public override void SortSource(string sColumnIdentifier, bool fAscending)
		{
			base.SortSource(sColumnIdentifier, fAscending);
			ReloadCache();
		}

		public override void DoubleClick(ModelTableView sortableTableView)
		{
			// The objects of these views have no editor to open.
		}

		public override void SpaceBarPressed(ModelTableView sortableTableView)
		{
			// The objects of these views have no preview to show.
		}
	}

	/// <summary>The rows of the table of a TableViewComponent: the component's objects, sorted by the column clicked.</summary>
	public class ViewTableComponentSource : BaseModelTableSource
	{
		private readonly TableViewComponent m_aComponent;
		private ModelObject[] m_vRows = new ModelObject[0];
		private IComparer<ModelObject> m_aComparer;

		public ViewTableComponentSource(TableViewComponent aComponent, FormPanelImpl aForm) : base(aComponent.TableLayout, aForm.Host)
		{
			m_aComponent = aComponent;
		}

		public override void ReloadCache()
		{
			IEnumerable<ModelObject> vObjects = m_aComponent.ModelObjects;
			m_vRows = ModelTableRows.Reload(m_vRows, m_aComparer != null ? vObjects.OrderBy(aObject => aObject, m_aComparer) : vObjects);
		}

		public override void SortSource(string sColumnIdentifier, bool fAscending)
		{
			if (sColumnIdentifier == null)
			{
				SortSource((IComparer<ModelObject>)null);
			}
			else
			{
				base.SortSource(sColumnIdentifier, fAscending);
			}
		}

		public override void SortSource(IComparer<ModelObject> aComparer)
		{
			m_aComparer = aComparer;
			ReloadCache();
		}

		public override object GetValue(ModelTableView tableView, string sIdentifer, int nRow) => GetObject(nRow)?.GetTableValue(sIdentifer);
		public override ModelObject GetObject(int nRow) => nRow >= 0 && nRow < m_vRows.Length ? m_vRows[nRow] : null;
		public override ModelObject[] GetAllObjects() => m_vRows;
		public override int GetRowCount() => m_vRows.Length;
		public override string GetStatusValueColumnTag() => this.TableLayout?.TableInfo.ValueColumn;

		public override void DoubleClick(ModelTableView sortableTableView)
		{
			// A table in a form shows its objects; it opens none.
		}

		public override void SpaceBarPressed(ModelTableView sortableTableView)
		{
			// A table in a form shows its objects; it opens none.
		}
	}

	internal static class ModelTableRows
	{
		/// <summary>The new rows, numbered; objects of the old rows that are gone lose their row number.</summary>
		public static ModelObject[] Reload(ModelObject[] vOldRows, IEnumerable<ModelObject> vObjects)
		{
			foreach (ModelObject aObject in vOldRows)
			{
				aObject.RowNumber = -1;
			}
			ModelObject[] vRows = vObjects.ToArray();
			for (int i = 0; i < vRows.Length; i++)
			{
				vRows[i].RowNumber = i;
			}
			return vRows;
		}
	}
}
