/*
 * Keeps a fixed table of currencies. Two lists of "CODE|Name" lines, one fiat and one crypto, are
 * parsed into CurrencyInfo objects when the class is first used. The resulting shared array holds
 * fiat entries before crypto entries, each group sorted by code. GetCurrencies filters that array
 * by kind and copies the matches into a new array on every call.
 */
using System;
using System.Collections.Generic;

namespace Galvira.World
{
	#region CurrencyTypes

	/// <summary>Kinds of currency; combine them to ask for several kinds at once.</summary>
	[Flags]
	public enum CurrencyTypes
	{
		/// <summary>
		/// Each kind has its own bit so that kinds can be combined: Fiat | Crypto is 3 and selects
		/// both. A further kind would need the next free bit, 4.
		/// </summary>
		Fiat = 1,
		Crypto = 2,
	}

	#endregion

	#region CurrencyInfo

	/// <summary>One currency: its code, English name and kind.</summary>
	public sealed class CurrencyInfo
	{
		private readonly string m_sCode;
		private readonly string m_sName;
		private readonly CurrencyTypes m_nType;

		public CurrencyInfo(string sCode, string sName, CurrencyTypes nType)
		{
			m_sCode = sCode;
			m_sName = sName;
			m_nType = nType;
		}

		/// <summary>ISO 4217 code for fiat currencies, the usual ticker for crypto currencies.</summary>
		public string Code
		{
			get { return m_sCode; }
		}


		public CurrencyTypes Type
		{
			get { return m_nType; }
		}

		public override string ToString()
		{
			// Joins code and name, for example "EUR - Euro".
			return m_sCode + " - " + m_sName;
		}
	}

	#endregion

	#region WorldInfo

	public static class WorldInfo
	{
		#region Data

