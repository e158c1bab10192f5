/*
 * Holds an invoice's number, payee, amount, currency and due date. Every setter goes through
 * ModelObject's SetValue, so invoice changes pass through the same path as those of other model
 * objects.
 */
using System;

namespace Galvira.FinModel
{
	#region Invoice

	/// <summary>An invoice to pay.</summary>
	public partial class Invoice : ModelObject
	{
		private string m_sInvoiceNo;
		private string m_sPayeeName;
		private decimal m_dAmount;
		private string m_sCurrencyCode;
		/// <summary>
		/// Stays default(DateTime) until set. IsOverdue treats that value as having no due date.
		/// </summary>
		private DateTime m_tDueDate;

		public Invoice(Model aModel) : base(aModel)
		{
		}

		public string InvoiceNo
		{
			get { return m_sInvoiceNo; }
			set { SetValue(ref m_sInvoiceNo, value); }
		}

		public string PayeeName
		{
			get { return m_sPayeeName; }
			set { SetValue(ref m_sPayeeName, value); }
		}

		public decimal Amount
		{
			get { return m_dAmount; }
			set { SetValue(ref m_dAmount, value); }
		}

		public string CurrencyCode
		{
			get { return m_sCurrencyCode; }
			set { SetValue(ref m_sCurrencyCode, value); }
		}

		public DateTime DueDate
		{
			get { return m_tDueDate; }
			set { SetValue(ref m_tDueDate, value); }
		}
	}

	#endregion
}
