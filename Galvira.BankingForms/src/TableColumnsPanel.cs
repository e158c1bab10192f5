/*
 * Pairs each column of a TableLayout with a check box, fills the boxes from the columns' Visible
 * flags, fails validation when none is checked, and writes the boxes back as visibility. Check
 * boxes are built only on the first fill; later fills reuse the stored pairs and only refresh
 * their checked state.
 */
using System.Collections.Generic;
using System.Linq;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	/// <summary>
	/// Chooses the columns a table shows: one check box a column of the TableLayout it is shown for.
	/// At least one column must stay.
	/// </summary>
	public class TableColumnsPanel : FormPanelImpl
	{
		private readonly List<(TableColumn aColumn, FormCheckBoxComponent aCheckBox)> m_vColumns = new List<(TableColumn, FormCheckBoxComponent)>();

		public TableColumnsPanel()
		{
			FormTitle = Txt.Get("TableColumnsPanel_Title");
		}

		protected override void OnFormFillIn(object aObject)
		{
			TableLayout aLayout = (TableLayout)aObject;
			if (m_vColumns.Count == 0)
			{
				AddHeader(Txt.Get("TableColumnsPanel_Header"));
				foreach (TableColumn aColumn in aLayout)
				{
					m_vColumns.Add((aColumn, AddCheckBoxComponent(null, aColumn.DisplayName)));
				}
			}
			foreach (var vEntry in m_vColumns)
			{
				vEntry.aCheckBox.Checked = vEntry.aColumn.Visible;
			}
		}

		protected override string OnFormValidate(object aObject)
		{
			// Returns null when at least one box is checked, else the NoColumn message; with no
			// columns at all, the message is returned too.
			return m_vColumns.Any(vEntry => vEntry.aCheckBox.Checked) ? null : Txt.Get("TableColumnsPanel_NoColumn");
		}

		protected override void OnFormReadOut(object aObject)
		{
			TableLayout aLayout = (TableLayout)aObject;
			aLayout.BeginUpdate();
			foreach (var vEntry in m_vColumns)
			{
				vEntry.aColumn.Visible = vEntry.aCheckBox.Checked;
			}
			aLayout.EndUpdate();
		}
	}
}