		// Active ISO 4217 currencies, without funds codes (BOV, CHE, CHW, CLF, COU, MXV, USN,
		// UYI, UYW), precious metals (XAU, XAG, XPD, XPT), bond market units (XBA-XBD),
		// XDR, XSU, XUA, the test code XTS, XXX and withdrawn codes (ANG, CUC, HRK, SLL, ZWL, ...).
		private static readonly string[] g_vFiatData =
		{
			"AED|UAE Dirham",
			"AFN|Afghani",
			"ALL|Lek",
			"AMD|Armenian Dram",
			"AOA|Kwanza",
			"ARS|Argentine Peso",
			"AUD|Australian Dollar",
			"AWG|Aruban Florin",
			"AZN|Azerbaijan Manat",
			"BAM|Convertible Mark",
			"BBD|Barbados Dollar",
			"BDT|Taka",
			"BGN|Bulgarian Lev",
			"BHD|Bahraini Dinar",
			"BIF|Burundi Franc",
			"BMD|Bermudian Dollar",
			"BND|Brunei Dollar",
			"BOB|Boliviano",
			"BRL|Brazilian Real",
			"BSD|Bahamian Dollar",
			"BTN|Ngultrum",
			"BWP|Pula",
			"BYN|Belarusian Ruble",
			"BZD|Belize Dollar",
			"CAD|Canadian Dollar",
			"CDF|Congolese Franc",
			"CHF|Swiss Franc",
			"CLP|Chilean Peso",
			"CNY|Yuan Renminbi",
			"COP|Colombian Peso",
			"CRC|Costa Rican Colon",
			"CUP|Cuban Peso",
			"CVE|Cabo Verde Escudo",
			"CZK|Czech Koruna",
			"DJF|Djibouti Franc",
			"DKK|Danish Krone",
			"DOP|Dominican Peso",
			"DZD|Algerian Dinar",
			"EGP|Egyptian Pound",
			"ERN|Nakfa",
			"ETB|Ethiopian Birr",
			"EUR|Euro",
			"FJD|Fiji Dollar",
			"FKP|Falkland Islands Pound",
			"GBP|Pound Sterling",
			"GEL|Lari",
			"GHS|Ghana Cedi",
			"GIP|Gibraltar Pound",
			"GMD|Dalasi",
			"GNF|Guinean Franc",
			"GTQ|Quetzal",
			"GYD|Guyana Dollar",
			"HKD|Hong Kong Dollar",
			"HNL|Lempira",
			"HTG|Gourde",
			"HUF|Forint",
			"IDR|Rupiah",
			"ILS|New Israeli Sheqel",
			"INR|Indian Rupee",
			"IQD|Iraqi Dinar",
			"IRR|Iranian Rial",
			"ISK|Iceland Krona",
			"JMD|Jamaican Dollar",
			"JOD|Jordanian Dinar",
			"JPY|Yen",
			"KES|Kenyan Shilling",
			"KGS|Som",
			"KHR|Riel",
			"KMF|Comorian Franc",
			"KPW|North Korean Won",
			"KRW|Won",
			"KWD|Kuwaiti Dinar",
			"KYD|Cayman Islands Dollar",
			"KZT|Tenge",
			"LAK|Lao Kip",
			"LBP|Lebanese Pound",
			"LKR|Sri Lanka Rupee",
			"LRD|Liberian Dollar",
			"LSL|Loti",
			"LYD|Libyan Dinar",
			"MAD|Moroccan Dirham",
			"MDL|Moldovan Leu",
			"MGA|Malagasy Ariary",
			"MKD|Denar",
			"MMK|Kyat",
			"MNT|Tugrik",
			"MOP|Pataca",
			"MRU|Ouguiya",
			"MUR|Mauritius Rupee",
			"MVR|Rufiyaa",
			"MWK|Malawi Kwacha",
			"MXN|Mexican Peso",
			"MYR|Malaysian Ringgit",
			"MZN|Mozambique Metical",
			"NAD|Namibia Dollar",
			"NGN|Naira",
			"NIO|Cordoba Oro",
			"NOK|Norwegian Krone",
			"NPR|Nepalese Rupee",
			"NZD|New Zealand Dollar",
			"OMR|Rial Omani",
			"PAB|Balboa",
			"PEN|Sol",
			"PGK|Kina",
			"PHP|Philippine Peso",
			"PKR|Pakistan Rupee",
			"PLN|Zloty",
			"PYG|Guarani",
			"QAR|Qatari Rial",
			"RON|Romanian Leu",
			"RSD|Serbian Dinar",
			"RUB|Russian Ruble",
			"RWF|Rwanda Franc",
			"SAR|Saudi Riyal",
			"SBD|Solomon Islands Dollar",
			"SCR|Seychelles Rupee",
			"SDG|Sudanese Pound",
			"SEK|Swedish Krona",
			"SGD|Singapore Dollar",
			"SHP|Saint Helena Pound",
			"SLE|Leone",
			"SOS|Somali Shilling",
			"SRD|Surinam Dollar",
			"SSP|South Sudanese Pound",
			"STN|Dobra",
			"SVC|El Salvador Colon",
			"SYP|Syrian Pound",
			"SZL|Lilangeni",
			"THB|Baht",
			"TJS|Somoni",
			"TMT|Turkmenistan New Manat",
			"TND|Tunisian Dinar",
			"TOP|Pa'anga",
			"TRY|Turkish Lira",
			"TTD|Trinidad and Tobago Dollar",
			"TWD|New Taiwan Dollar",
			"TZS|Tanzanian Shilling",
			"UAH|Hryvnia",
			"UGX|Uganda Shilling",
			"USD|US Dollar",
			"UYU|Peso Uruguayo",
			"UZS|Uzbekistan Sum",
			"VED|Bolivar Soberano (Digital)",
			"VES|Bolivar Soberano",
			"VND|Dong",
			"VUV|Vatu",
			"WST|Tala",
			"XAF|CFA Franc BEAC",
			"XCD|East Caribbean Dollar",
			"XCG|Caribbean Guilder",
			"XOF|CFA Franc BCEAO",
			"XPF|CFP Franc",
			"YER|Yemeni Rial",
			"ZAR|Rand",
			"ZMW|Zambian Kwacha",
			"ZWG|Zimbabwe Gold",
		};

