using System;
using Galvira.World;

namespace Galvira.FinModel
{
	#region AcctTypes

	/// <summary>The kinds of account.</summary>
	public enum AcctTypes
	{
		Giro,
		Savings,
		CreditCard,
		Depot,
		Cash,
		Loan,
		Crypto,
	}

	/// <summary>Names and currency kinds of the account types.</summary>
	public static class AcctType
	{
		/// <summary>The name of the account type.</summary>
		public static string GetName(AcctTypes nType)
		{
			return Banking4.Txt.Get("AcctType_" + nType);
		}

		/// <summary>The kinds of currency an account of this type may hold.</summary>
		public static CurrencyTypes GetCurrencyTypes(AcctTypes nType)
		{
			return nType == AcctTypes.Crypto ? CurrencyTypes.Crypto : CurrencyTypes.Fiat;
		}
	}

	#endregion

	#region BankingMethods

	/// <summary>How an account is kept up to date.</summary>
	public enum BankingMethods
	{
		None,
		Email,
	}

	#endregion

	#region Acct

	/// <summary>An account of the wallet.</summary>
	public class Acct : ModelObject
	{
		private readonly AcctTypes m_nAcctType;
		private string m_sAcctName;
		private string m_sCurrencyCode;
		private BankingMethods m_nBankingMethod;

		public Acct(Model aModel, AcctTypes nType) : base(aModel)
		{
			m_nAcctType = nType;
		}

		public AcctTypes AcctType
		{
			get { return m_nAcctType; }
		}

		public string AcctName
		{
			get { return m_sAcctName; }
			set { SetValue(ref m_sAcctName, value); }
		}

		public string CurrencyCode
		{
			get { return m_sCurrencyCode; }
			set { SetValue(ref m_sCurrencyCode, value); }
		}

		public BankingMethods BankingMethod
		{
			get { return m_nBankingMethod; }
			set { SetValue(ref m_nBankingMethod, value); }
		}

		/// <summary>"name · type name · currency"; parts that are not set are left out.</summary>
		public string AcctInfoDisplayString
		{
			get
			{
				string[] vParts = { m_sAcctName, FinModel.AcctType.GetName(m_nAcctType), m_sCurrencyCode };
				return string.Join(" · ", Array.FindAll(vParts, sPart => !string.IsNullOrEmpty(sPart)));
			}
		}
	}

	#endregion
}
