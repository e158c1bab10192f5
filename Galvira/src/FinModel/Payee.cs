using System;

namespace Galvira.FinModel
{
	#region PayeeTypes

	/// <summary>The kinds of payee.</summary>
	public enum PayeeTypes
	{
		Private,
		Company,
		Employee,
		DigitalPayment,
		Other,
	}

	#endregion

	#region Payee

	/// <summary>Someone the user pays: a person, a firm, an employee or a payment service.</summary>
	public class Payee : ModelObject
	{
		private string m_sName;
		private string m_sIban;
		private PayeeTypes m_nPayeeType;

		public Payee(Model aModel) : base(aModel)
		{
		}

		/// <summary>Tells this payee from others in lists made of it.</summary>
		public Guid OID { get; } = Guid.NewGuid();

		public string Name
		{
			get { return m_sName; }
			set { SetValue(ref m_sName, value); }
		}

		public PayeeTypes PayeeType
		{
			get { return m_nPayeeType; }
			set { SetValue(ref m_nPayeeType, value); }
		}

		/// <summary>The IBAN the payee is paid to; null when not known.</summary>
		public string Iban
		{
			get { return m_sIban; }
			set { SetValue(ref m_sIban, value); }
		}

		/// <summary>The first letters of the first and the last word of the name, e.g. "JD" for "Jane Doe".</summary>
		public string Initials
		{
			get
			{
				string[] vsWords = (m_sName ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
				if (vsWords.Length == 0)
				{
					return string.Empty;
				}
				string sInitials = vsWords[0].Substring(0, 1);
				if (vsWords.Length > 1)
				{
					sInitials += vsWords[vsWords.Length - 1].Substring(0, 1);
				}
				return sInitials.ToUpperInvariant();
			}
		}
	}

	#endregion

	#region Payer

	/// <summary>Someone who pays the user.</summary>
	public class Payer : ModelObject
	{
		private string m_sName;
		private string m_sIban;

		public Payer(Model aModel) : base(aModel)
		{
		}

		/// <summary>Tells this payer from others in lists made of it.</summary>
		public Guid OID { get; } = Guid.NewGuid();

		public string Name
		{
			get { return m_sName; }
			set { SetValue(ref m_sName, value); }
		}

		/// <summary>The IBAN the payer pays from; null when not known.</summary>
		public string Iban
		{
			get { return m_sIban; }
			set { SetValue(ref m_sIban, value); }
		}
	}

	#endregion
}