		/// <summary>
		/// Uses the same "CODE|Name" form as the fiat list, but codes here may be longer than three
		/// letters.
		/// </summary>
		private static readonly string[] g_vCryptoData =
		{
			"ADA|Cardano",
			"AVAX|Avalanche",
			"BCH|Bitcoin Cash",
			"BNB|BNB",
			"BTC|Bitcoin",
			"DAI|Dai",
			"DOGE|Dogecoin",
			"DOT|Polkadot",
			"ETC|Ethereum Classic",
			"ETH|Ether",
			"LINK|Chainlink",
			"LTC|Litecoin",
			"SOL|Solana",
			"TRX|TRON",
			"USDC|USD Coin",
			"USDT|Tether",
			"XLM|Stellar Lumens",
			"XMR|Monero",
			"XRP|XRP",
		};

		#endregion

		#region Private Fields

		// Fiat first, then crypto; each group sorted by code.
		private static readonly CurrencyInfo[] g_vCurrencies = _BuildCurrencies();

		#endregion

		#region Public Interface

		public static string DefaultCurrencyCode
		{
			// Always "EUR", a code that is in the fiat list.
			get { return "EUR"; }
		}

		/// <summary>All currencies whose kind is in nTypes: fiat first, then crypto, each group sorted by code.</summary>
		public static CurrencyInfo[] GetCurrencies(CurrencyTypes nTypes)
		{
			// The list is sized for the whole table, since at most every entry can match.
			List<CurrencyInfo> vResult = new List<CurrencyInfo>(g_vCurrencies.Length);
			foreach (CurrencyInfo aCurrency in g_vCurrencies)
			{
				// An entry matches when its kind shares a bit with nTypes. Crypto gives the 19
				// crypto entries, ADA to XRP; 0 gives an empty array.
				if ((aCurrency.Type & nTypes) != 0)
				{
					vResult.Add(aCurrency);
				}
			}
			// Each call returns a new array, so a caller can reorder or change it without touching
			// the shared table. The CurrencyInfo objects inside are shared but cannot be changed.
			return vResult.ToArray();
		}

		#endregion

		#region Private Helpers

		/// <summary>
		/// Runs from the initializer of g_vCurrencies. C# runs static initializers in text order,
		/// so the two data arrays must stay declared before that field, or they would still be null
		/// here.
		/// </summary>
		private static CurrencyInfo[] _BuildCurrencies()
		{
			List<CurrencyInfo> vResult = new List<CurrencyInfo>(g_vFiatData.Length + g_vCryptoData.Length);
			// Fiat is added before crypto, which gives the group order that GetCurrencies keeps.
			vResult.AddRange(_Parse(g_vFiatData, CurrencyTypes.Fiat));
			vResult.AddRange(_Parse(g_vCryptoData, CurrencyTypes.Crypto));
			return vResult.ToArray();
		}

		private static List<CurrencyInfo> _Parse(string[] vLines, CurrencyTypes nType)
		{
			List<CurrencyInfo> vResult = new List<CurrencyInfo>(vLines.Length);
			foreach (string sLine in vLines)
			{
				// Splits at the first '|'. For "AED|UAE Dirham" this is index 3, giving code "AED"
				// and name "UAE Dirham". A line without '|' gives -1 and Substring throws. Because
				// this runs during static initialization, the class would then fail to load.
				int nSep = sLine.IndexOf('|');
				vResult.Add(new CurrencyInfo(sLine.Substring(0, nSep), sLine.Substring(nSep + 1), nType));
			}
			// Ordinal comparison sorts by character code, independent of culture, so the source
			// order of the lines does not matter. For these upper-case codes the order is
			// alphabetical: "DOGE" comes before "DOT" because G < T.
			vResult.Sort((a, b) => string.CompareOrdinal(a.Code, b.Code));
			return vResult;
		}

		#endregion
	}

	#endregion
}
