using Galvira.FinModel;

namespace Galvira.AppTool
{
	/// <summary>The state the new-account wizard pages pass along: the account made and how it is banked.</summary>
	public class NewAcctWizard
	{
		/// <summary>The account the pages made; not yet added to the model.</summary>
		public Acct NewAcct { get; set; }

		public BankingMethods BankingMethod { get; set; }

		public static string GetAcctTypeName(AcctTypes nType)
		{
			return AcctType.GetName(nType);
		}
	}
}
