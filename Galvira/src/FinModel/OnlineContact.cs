using System;
using System.IO;

namespace Galvira.FinModel
{
	#region KeyFiles

	/// <summary>Names around external key files.</summary>
	public static class KeyFiles
	{
		public const string DefaultKeyFileSuffix = ".gkey";
	}

	#endregion

	#region OnlineContact

	/// <summary>
	/// A bank access with its user keys; the keys are kept in the wallet, encrypted under the contact
	/// password, or in an adopted external key file encrypted under the file password.
	/// </summary>
	public class OnlineContact : ModelObject
	{
		private string m_sContactName;
		private string m_sUserID;
		private byte[] m_vbEncryptedKeys;
		private string m_sExternalKeyFile;

		public OnlineContact(Model aModel) : base(aModel)
		{
		}

		#region Properties

		public string ContactName
		{
			get { return m_sContactName; }
			set { SetValue(ref m_sContactName, value); }
		}

		public string UserID
		{
			get { return m_sUserID; }
			set { SetValue(ref m_sUserID, value); }
		}

		/// <summary>Full path of the adopted external key file, or null.</summary>
		public string ExternalKeyFile
		{
			get { return m_sExternalKeyFile; }
		}

		/// <summary>The keys are in the wallet and can be written to a file.</summary>
		public bool CanExternalizeKeyFile
		{
			get { return m_vbEncryptedKeys != null; }
		}

		/// <summary>An external key file is adopted and can be taken back into the wallet.</summary>
		public bool CanInternalizeKeyFile
		{
			get { return m_sExternalKeyFile != null; }
		}

		/// <summary>The wallet keys as stored (encrypted), for saving the model.</summary>
		internal byte[] EncryptedKeys
		{
			get { return m_vbEncryptedKeys; }
		}

		#endregion

		#region Keys

		/// <summary>Keeps the keys in the wallet, encrypted under the contact password, and forgets any external key file.</summary>
		public void SetKeys(byte[] vbKeys, string sPassword)
		{
			m_vbEncryptedKeys = ModelCrypto.Encrypt(vbKeys, sPassword);
			m_sExternalKeyFile = null;
			OnChanged();
		}

		/// <summary>The wallet keys, or null when there are none or the password is wrong.</summary>
		public byte[] GetKeys(string sPassword)
		{
			if (m_vbEncryptedKeys == null)
			{
				return null;
			}
			try
			{
				return ModelCrypto.Decrypt(m_vbEncryptedKeys, sPassword);
			}
			catch (WalletPasswordException)
			{
				return null;
			}
		}

		/// <summary>
		/// Writes the wallet keys to a file encrypted under the file password; with fAdoptKeyFile the keys
		/// leave the wallet and the contact uses the file. Returns null on success, else a message.
		/// </summary>
		public string ExternalizeKeyFile(string sFilePath, string sPassword, string sFilePassword, bool fAdoptKeyFile)
		{
			byte[] vbKeys = GetKeys(sPassword);
			if (vbKeys == null)
			{
				return Banking4.Txt.Get("OnlineContact_WrongPassword");
			}
			try
			{
				string sFullPath = Path.GetFullPath(sFilePath);
				File.WriteAllBytes(sFullPath, ModelCrypto.Encrypt(vbKeys, sFilePassword));
				if (fAdoptKeyFile)
				{
					m_vbEncryptedKeys = null;
					m_sExternalKeyFile = sFullPath;
					OnChanged();
				}
				return null;
			}
			catch (Exception aEx) when (aEx is IOException || aEx is UnauthorizedAccessException)
			{
				return aEx.Message;
			}
		}

		/// <summary>
		/// Reads the adopted key file and keeps its keys in the wallet again, encrypted under the file
		/// password, and forgets the file. Returns null on success, else a message.
		/// </summary>
		public string InternalizeKeyFile(string sFilePassword)
		{
			try
			{
				byte[] vbKeys = ModelCrypto.Decrypt(File.ReadAllBytes(m_sExternalKeyFile), sFilePassword);
				m_vbEncryptedKeys = ModelCrypto.Encrypt(vbKeys, sFilePassword);
				m_sExternalKeyFile = null;
				OnChanged();
				return null;
			}
			catch (WalletPasswordException)
			{
				return Banking4.Txt.Get("OnlineContact_WrongFilePassword");
			}
			catch (InvalidDataException)
			{
				return Banking4.Txt.Format("OnlineContact_NotKeyFile", m_sExternalKeyFile);
			}
			catch (Exception aEx) when (aEx is IOException || aEx is UnauthorizedAccessException)
			{
				return aEx.Message;
			}
		}

		/// <summary>Sets the stored key state when the model is read from a file.</summary>
		internal void RestoreKeys(byte[] vbEncryptedKeys, string sExternalKeyFile)
		{
			m_vbEncryptedKeys = vbEncryptedKeys;
			m_sExternalKeyFile = sExternalKeyFile;
		}

		#endregion
	}

	#endregion
}
