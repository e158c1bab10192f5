using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvira.FinModel
{
	#region ModelObject

	/// <summary>Base of every object of the model: knows its model and the list that holds it.</summary>
	public abstract partial class ModelObject
	{
		/// <summary>A list that wants to hear when one of its objects changed.</summary>
		internal interface IOwnerList
		{
			void OnItemChanged(ModelObject aObject);

			bool RemoveItem(ModelObject aObject);
		}

		private readonly Model m_aModel;
		internal IOwnerList m_aOwnerList;

		protected ModelObject(Model aModel)
		{
			m_aModel = aModel;
		}

		public Model Model
		{
			get { return m_aModel; }
		}

		/// <summary>Sets the field to a new value and tells the owning list that the object changed.</summary>
		protected void SetValue<TValue>(ref TValue aField, TValue aValue)
		{
			if (!EqualityComparer<TValue>.Default.Equals(aField, aValue))
			{
				aField = aValue;
				OnChanged();
			}
		}

		protected void OnChanged()
		{
			m_aOwnerList?.OnItemChanged(this);
		}
	}

	#endregion

	#region ModelObjectList

	/// <summary>An ordered list of model objects that reports its changes, once per (nested) update.</summary>
	public class ModelObjectList<T> : IEnumerable<T>, ModelObject.IOwnerList where T : ModelObject
	{
		private readonly List<T> m_vItems = new List<T>();
		private int m_nUpdateCount;
		private bool m_fChangePending;

		/// <summary>Raised on Add, Remove or a change of an item; during an update once at the last EndUpdate.</summary>
		public event EventHandler Changed;

		public int Count
		{
			get { return m_vItems.Count; }
		}

		public T this[int nIndex]
		{
			get { return m_vItems[nIndex]; }
		}

		/// <summary>Adds the object and takes it over from any list that held it; an object already here stays once.</summary>
		public void Add(T aItem)
		{
			if (aItem.m_aOwnerList == this)
			{
				return;
			}
			aItem.m_aOwnerList = this;
			m_vItems.Add(aItem);
			_RaiseChanged();
		}

		/// <summary>Removes the object; returns false when it was not in the list.</summary>
		public bool Remove(T aItem)
		{
			if (!m_vItems.Remove(aItem))
			{
				return false;
			}
			if (aItem.m_aOwnerList == this)
			{
				aItem.m_aOwnerList = null;
			}
			_RaiseChanged();
			return true;
		}

		/// <summary>Starts collecting changes; calls nest.</summary>
		public void BeginUpdate()
		{
			m_nUpdateCount++;
		}

		/// <summary>Ends an update; the last one raises Changed once if anything changed meanwhile.</summary>
		public void EndUpdate()
		{
			m_nUpdateCount--;
			if (m_nUpdateCount == 0 && m_fChangePending)
			{
				m_fChangePending = false;
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			return m_vItems.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return m_vItems.GetEnumerator();
		}

		void ModelObject.IOwnerList.OnItemChanged(ModelObject aObject)
		{
			_RaiseChanged();
		}

		bool ModelObject.IOwnerList.RemoveItem(ModelObject aObject)
		{
			return Remove((T)aObject);
		}

		private void _RaiseChanged()
		{
			if (m_nUpdateCount > 0)
			{
				m_fChangePending = true;
			}
			else
			{
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	#endregion

	#region WalletPasswordException

	/// <summary>The password does not open the wallet (or the encrypted data).</summary>
	public class WalletPasswordException : Exception
	{
		public WalletPasswordException(string sMessage, Exception aInner) : base(sMessage, aInner)
		{
		}
	}

	#endregion

	#region Model

	/// <summary>The wallet: accounts, invoices, online contacts, payees and payers, saved encrypted with a password.</summary>
	public partial class Model
	{
		private readonly ModelObjectList<Acct> m_vAccts = new ModelObjectList<Acct>();
		private readonly ModelObjectList<Invoice> m_vInvoices = new ModelObjectList<Invoice>();
		private readonly ModelObjectList<OnlineContact> m_vOnlineContacts = new ModelObjectList<OnlineContact>();
		private readonly ModelObjectList<Payee> m_vPayees = new ModelObjectList<Payee>();
		private readonly ModelObjectList<Payer> m_vPayers = new ModelObjectList<Payer>();
		private string m_sFileName;

		public ModelObjectList<Acct> Accts
		{
			get { return m_vAccts; }
		}

		public ModelObjectList<Invoice> Invoices
		{
			get { return m_vInvoices; }
		}

		public ModelObjectList<OnlineContact> OnlineContacts
		{
			get { return m_vOnlineContacts; }
		}

		public ModelObjectList<Payee> Payees
		{
			get { return m_vPayees; }
		}

		public ModelObjectList<Payer> Payers
		{
			get { return m_vPayers; }
		}

		/// <summary>The file last saved to or opened from; null for a new model.</summary>
		public string FileName
		{
			get { return m_sFileName; }
		}

		/// <summary>Writes the whole model encrypted with the password (via a temporary file) and remembers the file name.</summary>
		public void Save(string sFileName, string sPassword)
		{
			WalletData aData = new WalletData { Version = WalletData.CurrentVersion };
			foreach (Acct aAcct in m_vAccts)
			{
				aData.Accts.Add(new AcctData { AcctType = aAcct.AcctType, AcctName = aAcct.AcctName, CurrencyCode = aAcct.CurrencyCode, BankingMethod = aAcct.BankingMethod });
			}
			foreach (Invoice aInvoice in m_vInvoices)
			{
				aData.Invoices.Add(new InvoiceData { InvoiceNo = aInvoice.InvoiceNo, PayeeName = aInvoice.PayeeName, Amount = aInvoice.Amount, CurrencyCode = aInvoice.CurrencyCode, DueDate = aInvoice.DueDate });
			}
			foreach (OnlineContact aContact in m_vOnlineContacts)
			{
				aData.OnlineContacts.Add(new ContactData { ContactName = aContact.ContactName, UserID = aContact.UserID, EncryptedKeys = aContact.EncryptedKeys, ExternalKeyFile = aContact.ExternalKeyFile });
			}
			foreach (Payee aPayee in m_vPayees)
			{
				aData.Payees.Add(new PartyData { Name = aPayee.Name, Iban = aPayee.Iban, PayeeType = aPayee.PayeeType });
			}
			foreach (Payer aPayer in m_vPayers)
			{
				aData.Payers.Add(new PartyData { Name = aPayer.Name, Iban = aPayer.Iban });
			}

			byte[] vbFile = ModelCrypto.Encrypt(JsonSerializer.SerializeToUtf8Bytes(aData), sPassword);
			string sFullName = Path.GetFullPath(sFileName);
			string sTempName = sFullName + ".tmp";
			File.WriteAllBytes(sTempName, vbFile);
			File.Move(sTempName, sFullName, true);
			m_sFileName = sFullName;
		}

		/// <summary>Reads a wallet; a wrong password throws WalletPasswordException, a file that is no wallet InvalidDataException.</summary>
		public static Model Open(string sFileName, string sPassword)
		{
			string sFullName = Path.GetFullPath(sFileName);
			byte[] vbJson = ModelCrypto.Decrypt(File.ReadAllBytes(sFullName), sPassword);
			WalletData aData = JsonSerializer.Deserialize<WalletData>(vbJson);
			if (aData.Version < 1 || aData.Version > WalletData.CurrentVersion)
			{
				throw new InvalidDataException("The wallet has an unknown format version.");
			}

			Model aModel = new Model();
			foreach (AcctData aItem in aData.Accts)
			{
				Acct aAcct = new Acct(aModel, aItem.AcctType);
				aAcct.AcctName = aItem.AcctName;
				aAcct.CurrencyCode = aItem.CurrencyCode;
				aAcct.BankingMethod = aItem.BankingMethod;
				aModel.m_vAccts.Add(aAcct);
			}
			foreach (InvoiceData aItem in aData.Invoices)
			{
				Invoice aInvoice = new Invoice(aModel);
				aInvoice.InvoiceNo = aItem.InvoiceNo;
				aInvoice.PayeeName = aItem.PayeeName;
				aInvoice.Amount = aItem.Amount;
				aInvoice.CurrencyCode = aItem.CurrencyCode;
				aInvoice.DueDate = aItem.DueDate;
				aModel.m_vInvoices.Add(aInvoice);
			}
			foreach (ContactData aItem in aData.OnlineContacts)
			{
				OnlineContact aContact = new OnlineContact(aModel);
				aContact.ContactName = aItem.ContactName;
				aContact.UserID = aItem.UserID;
				aContact.RestoreKeys(aItem.EncryptedKeys, aItem.ExternalKeyFile);
				aModel.m_vOnlineContacts.Add(aContact);
			}
			foreach (PartyData aItem in aData.Payees)
			{
				aModel.m_vPayees.Add(new Payee(aModel) { Name = aItem.Name, Iban = aItem.Iban, PayeeType = aItem.PayeeType });
			}
			foreach (PartyData aItem in aData.Payers)
			{
				aModel.m_vPayers.Add(new Payer(aModel) { Name = aItem.Name, Iban = aItem.Iban });
			}
			aModel.m_sFileName = sFullName;
			return aModel;
		}

		#region Stored form

		private sealed class WalletData
		{
			public const int CurrentVersion = 1;
			public int Version { get; set; }
			public List<AcctData> Accts { get; set; } = new List<AcctData>();
			public List<InvoiceData> Invoices { get; set; } = new List<InvoiceData>();
			public List<ContactData> OnlineContacts { get; set; } = new List<ContactData>();
			public List<PartyData> Payees { get; set; } = new List<PartyData>();
			public List<PartyData> Payers { get; set; } = new List<PartyData>();
		}

		private sealed class PartyData
		{
			public string Name { get; set; }
			public string Iban { get; set; }
			public PayeeTypes PayeeType { get; set; }
		}

		private sealed class AcctData
		{
			public AcctTypes AcctType { get; set; }
			public string AcctName { get; set; }
			public string CurrencyCode { get; set; }
			public BankingMethods BankingMethod { get; set; }
		}

		private sealed class InvoiceData
		{
			public string InvoiceNo { get; set; }
			public string PayeeName { get; set; }
			public decimal Amount { get; set; }
			public string CurrencyCode { get; set; }
			public DateTime DueDate { get; set; }
		}

		private sealed class ContactData
		{
			public string ContactName { get; set; }
			public string UserID { get; set; }
			public byte[] EncryptedKeys { get; set; }
			public string ExternalKeyFile { get; set; }
		}

		#endregion
	}

	#endregion

	#region ModelCrypto

	/// <summary>
	/// Password encryption of wallets and key files: magic "GVW1", 16 bytes salt, 12 bytes nonce,
	/// 16 bytes tag, then the AES-256-GCM ciphertext; the key is PBKDF2-SHA256 (100000 rounds) of the password.
	/// </summary>
	internal static class ModelCrypto
	{
		private static readonly byte[] g_vbMagic = Encoding.ASCII.GetBytes("GVW1");
		private const int SaltSize = 16;
		private const int NonceSize = 12;
		private const int TagSize = 16;
		private const int KeySize = 32;
		private const int Iterations = 100000;
		private const int HeaderSize = 4 + SaltSize + NonceSize + TagSize;

		public static byte[] Encrypt(byte[] vbData, string sPassword)
		{
			byte[] vbResult = new byte[HeaderSize + vbData.Length];
			Span<byte> vbSalt = vbResult.AsSpan(4, SaltSize);
			Span<byte> vbNonce = vbResult.AsSpan(4 + SaltSize, NonceSize);
			g_vbMagic.CopyTo(vbResult, 0);
			RandomNumberGenerator.Fill(vbSalt);
			RandomNumberGenerator.Fill(vbNonce);
			byte[] vbKey = _DeriveKey(sPassword, vbSalt);
			try
			{
				using (AesGcm aAes = new AesGcm(vbKey, TagSize))
				{
					aAes.Encrypt(vbNonce, vbData, vbResult.AsSpan(HeaderSize), vbResult.AsSpan(4 + SaltSize + NonceSize, TagSize));
				}
			}
			finally
			{
				CryptographicOperations.ZeroMemory(vbKey);
			}
			return vbResult;
		}

		/// <summary>Throws InvalidDataException for data not in this format, WalletPasswordException for a wrong password.</summary>
		public static byte[] Decrypt(byte[] vbData, string sPassword)
		{
			if (vbData.Length < HeaderSize
 || !vbData.AsSpan(0, 4).SequenceEqual(g_vbMagic))
			{
				throw new InvalidDataException("The data is not a Galvira wallet or key file.");
			}
			byte[] vbResult = new byte[vbData.Length - HeaderSize];
			byte[] vbKey = _DeriveKey(sPassword, vbData.AsSpan(4, SaltSize));
			try
			{
				using (AesGcm aAes = new AesGcm(vbKey, TagSize))
				{
					aAes.Decrypt(vbData.AsSpan(4 + SaltSize, NonceSize), vbData.AsSpan(HeaderSize), vbData.AsSpan(4 + SaltSize + NonceSize, TagSize), vbResult);
				}
			}
			catch (AuthenticationTagMismatchException aEx)
			{
				throw new WalletPasswordException("The password is wrong.", aEx);
			}
			finally
			{
				CryptographicOperations.ZeroMemory(vbKey);
			}
			return vbResult;
		}

		private static byte[] _DeriveKey(string sPassword, ReadOnlySpan<byte> vbSalt)
		{
			return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(sPassword ?? string.Empty), vbSalt, Iterations, HashAlgorithmName.SHA256, KeySize);
		}
	}

	#endregion
}
