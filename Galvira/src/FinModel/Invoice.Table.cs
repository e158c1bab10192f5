/*
 * Describes how invoices appear in a table. The column list gives each column's tag, header, data
 * type, style and width, and GetTableValue returns the cell value for a tag.
 */
using System;

namespace Galvira.FinModel
{
	/// <summary>The invoice in a table: its columns and values.</summary>
	public partial class Invoice
	{
		/// <summary>
		/// The first argument of each column is its tag, which GetTableValue must answer. A tag
		/// without a case there falls through to the base class.
		/// </summary>
		public static readonly TableInfo TableInfo = new TableInfo(
			new TableColumnInfo("Icon", Txt.Get("InvoiceTable_Status"), TableColumnDataType.Icon, TableColumnDisplayStyle.Centered | TableColumnDisplayStyle.NotSortable, 24) { HeaderText = string.Empty },
			new TableColumnInfo("InvoiceNo", Txt.Get("InvoiceTable_InvoiceNo"), TableColumnDataType.Text, TableColumnDisplayStyle.None, 90),
			new TableColumnInfo("PayeeName", Txt.Get("InvoiceTable_Payee"), TableColumnDataType.Text, TableColumnDisplayStyle.AutoFit, 160),
			new TableColumnInfo("DueDate", Txt.Get("InvoiceTable_DueDate"), TableColumnDataType.Date, TableColumnDisplayStyle.Right, 80),
			new TableColumnInfo("Amount", Txt.Get("InvoiceTable_Amount"), TableColumnDataType.Numeric, TableColumnDisplayStyle.Right, 90),
			new TableColumnInfo("CurrencyCode", Txt.Get("InvoiceTable_Currency"), TableColumnDataType.Text, TableColumnDisplayStyle.None, 50) { DefaultVisible = false })
		{
			ValueColumn = "Amount",
		};

		/// <summary>Its due date has passed.</summary>
		internal bool IsOverdue => DueDate != default && DueDate.Date < DateTime.Today;

		public override object GetTableValue(string sTag)
		{
			switch (sTag)
			{
				case "Icon":
					// The warning overlay and its text appear only when overdue. A DueDate left at
					// its default never counts as overdue, and an invoice due today is not yet
					// overdue, because only dates before today are.
					return new ModelIcon("Invoice", IsOverdue ? ModelIconOverlay.Warn : ModelIconOverlay.None, IsOverdue ? Txt.Get("InvoiceTable_Overdue") : null);
				case "InvoiceNo":
					return InvoiceNo;
				case "PayeeName":
					return PayeeName;
				case "DueDate":
					return DueDate;
				case "Amount":
					return Amount;
				case "CurrencyCode":
					return CurrencyCode;
				default:
					return base.GetTableValue(sTag);
			}
		}
	}
}
