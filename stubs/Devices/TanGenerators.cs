// Stand-ins for the links to a chipTAN generator, compiled into the program: the Bluetooth one
// (CoreBluetooth on a Mac) and the USB card reader (IOKit HID). This machine has neither: no
// generator is in reach unless a test's own call puts one there. A generator's answers come later,
// on the main thread's loop, as a device's would.
using System;
using Foundation;

namespace Galvira.BluetoothHHD
{
	public enum HHDHostState
	{
		Unknown,
		PoweredOff,
		Scanning,
		Disconnected,
		Connected,
	}

	public enum HHDError
	{
		None,
		NotConnected,
		Declined,
	}

	public class HHDErrorEventArgs : EventArgs
	{
		public HHDErrorEventArgs(HHDError nError, string sErrorText)
		{
			Error = nError;
			ErrorText = sErrorText;
		}

		public HHDError Error { get; }
		public string ErrorText { get; }
	}

	public class HHDTanEventArgs : EventArgs
	{
		public HHDTanEventArgs(string sTan)
		{
			Tan = sTan;
		}

		public string Tan { get; }
	}

	/// <summary>The Bluetooth link to a TAN generator.</summary>
	public interface IHHDHost
	{
		HHDHostState State { get; }

		/// <summary>Sends a transmission block; fnAnswer later gets the TAN, or null when the user declined on the device.</summary>
		void Send(byte[] vbBlock, Action<string> fnAnswer);
	}

	/// <summary>The Bluetooth of this machine: none, unless a test sets Generator (it then counts as connected).</summary>
	public class HHDHost : IHHDHost
	{
		/// <summary>The generator in reach: the TAN it makes for a transmission block, null when declined.</summary>
		public static Func<byte[], string> Generator { get; set; }

		public HHDHostState State => Generator != null ? HHDHostState.Connected : HHDHostState.Unknown;

		public void Send(byte[] vbBlock, Action<string> fnAnswer)
		{
			Func<byte[], string> fnGenerator = Generator;
			new NSObject().BeginInvokeOnMainThread(() => fnAnswer(fnGenerator(vbBlock)));
		}
	}

	/// <summary>A chipTAN generator over Bluetooth: sends a challenge, receives the TAN, confirms it.</summary>
	public class HHD
	{
		private readonly IHHDHost m_aHost;
		private int m_nTransmission;

		public HHD(IHHDHost aHost)
		{
			m_aHost = aHost;
		}

		public event EventHandler BluetoothStateChanged;
		public event EventHandler<HHDTanEventArgs> ReceiveTAN;
		public event EventHandler ReceiveFinalize;
		public event EventHandler<HHDErrorEventArgs> ReceiveError;

		public bool BluetoothPresent => m_aHost.State != HHDHostState.Unknown;

		public HHDHostState BluetoothState => m_aHost.State;

		public string BluetoothStateText => m_aHost.State == HHDHostState.Connected ? "TAN generator connected" : m_aHost.State == HHDHostState.Unknown ? null : "No TAN generator connected";

		public void TransmitHHDUC(byte[] vbBlock)
		{
			int nTransmission = ++m_nTransmission;
			if (m_aHost.State != HHDHostState.Connected)
			{
				ReceiveError?.Invoke(this, new HHDErrorEventArgs(HHDError.NotConnected, "No TAN generator is connected."));
				return;
			}
			m_aHost.Send(vbBlock, sTan =>
			{
				// An answer to a transmission that was aborted or replaced is dropped.
				if (nTransmission != m_nTransmission)
				{
					return;
				}
				if (sTan == null)
				{
					ReceiveError?.Invoke(this, new HHDErrorEventArgs(HHDError.Declined, "The TAN was declined on the TAN generator."));
				}
				else
				{
					ReceiveTAN?.Invoke(this, new HHDTanEventArgs(sTan));
				}
			});
		}

		/// <summary>Tells the generator the TAN was taken; it answers with ReceiveFinalize.</summary>
		public void FinalizeHHDUC(bool fAccepted)
		{
			new NSObject().BeginInvokeOnMainThread(() => ReceiveFinalize?.Invoke(this, EventArgs.Empty));
		}

		public void AbortHHDUC()
		{
			m_nTransmission++;
		}
	}
}

namespace Galvira.FinTS.HHD
{
	public enum FinHHDError
	{
		None,
		NoReader,
		Declined,
	}

	public class FinHHDTanEventArgs : EventArgs
	{
		public FinHHDTanEventArgs(string sTan)
		{
			Tan = sTan;
		}

		public string Tan { get; }
	}

	public class FinHHDFinalizeEventArgs : EventArgs
	{
	}

	public class FinHHDErrorEventArgs : EventArgs
	{
		public FinHHDErrorEventArgs(FinHHDError nError)
		{
			Error = nError;
		}

		public FinHHDError Error { get; }
		public string ErrorText => FinHHD.GetErrorText(Error, 0);
	}

	public static class FinHHD
	{
		public static string GetErrorText(FinHHDError nError, int nCode)
		{
			switch (nError)
			{
				case FinHHDError.None: return string.Empty;
				case FinHHDError.NoReader: return "No chipTAN card reader is connected.";
				default: return "The TAN was declined on the card reader.";
			}
		}
	}

	/// <summary>A chipTAN card reader on USB; none here unless a test sets Reader.</summary>
	public class FinHHDUSB : IDisposable
	{
		/// <summary>The reader plugged in: the TAN it makes for a challenge, null when declined.</summary>
		public static Func<FinChallengeHHDUC, string> Reader { get; set; }

		private bool m_fDisposed;

		public event EventHandler<FinHHDTanEventArgs> ReceiveTAN;
		public event EventHandler<FinHHDFinalizeEventArgs> ReceiveFinalize;
		public event EventHandler<FinHHDErrorEventArgs> ReceiveError;

		public bool IsSupported => Reader != null;

		public FinHHDError TransmitHHDUC(FinChallengeHHDUC aChallenge)
		{
			Func<FinChallengeHHDUC, string> fnReader = Reader;
			if (fnReader == null)
			{
				return FinHHDError.NoReader;
			}
			_Later(() =>
			{
				string sTan = fnReader(aChallenge);
				if (sTan == null)
				{
					ReceiveError?.Invoke(this, new FinHHDErrorEventArgs(FinHHDError.Declined));
				}
				else
				{
					ReceiveTAN?.Invoke(this, new FinHHDTanEventArgs(sTan));
				}
			});
			return FinHHDError.None;
		}

		public void FinalizeHHDUC(bool fAccepted)
		{
			_Later(() => ReceiveFinalize?.Invoke(this, new FinHHDFinalizeEventArgs()));
		}

		private void _Later(Action fnAction)
		{
			new NSObject().BeginInvokeOnMainThread(() =>
			{
				if (!m_fDisposed)
				{
					fnAction();
				}
			});
		}

		public void Dispose()
		{
			m_fDisposed = true;
		}
	}
}
