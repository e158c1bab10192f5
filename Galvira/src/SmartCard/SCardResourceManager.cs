using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Scope of a PC/SC resource manager context (PC/SC's SCARD_SCOPE values).
	/// </summary>
	public enum SCardContextScope
	{
		User = 0
	}

	/// <summary>
	/// A PC/SC resource manager context (libpcsclite, talking to pcscd) and the readers it knows.
	/// pcsclite's DWORD, LONG and SCARDCONTEXT are C longs, so they are passed as nint.
	/// </summary>
	public class SCardResourceManager : IDisposable
	{
		#region Data

		private const string c_sLIBRARY = "libpcsclite.so.1";
		private const uint c_nSCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

		private nint m_nContext;
		private bool m_fHasContext;

		#endregion

		#region Methods

		/// <summary>
		/// Establishes a context; false when PC/SC refuses, e.g. when pcscd is not running.
		/// </summary>
		public bool EstablishContext(SCardContextScope nScope)
		{
			ReleaseContext();
			m_fHasContext = SCardEstablishContext((nint)nScope, 0, 0, out m_nContext) == 0;
			return m_fHasContext;
		}

		/// <summary>
		/// Adds the name of each reader to vReaderNames and returns how many there are, 0 when
		/// there are none; any other PC/SC error throws.
		/// </summary>
		public int ListReaders(List<string> vReaderNames)
		{
			nint nLength = 0;
			uint nResult = (uint)SCardListReaders(m_nContext, 0, null, ref nLength);
			byte[] vbNames = new byte[nLength];
			if (nResult == 0)
			{
				nResult = (uint)SCardListReaders(m_nContext, 0, vbNames, ref nLength);
			}
			if (nResult == c_nSCARD_E_NO_READERS_AVAILABLE)
			{
				return 0;
			}
			if (nResult != 0)
			{
				throw new ExternalException("SCardListReaders failed with PC/SC error 0x" + nResult.ToString("X8") + ".", (int)nResult);
			}
			// The names are a multi-string: each name ends with a NUL, the list with a second one.
			string[] vsNames = Encoding.UTF8.GetString(vbNames, 0, (int)nLength).Split('\0', StringSplitOptions.RemoveEmptyEntries);
			vReaderNames.AddRange(vsNames);
			return vsNames.Length;
		}

		public void ReleaseContext()
		{
			if (m_fHasContext)
			{
				m_fHasContext = false;
				SCardReleaseContext(m_nContext);
			}
		}

		public void Dispose()
		{
			ReleaseContext();
		}

		#endregion

		#region PC/SC

		[DllImport(c_sLIBRARY)]
		private static extern nint SCardEstablishContext(nint nScope, nint nReserved1, nint nReserved2, out nint nContext);

		[DllImport(c_sLIBRARY)]
		private static extern nint SCardListReaders(nint nContext, nint nGroups, byte[] vbReaders, ref nint nReadersLength);

		[DllImport(c_sLIBRARY)]
		private static extern nint SCardReleaseContext(nint nContext);

		#endregion
	}
}
