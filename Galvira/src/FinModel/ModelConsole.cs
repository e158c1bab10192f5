using System;
using System.IO;
using System.Linq;
using Galvira.AppBase;
using Galvira.Swat;
using Galvira.World;

namespace Galvira.FinModel
{
	/// <summary>
	/// The console mode: "-Wallet file -Password password" opens that wallet, or creates it when the
	/// file does not exist; then "-AddAcct name" (with "-AcctType type" and "-Currency code") adds
	/// an account and saves, and "-ListAccts" prints the accounts. Results go to standard output,
	/// errors to standard error, with the codes below.
	/// </summary>
	public sealed class ModelConsole : IDisposable
	{
		public const int RC_OK = 0;
		public const int RC_USAGE = 1;
		public const int RC_PASSWORD = 2;
		public const int RC_FILE = 3;
		public const int RC_FAILED = 4;

		private Model m_aModel;
		private string m_sFileName;
		private string m_sPassword;

		public int OpenOrCreate(AppArgs aArgs)
		{
			m_sFileName = aArgs.GetOption("-Wallet");
			m_sPassword = aArgs.GetOption("-Password");
			// An empty wallet or account name is none: the account name is mandatory, as on the new-account page.
			if (string.IsNullOrEmpty(m_sFileName) || m_sPassword == null || aArgs.GetOption("-AddAcct") == string.Empty)
			{
				return _Error(RC_USAGE, "ModelConsole_Usage");
			}
			try
			{
				if (File.Exists(m_sFileName))
				{
					m_aModel = Model.Open(m_sFileName, m_sPassword);
					Console.WriteLine(Txt.Format("ModelConsole_Opened", m_aModel.FileName));
					return RC_OK;
				}
				if (WalletManager.GetPasswordRating(m_sPassword, out string sError, out string sHint) == WalletPasswordRating.None)
				{
					Console.Error.WriteLine(sError);
					return RC_USAGE;
				}
				m_aModel = new Model();
				m_aModel.Save(m_sFileName, m_sPassword);
				Console.WriteLine(Txt.Format("ModelConsole_Created", m_aModel.FileName));
				return RC_OK;
			}
			catch (WalletPasswordException)
			{
				return _Error(RC_PASSWORD, "ModelConsole_WrongPassword", m_sFileName);
			}
			catch (Exception aEx) when (aEx is IOException || aEx is UnauthorizedAccessException || aEx is InvalidDataException)
			{
				return _Error(RC_FILE, "ModelConsole_FileError", m_sFileName, aEx.Message);
			}
		}

		public int Execute(AppArgs aArgs)
		{
			string sAcctName = aArgs.GetOption("-AddAcct");
			if (sAcctName != null)
			{
				string sType = aArgs.GetOption("-AcctType") ?? nameof(AcctTypes.Giro);
				if (!Enum.TryParse(sType, true, out AcctTypes nType) || !Enum.IsDefined(nType))
				{
					return _Error(RC_USAGE, "ModelConsole_UnknownAcctType", sType, string.Join(", ", Enum.GetNames<AcctTypes>()));
				}
				string sCurrency = aArgs.GetOption("-Currency")?.ToUpperInvariant() ?? (nType == AcctTypes.Crypto ? null : WorldInfo.DefaultCurrencyCode);
				if (!WorldInfo.GetCurrencies(AcctType.GetCurrencyTypes(nType)).Any(aCurrency => aCurrency.Code == sCurrency))
				{
					return _Error(RC_USAGE, "ModelConsole_UnknownCurrency", sCurrency, AcctType.GetName(nType));
				}
				m_aModel.Accts.Add(new Acct(m_aModel, nType) { AcctName = sAcctName, CurrencyCode = sCurrency });
				try
				{
					m_aModel.Save(m_sFileName, m_sPassword);
				}
				catch (Exception aEx) when (aEx is IOException || aEx is UnauthorizedAccessException)
				{
					return _Error(RC_FILE, "ModelConsole_FileError", m_sFileName, aEx.Message);
				}
				Console.WriteLine(Txt.Format("ModelConsole_AcctAdded", sAcctName));
			}
			if (aArgs.GetBoolOption("-ListAccts"))
			{
				foreach (Acct aAcct in m_aModel.Accts)
				{
					Console.WriteLine(aAcct.AcctInfoDisplayString);
				}
			}
			return RC_OK;
		}

		public void Dispose()
		{
			m_aModel = null;
			m_sPassword = null;
		}

		private static int _Error(int nRC, string sResName, params object[] vParams)
		{
			Console.Error.WriteLine(Txt.Format(sResName, vParams));
			return nRC;
		}
	}
}
