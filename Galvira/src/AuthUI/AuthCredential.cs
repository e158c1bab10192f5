using System;

namespace Galvira.AuthUI
{
	[Flags]
	public enum AuthCredentialFlags
	{
		/// <summary>The user may change the user name.</summary>
		EditableUsername = 1,
		/// <summary>The user may have the secret saved.</summary>
		SaveSecretOption = 2,
	}

	/// <summary>
	/// What an online script asks the user for: a secret (PIN or TAN), perhaps with the user name,
	/// and the bank's challenge for a TAN (chipTAN flicker code, photo code).
	/// </summary>
	public class AuthCredential
	{
		#region Request

		public string Caption { get; set; }

		public string Prompt { get; set; }

		/// <summary>The label of the secret field, such as "PIN" or "TAN".</summary>
		public string SecretLabel { get; set; }

		/// <summary>The most characters the secret may have; 0 or less is no limit.</summary>
		public int SecretMaxLength { get; set; }

		public AuthCredentialFlags Flags { get; set; }

		/// <summary>The chipTAN challenge (HHD_UC) and its HHD version, such as "1.4".</summary>
		public string ChallengeHHDUC { get; set; }

		public string VersionHHDUC { get; set; }

		/// <summary>The photo code image of a photoTAN challenge.</summary>
		public byte[] ChallengeMatrixCode { get; set; }

		#endregion

		#region Answer

		/// <summary>The user name; null when none is asked for.</summary>
		public string UserNameValue { get; set; }

		public string SecretValue { get; set; }

		public bool SaveSecretValue { get; set; }

		#endregion
	}
}
