using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Galvira.FinModel
{
	#region Enums

	/// <summary>The kind of value a column shows.</summary>
	public enum TableColumnDataType
	{
		Text,
		Numeric,
		Date,
		Icon,
	}

	/// <summary>How a column is shown; flags.</summary>
	[Flags]
	public enum TableColumnDisplayStyle
	{
		None = 0,
		Right = 1,
		Centered = 2,
		AutoFit = 4,
		NotSortable = 8,
	}

	public enum TableSortOrder
	{
		None,
		Ascending,
		Descending,
	}

	/// <summary>Where a table shows its rows when they are new.</summary>
	public enum TableScrollPosition
	{
		MaintainPosition,
		Bottom,
	}

	#endregion

	#region TableColumnInfo

	/// <summary>What a column is: the table value it shows (its tag), its names, its kind and its defaults.</summary>
	public class TableColumnInfo
	{
		public TableColumnInfo(string sTag, string sDisplayName, TableColumnDataType nDataType, TableColumnDisplayStyle nDisplayStyle, int nDefaultWidth)
		{
			Tag = sTag;
			DisplayName = sDisplayName;
			HeaderText = sDisplayName;
			DataType = nDataType;
			DisplayStyle = nDisplayStyle;
			DefaultWidth = nDefaultWidth;
		}

		public string Tag { get; }
		public string DisplayName { get; }
		public string HeaderText { get; init; }
		public string HeaderIconName { get; init; }
		public TableColumnDataType DataType { get; }
		public TableColumnDisplayStyle DisplayStyle { get; }
		public int DefaultWidth { get; }
		public bool DefaultVisible { get; init; } = true;
	}

	#endregion

	#region TableInfo

	/// <summary>What a table of one kind of object is: its columns and how it sorts and scrolls.</summary>
	public class TableInfo
	{
		public TableInfo(params TableColumnInfo[] vColumns)
		{
			Columns = vColumns;
		}

		public TableColumnInfo[] Columns { get; }
		public TableSortOrder NaturalSortOrder { get; init; }
		public bool InhibitSorting { get; init; }
		/// <summary>The numeric column totalled for a selection of several rows; null for none.</summary>
		public string ValueColumn { get; init; }
		public TableScrollPosition DefaultScrollPosition { get; init; }
	}

	#endregion

	#region TableColumn

	/// <summary>
	/// One column of a table of model objects as the user has it: shown or not, its width and place.
	/// </summary>
	public class TableColumn
	{
		internal TableColumn(TableColumnInfo aInfo, int nDisplayIndex)
		{
			ColumnInfo = aInfo;
			Visible = aInfo.DefaultVisible;
			Width = aInfo.DefaultWidth;
			DisplayIndex = nDisplayIndex;
		}

		public TableColumnInfo ColumnInfo { get; }
		public string Tag => ColumnInfo.Tag;
		public string HeaderText => ColumnInfo.HeaderText;
		public string DisplayName => ColumnInfo.DisplayName;
		public string HeaderIconName => ColumnInfo.HeaderIconName;
		public TableColumnDisplayStyle DisplayStyle => ColumnInfo.DisplayStyle;
		public bool Visible { get; set; }
		public int Width { get; set; }
		public int DisplayIndex { get; set; }
	}

	#endregion

	#region TableLayout

	/// <summary>
	/// The columns of a table in the order shown. Changes made between BeginUpdate and EndUpdate
	/// take effect at the last EndUpdate: the columns are put in DisplayIndex order and Changed is raised.
	/// </summary>
	public class TableLayout : IEnumerable<TableColumn>
	{
		private List<TableColumn> m_vColumns;
		private int m_nUpdateCount;

		public TableLayout(TableInfo aTableInfo)
		{
			TableInfo = aTableInfo;
			m_vColumns = aTableInfo.Columns.Select((aInfo, nIndex) => new TableColumn(aInfo, nIndex)).ToList();
		}

		public event EventHandler Changed;

		public TableInfo TableInfo { get; }

		public int Count => m_vColumns.Count;

		public TableColumn this[int nIndex] => m_vColumns[nIndex];

		public TableColumn FindColumn(string sTag)
		{
			return m_vColumns.Find(aColumn => aColumn.Tag == sTag);
		}

		public void BeginUpdate()
		{
			m_nUpdateCount++;
		}

		public void EndUpdate()
		{
			if (m_nUpdateCount == 0)
			{
				throw new InvalidOperationException("EndUpdate without BeginUpdate.");
			}
			if (--m_nUpdateCount == 0)
			{
				m_vColumns = m_vColumns.OrderBy(aColumn => aColumn.DisplayIndex).ToList();
				for (int i = 0; i < m_vColumns.Count; i++)
				{
					m_vColumns[i].DisplayIndex = i;
				}
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>Back to the columns of the table's definition, each with its default visibility and width.</summary>
		public void Reset()
		{
			BeginUpdate();
			m_vColumns = TableInfo.Columns.Select((aInfo, nIndex) => new TableColumn(aInfo, nIndex)).ToList();
			EndUpdate();
		}

		public IEnumerator<TableColumn> GetEnumerator()
		{
			return m_vColumns.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}

	#endregion

	#region IModelObjectView

	/// <summary>
	/// A view of model objects of one kind: its layout, its sort column and order, where it scrolls,
	/// and the objects in that order.
	/// </summary>
	public interface IModelObjectView
	{
		string ViewID { get; }
		TableLayout TableLayout { get; }
		string SortColumn { get; }
		TableSortOrder SortOrder { get; }
		TableScrollPosition DefaultScrollPosition { get; }
		ModelObject[] Objects { get; }

		/// <summary>Raised when objects came, went or changed.</summary>
		event EventHandler ObjectsChanged;

		/// <summary>Sorts by the column's values; a null column or None gives the model's order.</summary>
		void SetSortOrder(string sColumn, TableSortOrder nSortOrder);
	}

	#endregion
}
