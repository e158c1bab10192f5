using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Galvira.SmartCard
{
	/// <summary>
	/// Scope of a PC/SC resource manager context; the values are PC/SC's SCARD_SCOPE_* constants.
	/// </summary>
	public enum SCardContextScope
	{
		User = 0,
		Terminal = 1,
		System = 2
	}

	/// <summary>
	/// Holds one PC/SC resource manager context (pcsclite's libpcsclite.so.1, talking to pcscd)
	/// and lists the smart card readers known to it.
	/// </summary>
	/// <remarks>
	/// In pcsclite on Linux, DWORD and LONG are C's unsigned long and long, so they are 64 bits
	/// wide on x86_64 (and 32 bits on 32-bit targets); they and SCARDCONTEXT are marshalled as
	/// nint/IntPtr here. Reader names are a multi-string of single-byte (UTF-8) characters, each
	/// name ended by a NUL and the list ended by a second NUL.
	/// </remarks>
	public class SCardResourceManager : IDisposable
	{
		#region Private Constants
		//──────────────────────────────────────────────────────────────────────
		//  Private Constants
		//──────────────────────────────────────────────────────────────────────

		private const string PCSCLITE_LIBRARY = "libpcsclite.so.1";

		private const long SCARD_S_SUCCESS = 0x00000000;
		private const long SCARD_E_INSUFFICIENT_BUFFER = 0x80100008;
		private const long SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;

		// A reader can be plugged in between asking the size and reading the list, so the two calls
		// are retried a few times on SCARD_E_INSUFFICIENT_BUFFER.
		private const int LIST_READERS_TRIES = 3;

		#endregion
		#region Private Fields
		//──────────────────────────────────────────────────────────────────────
		//  Private Fields
		//──────────────────────────────────────────────────────────────────────

		private IntPtr m_nContext;
		private bool m_bHasContext;
		private bool m_bDisposed;

		#endregion
		#region Constructors
		//──────────────────────────────────────────────────────────────────────
		//  Constructors
		//──────────────────────────────────────────────────────────────────────

		public SCardResourceManager()
		{
			m_nContext = IntPtr.Zero;
			m_bHasContext = false;
			m_bDisposed = false;
		}

		~SCardResourceManager()
		{
			_Dispose(false);
		}

		#endregion
		#region Public Methods
		//──────────────────────────────────────────────────────────────────────
		//  Public Methods
		//──────────────────────────────────────────────────────────────────────

		/// <summary>
		/// Establishes a PC/SC context of the given scope, releasing one held before. Returns true
		/// on SCARD_S_SUCCESS, false on any PC/SC error (such as SCARD_E_NO_SERVICE when pcscd is
		/// not running). Throws DllNotFoundException when libpcsclite.so.1 is not installed.
		/// </summary>
		public bool EstablishContext(SCardContextScope nScope)
		{
			_ThrowIfDisposed();

			ReleaseContext();

			IntPtr nContext;
			long nResult = _ToCode(SCardEstablishContext((nint)(int)nScope, IntPtr.Zero, IntPtr.Zero, out nContext));
			if(nResult != SCARD_S_SUCCESS)
			{
				return false;
			}

			m_nContext = nContext;
			m_bHasContext = true;
			return true;
		}

		/// <summary>
		/// Adds the name of each reader known to the context to vReaderNames and returns the
		/// number of readers found. Returns 0 when there are none (SCARD_E_NO_READERS_AVAILABLE);
		/// throws an ExternalException whose ErrorCode is the PC/SC code on any other error
		/// (e.g. SCARD_E_NO_SERVICE when pcscd stopped after the context was established).
		/// </summary>
		public int ListReaders(List<string> vReaderNames)
		{
			if(vReaderNames == null)
			{
				throw new ArgumentNullException(nameof(vReaderNames));
			}
			_ThrowIfDisposed();
			if(!m_bHasContext)
			{
				throw new InvalidOperationException("No PC/SC context has been established.");
			}

			for(int nTry = 0; ; nTry++)
			{
				// First ask the size of the multi-string, in bytes including both ending NULs.
				IntPtr nReadersLen = IntPtr.Zero;
				long nResult = _ToCode(SCardListReaders(m_nContext, IntPtr.Zero, null, ref nReadersLen));
				if(nResult == SCARD_E_NO_READERS_AVAILABLE)
				{
					return 0;
				}
				_ThrowOnError(nResult, "SCardListReaders");

				long nSize = (long)nReadersLen;
				if(nSize <= 0)
				{
					return 0;
				}
				if(nSize > int.MaxValue)
				{
					throw new InvalidOperationException("SCardListReaders reported an invalid size: " + nSize + ".");
				}

				byte[] vBuffer = new byte[nSize];
				nResult = _ToCode(SCardListReaders(m_nContext, IntPtr.Zero, vBuffer, ref nReadersLen));
				if(nResult == SCARD_E_NO_READERS_AVAILABLE)
				{
					return 0;
				}
				if(nResult == SCARD_E_INSUFFICIENT_BUFFER && nTry + 1 < LIST_READERS_TRIES)
				{
					continue;
				}
				_ThrowOnError(nResult, "SCardListReaders");

				int nLength = (int)Math.Min((long)nReadersLen, vBuffer.Length);
				return _AddMultiString(vBuffer, nLength, vReaderNames);
			}
		}

		/// <summary>
		/// Releases the context if one is held; does nothing otherwise, so it can be called again.
		/// </summary>
		public void ReleaseContext()
		{
			if(!m_bHasContext)
			{
				return;
			}

			IntPtr nContext = m_nContext;
			m_nContext = IntPtr.Zero;
			m_bHasContext = false;

			// An error here (e.g. pcscd gone meanwhile) leaves nothing to release on our side.
			SCardReleaseContext(nContext);
		}

		#endregion
		#region IDisposable
		//──────────────────────────────────────────────────────────────────────
		//  IDisposable
		//──────────────────────────────────────────────────────────────────────

		/// <summary>
		/// Releases the context if one is held.
		/// </summary>
		public void Dispose()
		{
			_Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
		#region Private Methods
		//──────────────────────────────────────────────────────────────────────
		//  Private Methods
		//──────────────────────────────────────────────────────────────────────

		private void _Dispose(bool bDisposing)
		{
			if(m_bDisposed)
			{
				return;
			}

			try
			{
				ReleaseContext();
			}
			catch(Exception) when(!bDisposing)
			{
				// A finalizer must not throw, e.g. when libpcsclite.so.1 cannot be loaded.
			}
			m_bDisposed = true;
		}

		private void _ThrowIfDisposed()
		{
			if(m_bDisposed)
			{
				throw new ObjectDisposedException(nameof(SCardResourceManager));
			}
		}

		/// <summary>
		/// Splits a NUL-separated, double-NUL-ended multi-string and adds each name; returns the
		/// number of names added.
		/// </summary>
		private static int _AddMultiString(byte[] vBuffer, int nLength, List<string> vReaderNames)
		{
			int nCount = 0;
			int nStart = 0;
			while(nStart < nLength)
			{
				int nEnd = Array.IndexOf(vBuffer, (byte)0, nStart, nLength - nStart);
				if(nEnd < 0)
				{
					nEnd = nLength;
				}
				if(nEnd == nStart)
				{
					break;
				}

				vReaderNames.Add(Encoding.UTF8.GetString(vBuffer, nStart, nEnd - nStart));
				nCount++;
				nStart = nEnd + 1;
			}
			return nCount;
		}

		/// <summary>
		/// Turns a LONG result into its 32-bit PC/SC code, read as unsigned (0x8010xxxx).
		/// </summary>
		private static long _ToCode(IntPtr nResult)
		{
			return (long)unchecked((uint)(long)nResult);
		}

		private static void _ThrowOnError(long nResult, string aFunction)
		{
			if(nResult != SCARD_S_SUCCESS)
			{
				// ExternalException.ErrorCode carries the PC/SC code (e.g. 0x80100006 as an int).
				throw new ExternalException(aFunction + " failed with PC/SC error 0x" + nResult.ToString("X8") + ".", unchecked((int)nResult));
			}
		}

		#endregion
		#region Native Methods
		//──────────────────────────────────────────────────────────────────────
		//  Native Methods
		//──────────────────────────────────────────────────────────────────────

		// LONG SCardEstablishContext(DWORD dwScope, LPCVOID pvReserved1, LPCVOID pvReserved2,
		//     LPSCARDCONTEXT phContext);
		[DllImport(PCSCLITE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SCardEstablishContext(IntPtr nScope, IntPtr nReserved1, IntPtr nReserved2, out IntPtr nContext);

		// LONG SCardReleaseContext(SCARDCONTEXT hContext);
		[DllImport(PCSCLITE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SCardReleaseContext(IntPtr nContext);

		// LONG SCardListReaders(SCARDCONTEXT hContext, LPCSTR mszGroups, LPSTR mszReaders,
		//     LPDWORD pcchReaders);
		[DllImport(PCSCLITE_LIBRARY, CallingConvention = CallingConvention.Cdecl)]
		private static extern IntPtr SCardListReaders(IntPtr nContext, IntPtr nGroups, byte[] vReaders, ref IntPtr nReadersLen);

		#endregion
	}
}
