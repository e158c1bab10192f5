using System.Collections.Generic;
using System.Globalization;

namespace Galvira.Swat
{
	#region WalletPasswordRating

	/// <summary>How strong a wallet or key file password is; None means it cannot be used.</summary>
	public enum WalletPasswordRating
	{
		None,
		Weak,
		Medium,
		Strong,
	}

	#endregion

	#region WalletManager

	/// <summary>Password rules for wallets and key files.</summary>
	public static class WalletManager
	{
		private const int MinLength = 6;

		/// <summary>
		/// Rates a password by its length (6 at least; 8 and 12 score) and its kinds of characters
		/// (lower case, upper case, digits, others). sErrorMessage is set only for None,
		/// sFmtSecurityHint says what would make the password stronger (null when Strong).
		/// </summary>
		public static WalletPasswordRating GetPasswordRating(string sPassword, out string sErrorMessage, out string sFmtSecurityHint)
		{
			sPassword = sPassword ?? string.Empty;
			int nLength = new StringInfo(sPassword).LengthInTextElements;
			bool fLower = false, fUpper = false, fDigit = false, fOther = false;
			foreach (char c in sPassword)
			{
				if (char.IsLower(c)) fLower = true;
				else if (char.IsUpper(c)) fUpper = true;
				else if (char.IsDigit(c)) fDigit = true;
				else fOther = true;
			}

			List<string> vMissing = new List<string>();
			if (nLength < 12) vMissing.Add("using at least 12 characters");
			if (!fLower) vMissing.Add("adding lower-case letters");
			if (!fUpper) vMissing.Add("adding upper-case letters");
			if (!fDigit) vMissing.Add("adding digits");
			if (!fOther) vMissing.Add("adding symbols");
			string sHint = vMissing.Count == 0 ? null : "Make the password stronger by " + _JoinAnd(vMissing) + ".";

			if (nLength < MinLength)
			{
				sErrorMessage = "The password is too short; it needs at least " + MinLength + " characters.";
				sFmtSecurityHint = sHint;
				return WalletPasswordRating.None;
			}

			int nKinds = (fLower ? 1 : 0) + (fUpper ? 1 : 0) + (fDigit ? 1 : 0) + (fOther ? 1 : 0);
			int nScore = nKinds + (nLength >= 8 ? 1 : 0) + (nLength >= 12 ? 1 : 0);
			WalletPasswordRating nRating = nScore >= 5 ? WalletPasswordRating.Strong : nScore >= 3 ? WalletPasswordRating.Medium : WalletPasswordRating.Weak;
			sErrorMessage = null;
			sFmtSecurityHint = nRating == WalletPasswordRating.Strong ? null : sHint;
			return nRating;
		}

		private static string _JoinAnd(List<string> vParts)
		{
			if (vParts.Count == 1)
			{
				return vParts[0];
			}
			return string.Join(", ", vParts.GetRange(0, vParts.Count - 1)) + " and " + vParts[vParts.Count - 1];
		}
	}

	#endregion
}
