using System;
using System.Linq;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	/// <summary>
	/// An IBAN, typed or taken from the IBAN helper; one that is not valid is refused.
	/// </summary>
	public abstract class IbanComponent : FormComponent
	{
		protected IbanComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
		}

		public override string ErrorText => base.ErrorText ?? (IsEmpty ? null : IbanHelperObject.GetError(Text));

		/// <summary>Takes the IBAN the helper was submitted with; a helper cancelled leaves the text as it is.</summary>
		protected void SelectionFromIbanHelper(IbanHelperObject aIbanHelperObject)
		{
			if (aIbanHelperObject.Iban != null)
			{
				Text = aIbanHelperObject.Iban;
			}
		}
	}

	/// <summary>
	/// What the IBAN helper works on: the IBAN typed and the IBAN it was submitted with. Checks and
	/// builds IBANs (ISO 13616): each country's IBAN length, and the check digits that make the
	/// IBAN, read with its first four characters moved to the end and letters as 10 to 35, give
	/// 1 modulo 97.
	/// </summary>
	public class IbanHelperObject
	{
		/// <summary>The countries that use IBANs, each with the length of its IBANs.</summary>
		private const string c_sCOUNTRYLENGTHS = "AD24AE23AL28AT20AZ28BA20BE16BG22BH22BR29BY28CH21CR22CY28CZ24DE22DK18DO28EE20EG29ES24FI18FO18FR27GB22GE22GI23GL18GR27GT28HR21HU28IE22IL23IQ23IS26IT27JO30KW30KZ20LB28LC32LI21LT20LU20LV21LY25MC27MD24ME22MK19MR27MT31MU30NL18NO15PK24PL28PS29PT25QA29RO24RS22RU33SA24SC31SD18SE24SI19SK24SM27ST25SV28TL23TN24TR26UA29VA22VG24XK20";

		public IbanHelperObject(string sIban)
		{
			Input = Normalize(sIban);
		}

		/// <summary>The IBAN typed, without spaces.</summary>
		public string Input { get; }

		/// <summary>The IBAN the helper was submitted with; null until then.</summary>
		public string Iban { get; set; }

		/// <summary>The text without spaces, in capitals.</summary>
		public static string Normalize(string sText)
		{
			return (sText ?? string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
		}

		/// <summary>The length of the IBANs of the country; 0 for a country without IBANs.</summary>
		public static int GetLength(string sCountry)
		{
			for (int i = 0; i < c_sCOUNTRYLENGTHS.Length; i += 4)
			{
				if (c_sCOUNTRYLENGTHS.Substring(i, 2) == sCountry)
				{
					return int.Parse(c_sCOUNTRYLENGTHS.Substring(i + 2, 2));
				}
			}
			return 0;
		}

		/// <summary>Why the IBAN (spaces allowed) is not valid; null when it is.</summary>
		public static string GetError(string sIban)
		{
			string sText = Normalize(sIban);
			if (!sText.All(char.IsAsciiLetterOrDigit))
			{
				return Txt.Get("IbanHelperObject_Characters");
			}
			string sCountry = sText.Substring(0, Math.Min(2, sText.Length));
			int nLength = GetLength(sCountry);
			if (nLength == 0)
			{
				return Txt.Format("IbanHelperObject_Country", sCountry);
			}
			if (sText.Length != nLength)
			{
				return Txt.Format("IbanHelperObject_Length", sCountry, nLength);
			}
			if (!char.IsAsciiDigit(sText[2]) || !char.IsAsciiDigit(sText[3]) || _Mod97(sText.Substring(4) + sText.Substring(0, 4)) != 1)
			{
				return Txt.Get("IbanHelperObject_CheckDigits");
			}
			return null;
		}

		/// <summary>The IBAN of the country for the national account number (BBAN), with its check digits.</summary>
		public static string Build(string sCountry, string sBban)
		{
			return sCountry + (98 - _Mod97(sBban + sCountry + "00")).ToString("00") + sBban;
		}

		/// <summary>The remainder modulo 97 of the number the letters and digits stand for.</summary>
		private static int _Mod97(string sText)
		{
			int nRest = 0;
			foreach (char c in sText)
			{
				int nValue = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
				nRest = (nRest * (nValue < 10 ? 10 : 100) + nValue) % 97;
			}
			return nRest;
		}
	}

	/// <summary>
	/// The IBAN helper: builds the IBAN from the country, the bank code and the account number
	/// (filled with zeros in front to the length the country's IBAN needs), with its check digits,
	/// and tells why it cannot. Opened on a valid IBAN, it shows its parts; on another, why it was
	/// refused.
	/// </summary>
	public class IbanHelperPanel : BankingPanelImpl
	{
		private FormTextComponent m_aCountry;
		private FormTextComponent m_aBankCode;
		private FormTextComponent m_aAcctNo;
		private FormLabelComponent m_aResult;
		private string m_sIban;

		public IbanHelperPanel(Model aModel) : base(aModel)
		{
		}

		protected override void OnFormCreate()
		{
			FormTitle = Txt.Get("IbanHelperPanel_FormTitle");
			AddSmallText(Txt.Get("IbanHelperPanel_Info"));
			m_aCountry = AddTextComponent(Txt.Get("IbanHelperPanel_CountryLabel"), FormTextInputMode.PlainText, FormAccessory.None);
			m_aBankCode = AddTextComponent(Txt.Get("IbanHelperPanel_BankCodeLabel"), FormTextInputMode.PlainText, FormAccessory.None);
			m_aAcctNo = AddTextComponent(Txt.Get("IbanHelperPanel_AcctNoLabel"), FormTextInputMode.PlainText, FormAccessory.None);
			m_aCountry.Mandatory = true;
			m_aAcctNo.Mandatory = true;
			m_aResult = AddSmallText(string.Empty);
			foreach (FormComponent aComponent in new FormComponent[] { m_aCountry, m_aBankCode, m_aAcctNo })
			{
				aComponent.TextChanged += (sender, e) => _Build();
			}
		}

		protected override void OnFormFillIn(object aObject)
		{
			string sInput = ((IbanHelperObject)aObject).Input;
			string sError = sInput.Length == 0 ? null : IbanHelperObject.GetError(sInput);
			if (sInput.Length > 0 && sError == null)
			{
				m_aCountry.Text = sInput.Substring(0, 2);
				m_aAcctNo.Text = sInput.Substring(4);
			}
			_Build();
			if (sError != null)
			{
				m_aResult.Text = Txt.Format("IbanHelperPanel_Refused", sInput, sError);
			}
		}

		protected override bool OnFormAcceptable()
		{
			return base.OnFormAcceptable() && m_sIban != null;
		}

		protected override void OnFormReadOut(object aObject)
		{
			((IbanHelperObject)aObject).Iban = m_sIban;
		}

		private void _Build()
		{
			string sCountry = IbanHelperObject.Normalize(m_aCountry.Text);
			string sBankCode = IbanHelperObject.Normalize(m_aBankCode.Text);
			string sAcctNo = IbanHelperObject.Normalize(m_aAcctNo.Text);
			int nBbanLength = IbanHelperObject.GetLength(sCountry) - 4;
			string sError = string.Empty;
			m_sIban = null;
			if (sCountry.Length > 0 && sAcctNo.Length > 0)
			{
				if (nBbanLength < 0)
				{
					sError = Txt.Format("IbanHelperObject_Country", sCountry);
				}
				else if (sBankCode.Length + sAcctNo.Length > nBbanLength)
				{
					sError = Txt.Format("IbanHelperPanel_TooLong", sCountry, nBbanLength);
				}
				else
				{
					string sIban = IbanHelperObject.Build(sCountry, sBankCode + sAcctNo.PadLeft(nBbanLength - sBankCode.Length, '0'));
					sError = IbanHelperObject.GetError(sIban);
					m_sIban = sError == null ? sIban : null;
				}
			}
			m_aResult.Text = m_sIban != null ? Txt.Format("IbanHelperPanel_Result", m_sIban) : sError;
			Layout();
		}
	}
}
