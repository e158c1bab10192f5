using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Galvira.FinTS
{
	/// <summary>
	/// A parsed "Challenge HHD_UC" of a FinTS TAN response (chipTAN), rendered as the HHD optical
	/// (flicker) transmission block or as the chipTAN QR payload.
	/// </summary>
	/// <remarks>
	/// Challenge text: LC (3 decimal digits in HHD 1.4, 2 in HHD 1.3) gives the number of characters
	/// that follow. LS (2 hex digits) gives the start code length in bits 0-5; in HHD 1.4 bit 7 says
	/// control bytes (2 hex digits each, bit 7 set when another one follows) come next. Then the start
	/// code and up to three data elements, each with LDE (2 decimal digits, length in bits 0-5, bit 6
	/// asking for ASCII). An element that holds anything but digits is sent as ASCII as well.
	/// </remarks>
	public class FinChallengeHHDUC
	{
		#region Private Constants
		//──────────────────────────────────────────────────────────────────────
		//  Private Constants
		//──────────────────────────────────────────────────────────────────────

		private const int LENGTH_MASK = 0x3F;
		private const int ASCII_FLAG = 0x40;
		private const int CONTROL_FLAG = 0x80;
		private const int MAX_CONTROL_BYTES = 9;
		private const int MAX_DATA_ELEMENTS = 3;

		#endregion
		#region Private Fields
		//──────────────────────────────────────────────────────────────────────
		//  Private Fields
		//──────────────────────────────────────────────────────────────────────

		private bool m_fVersion13;
		private List<byte> m_vnControl = new List<byte>();
		// Index 0 is the start code, 1..3 are DE1..DE3 as far as the challenge has them.
		private List<string> m_vsElement = new List<string>();
		private List<bool> m_vfAscii = new List<bool>();

		#endregion
		#region Constructors
		//──────────────────────────────────────────────────────────────────────
		//  Constructors
		//──────────────────────────────────────────────────────────────────────

		private FinChallengeHHDUC()
		{
		}

		#endregion
		#region Public Methods
		//──────────────────────────────────────────────────────────────────────
		//  Public Methods
		//──────────────────────────────────────────────────────────────────────

		public static FinChallengeHHDUC FromString(string sChallenge, string sVersion)
		{
			if (string.IsNullOrEmpty(sChallenge))
			{
				return null;
			}
			string sText = sChallenge.Trim();
			FinChallengeHHDUC aChallenge = new FinChallengeHHDUC();
			aChallenge.m_fVersion13 = sVersion != null && sVersion.Trim().StartsWith("1.3", StringComparison.Ordinal);
			int nPos = 0;
			int nLC = _ReadNumber(sText, ref nPos, aChallenge.m_fVersion13 ? 2 : 3, false);
			if (nLC != sText.Length - nPos)
			{
				throw new FormatException("HHD challenge length LC " + nLC + " does not match " + (sText.Length - nPos) + " characters.");
			}
			int nLS = _ReadNumber(sText, ref nPos, 2, true);
			if (!aChallenge.m_fVersion13 && (nLS & CONTROL_FLAG) != 0)
			{
				int nControl;
				do
				{
					if (aChallenge.m_vnControl.Count >= MAX_CONTROL_BYTES)
					{
						throw new FormatException("HHD challenge has too many control bytes.");
					}
					nControl = _ReadNumber(sText, ref nPos, 2, true);
					aChallenge.m_vnControl.Add((byte)nControl);
				}
				while ((nControl & CONTROL_FLAG) != 0);
			}
			aChallenge._ReadElement(sText, ref nPos, nLS);
			while (nPos < sText.Length)
			{
				if (aChallenge.m_vsElement.Count > MAX_DATA_ELEMENTS)
				{
					throw new FormatException("HHD challenge has more than three data elements.");
				}
				aChallenge._ReadElement(sText, ref nPos, _ReadNumber(sText, ref nPos, 2, false));
			}
			return aChallenge;
		}

		public byte[] CreateTransmissionBlock()
		{
			// Layout: LC, LS, control bytes, start code, (LDE, DE) for each DE, then Luhn<<4 | XOR.
			// LC counts the bytes after itself, check byte included.
			List<byte> vbBlock = new List<byte>();
			List<byte> vbLuhn = new List<byte>(m_vnControl);
			vbBlock.Add(0);
			for (int nIndex = 0; nIndex < m_vsElement.Count; nIndex++)
			{
				byte[] vbData = _EncodeElement(nIndex);
				int nLength = vbData.Length | (m_vfAscii[nIndex] ? ASCII_FLAG : 0);
				if (nIndex == 0 && m_vnControl.Count > 0)
				{
					nLength |= CONTROL_FLAG;
				}
				vbBlock.Add((byte)nLength);
				if (nIndex == 0)
				{
					vbBlock.AddRange(m_vnControl);
				}
				vbBlock.AddRange(vbData);
				vbLuhn.AddRange(vbData);
			}
			vbBlock[0] = (byte)vbBlock.Count;
			// Luhn over control bytes and element data: high nibble counts once, low nibble doubled
			// with its digit sum; the nibble is what tops the sum up to a multiple of ten.
			int nLuhn = 0;
			foreach (byte nByte in vbLuhn)
			{
				int nDouble = 2 * (nByte & 0x0F);
				nLuhn += (nByte >> 4) + nDouble / 10 + nDouble % 10;
			}
			// XOR over every nibble from LC to the last data element.
			int nXor = 0;
			foreach (byte nByte in vbBlock)
			{
				nXor ^= (nByte >> 4) ^ (nByte & 0x0F);
			}
			vbBlock.Add((byte)((((10 - nLuhn % 10) % 10) << 4) | nXor));
			return vbBlock.ToArray();
		}

		public string CreateBQR()
		{
			// The QR payload is the flicker code as its standard hex string (uppercase, no 0FFF sync).
			return Convert.ToHexString(CreateTransmissionBlock());
		}

		#endregion
		#region Private Methods
		//──────────────────────────────────────────────────────────────────────
		//  Private Methods
		//──────────────────────────────────────────────────────────────────────

		private static int _ReadNumber(string sText, ref int nPos, int nDigits, bool fHex)
		{
			int nValue;
			if (nPos + nDigits > sText.Length || !int.TryParse(sText.AsSpan(nPos, nDigits),
				fHex ? NumberStyles.AllowHexSpecifier : NumberStyles.None, CultureInfo.InvariantCulture, out nValue))
			{
				throw new FormatException("HHD challenge has no valid " + nDigits + "-digit number at position " + nPos + ".");
			}
			nPos += nDigits;
			return nValue;
		}

		private void _ReadElement(string sText, ref int nPos, int nLength)
		{
			int nCount = nLength & LENGTH_MASK;
			if (nPos + nCount > sText.Length)
			{
				throw new FormatException("HHD challenge element of " + nCount + " characters runs past the end.");
			}
			string sData = sText.Substring(nPos, nCount);
			bool fAscii = (nLength & ASCII_FLAG) != 0;
			foreach (char cChar in sData)
			{
				if (cChar > '\u00FF')
				{
					throw new FormatException("HHD challenge element holds a character beyond Latin-1.");
				}
				fAscii |= cChar < '0' || cChar > '9';
			}
			if ((fAscii ? nCount : (nCount + 1) / 2) > LENGTH_MASK)
			{
				throw new FormatException("HHD challenge element is too long.");
			}
			nPos += nCount;
			m_vsElement.Add(sData);
			m_vfAscii.Add(fAscii);
		}

		private byte[] _EncodeElement(int nIndex)
		{
			string sData = m_vsElement[nIndex];
			if (m_vfAscii[nIndex])
			{
				return Encoding.Latin1.GetBytes(sData);
			}
			// BCD, two digits a byte, first digit in the high nibble; an odd count ends with 0xF.
			byte[] vbData = new byte[(sData.Length + 1) / 2];
			for (int nDigit = 0; nDigit < sData.Length; nDigit += 2)
			{
				int nLow = nDigit + 1 < sData.Length ? sData[nDigit + 1] - '0' : 0x0F;
				vbData[nDigit / 2] = (byte)(((sData[nDigit] - '0') << 4) | nLow);
			}
			return vbData;
		}

		#endregion
	}
}
