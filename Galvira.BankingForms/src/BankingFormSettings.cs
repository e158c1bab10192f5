using System.Globalization;
using Galvira.AppBase;

namespace Galvira.BankingForms
{
	/// <summary>The forms' choices that last from one use to the next, kept in the app's settings.</summary>
	public static class BankingFormSettings
	{
		/// <summary>The width of the chipTAN flicker code the user chose last.</summary>
		public static int TanBeamerControlWidth
		{
			get { return _GetInt("BankingForms.TanBeamerControlWidth", 240); }
			set { _SetInt("BankingForms.TanBeamerControlWidth", value); }
		}

		/// <summary>The tab of the credential dialog the user chose last; 1 is the flicker code tab.</summary>
		public static int SecretCredentialPrefTab
		{
			get { return _GetInt("BankingForms.SecretCredentialPrefTab", 1); }
			set { _SetInt("BankingForms.SecretCredentialPrefTab", value); }
		}

		private static int _GetInt(string sName, int nDefault)
		{
			int nValue;
			return int.TryParse(App.Singleton.Settings.GetValue(sName), NumberStyles.Integer, CultureInfo.InvariantCulture, out nValue) ? nValue : nDefault;
		}

		private static void _SetInt(string sName, int nValue)
		{
			App.Singleton.Settings.SetValue(sName, nValue.ToString(CultureInfo.InvariantCulture));
		}
	}
}
