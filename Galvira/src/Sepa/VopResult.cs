namespace Galvira.Sepa.VerificationOfPayee
{
	/// <summary>How the payee's name of an order matches the holder of the account (SEPA verification of payee).</summary>
	public enum VopMatch
	{
		Match,
		CloseMatch,
		NoMatch,
		NotPossible,
	}

	/// <summary>The bank's result of the verification of payee for an order.</summary>
	public class VopResult
	{
		public VopResult(VopMatch nMatch, string sHolderName)
		{
			Match = nMatch;
			HolderName = sHolderName;
		}

		public VopMatch Match { get; }

		/// <summary>The account holder's name as the payee's bank gave it for a close match; else null.</summary>
		public string HolderName { get; }
	}
}
