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
		private DateTime m_tDueDate;

		public Invoice(Model aModel) : base(aModel)
		{
		}

		public string InvoiceNo
		{
			get { return m_sInvoiceNo; }
			set
			{
				if (m_sInvoiceNo != value)
				{
					m_sInvoiceNo = value;
					OnChanged();
				}
			}
		}

		public string PayeeName
		{
			get { return m_sPayeeName; }
			set
			{
				if (m_sPayeeName != value)
				{
					m_sPayeeName = value;
					OnChanged();
				}
			}
		}

		public decimal Amount
		{
			get { return m_dAmount; }
			set
			{
				if (m_dAmount != value)
				{
					m_dAmount = value;
					OnChanged();
				}
			}
		}

		public string CurrencyCode
		{
			get { return m_sCurrencyCode; }
			set
			{
				if (m_sCurrencyCode != value)
				{
					m_sCurrencyCode = value;
					OnChanged();
				}
			}
		}

		public DateTime DueDate
		{
			get { return m_tDueDate; }
			set
			{
				if (m_tDueDate != value)
				{
					m_tDueDate = value;
					OnChanged();
				}
			}
		}
	}

	#endregion
}
