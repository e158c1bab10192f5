// Stand-in for the online scripts that talk to bank servers, compiled into the program. It holds
// the callbacks of partner editions that the program's start sets up, and sends a transfer order
// to a stand-in bank on this machine, with no network: the bank answers from its own data below.
// The script walks its docket as a real one does, one step after the other on the main thread's
// loop, each step going on when the docket answers.
using System;
using System.Collections.Generic;
using System.Linq;
using Foundation;
using Galvira.AuthUI;
using Galvira.Sepa.VerificationOfPayee;

namespace Galvira.FinModel
{
	/// <summary>What a partner edition hooks into online scripts.</summary>
	public interface IOnlineScriptCallback
	{
	}

	/// <summary>
	/// Sends an order through an online contact: signs on with the PIN, lets the user pick the TAN
	/// method, has the bank check the payee, and has the order approved with a chipTAN or in the
	/// banking app (decoupled). An empty PIN, a wrong TAN, a refused payee check or a cancel end it.
	/// </summary>
	public class OnlineScript
	{
		/// <summary>The callbacks every online script calls, added at start.</summary>
		public static List<IOnlineScriptCallback> Callbacks { get; } = new List<IOnlineScriptCallback>();

		#region The stand-in bank's data

		/// <summary>The accounts the payees' banks know: IBAN and holder, for the verification of payee.</summary>
		private static readonly Dictionary<string, string> g_vHolders = new Dictionary<string, string>
		{
			{ "DE02120300000000202051", "Erika Mustermann" },
			{ "DE89370400440532013000", "Max Mustermann" },
		};

		public const string TanMethodChipTan = "chipTAN optical";
		public const string TanMethodApp = "pushTAN in the banking app";

		/// <summary>How often the script asks before the banking app's approval is there.</summary>
		private const int c_nAPPROVALPOLLS = 3;
		private const double c_nPOLLSECONDS = 0.2;

		/// <summary>The number of the bank's last order, in the challenge's start code.</summary>
		private static int g_nOrderNo;

		#endregion

		private readonly OnlineContact m_aContact;
		private readonly OutboxOrder m_aOrder;
		private IOnlineDocket m_aDocket;
		private bool m_fCloseOnSuccess;
		private bool m_fAborted;
		private bool m_fFinished;
		private AuthCredential m_aCredential;
		private Action<bool> m_fnCredentialDone;
		private Action<object> m_fnSelectDone;
		private Action<OnlineDocketConfirmation> m_fnConfirmDone;
		private NSTimer m_aPollTimer;

		public OnlineScript(OnlineContact aContact, OutboxOrder aOrder)
		{
			m_aContact = aContact;
			m_aOrder = aOrder;
		}

		/// <summary>Raised once the script has ended, however it ended.</summary>
		public event EventHandler ScriptFinished;

		public bool IsAborted => m_fAborted;

		/// <summary>Starts the script on aDocket; fCloseOnSuccess closes the docket when the order was sent.</summary>
		public void RunScript(IOnlineDocket aDocket, bool fCloseOnSuccess)
		{
			m_aDocket = aDocket;
			m_fCloseOnSuccess = fCloseOnSuccess;
			_Next(_SignOn);
		}

		#region The docket's answers

		public void GetCredentialFinished(bool fSuccess)
		{
			Action<bool> fnDone = m_fnCredentialDone;
			m_fnCredentialDone = null;
			_Next(() => fnDone?.Invoke(fSuccess));
		}

		public void SelectObjectFinished(object aObject)
		{
			Action<object> fnDone = m_fnSelectDone;
			m_fnSelectDone = null;
			_Next(() => fnDone?.Invoke(aObject));
		}

		public void ConfirmVerificationOfPayeeFinished(OnlineDocketConfirmation nConfirmation)
		{
			Action<OnlineDocketConfirmation> fnDone = m_fnConfirmDone;
			m_fnConfirmDone = null;
			_Next(() => fnDone?.Invoke(nConfirmation));
		}

		/// <summary>Stops the script: at once while it waits for the bank, else when the docket's question is answered.</summary>
		public void CancelScript()
		{
			if (m_fAborted || m_fFinished)
			{
				return;
			}
			m_fAborted = true;
			m_aDocket.Cancel();
			if (m_aPollTimer != null)
			{
				m_aPollTimer.Invalidate();
				m_aPollTimer = null;
				(m_aDocket as IOnlineDecoupledPrompt)?.FinishDecoupledPrompt();
				_Next(() => { });
			}
		}

		#endregion

		#region Steps

		private void _SignOn()
		{
			m_aDocket.Append(OnlineDocketIcon.GroupStart, m_aContact.ContactName + ": transfer to " + m_aOrder.PayeeName);
			m_aDocket.Append(OnlineDocketIcon.Info, "Connecting to the bank");
			m_aCredential = new AuthCredential
			{
				Caption = "PIN for " + m_aContact.ContactName,
				Prompt = "Enter the PIN of your online banking.",
				SecretLabel = "PIN",
				UserNameValue = m_aContact.UserID,
			};
			m_fnCredentialDone = fSuccess =>
			{
				if (!fSuccess)
				{
					_End(OnlineDocketIcon.Warning, "Cancelled. The order was not sent.");
					return;
				}
				if (string.IsNullOrEmpty(m_aCredential.SecretValue))
				{
					_End(OnlineDocketIcon.Error, "The bank refused the sign-on: the PIN is missing.");
					return;
				}
				m_aDocket.Append(OnlineDocketIcon.Success, "Signed on as " + m_aCredential.UserNameValue);
				_ChooseTanMethod();
			};
			m_aDocket.GetCredential(m_aCredential);
		}

		private void _ChooseTanMethod()
		{
			string[] vsMethods = { TanMethodChipTan, TanMethodApp };
			m_fnSelectDone = aMethod =>
			{
				if (aMethod == null)
				{
					_End(OnlineDocketIcon.Warning, "No TAN method was chosen. The order was not sent.");
					return;
				}
				m_aDocket.Append(OnlineDocketIcon.Info, "TAN method: " + aMethod);
				_CheckPayee((string)aMethod);
			};
			m_aDocket.SelectObject("TAN Method", "Choose how to approve orders.", vsMethods[0], vsMethods);
		}

		private void _CheckPayee(string sTanMethod)
		{
			VopResult aResult = _VerifyPayee(m_aOrder.PayeeIBAN, m_aOrder.PayeeName);
			if (aResult.Match == VopMatch.Match)
			{
				m_aDocket.Append(OnlineDocketIcon.Success, "The payee's name matches the account holder.");
				_Approve(sTanMethod);
				return;
			}
			m_aDocket.Append(OnlineDocketIcon.Warning, "Verification of payee: " + aResult.Match);
			m_fnConfirmDone = nConfirmation =>
			{
				if (nConfirmation != OnlineDocketConfirmation.Confirm)
				{
					_End(OnlineDocketIcon.Warning, "The order was not sent after the verification of payee.");
					return;
				}
				_Approve(sTanMethod);
			};
			m_aDocket.ConfirmVerificationOfPayee(m_aContact, m_aOrder, aResult);
		}

		private void _Approve(string sTanMethod)
		{
			if (sTanMethod == TanMethodApp)
			{
				_ApproveInApp();
				return;
			}
			m_aCredential = new AuthCredential
			{
				Caption = "TAN for the transfer",
				Prompt = "Hold your TAN generator to the flicker code and enter the TAN it shows.",
				SecretLabel = "TAN",
				SecretMaxLength = 6,
				ChallengeHHDUC = _CreateChallenge(),
				VersionHHDUC = "1.4",
			};
			m_fnCredentialDone = fSuccess =>
			{
				string sTan = m_aCredential.SecretValue ?? string.Empty;
				if (!fSuccess)
				{
					_End(OnlineDocketIcon.Warning, "Cancelled. The order was not sent.");
					return;
				}
				if (sTan.Length != 6 || !sTan.All(char.IsAsciiDigit))
				{
					_End(OnlineDocketIcon.Error, "The bank refused the TAN. The order was not sent.");
					return;
				}
				_Sent();
			};
			m_aDocket.GetCredential(m_aCredential);
		}

		/// <summary>Shows the prompt and asks the bank until the approval in the app is there.</summary>
		private void _ApproveInApp()
		{
			AuthCredential aCredential = new AuthCredential
			{
				Caption = "Approve in your banking app",
				Prompt = "Open your banking app and approve the transfer to " + m_aOrder.PayeeName + ".",
			};
			m_aDocket.Append(OnlineDocketIcon.Info, aCredential.Prompt);
			IOnlineDecoupledPrompt aPrompt = m_aDocket as IOnlineDecoupledPrompt;
			aPrompt?.StartDecoupledPrompt(aCredential, CancelScript);
			int nPolls = 0;
			m_aPollTimer = NSTimer.CreateRepeatingScheduledTimer(c_nPOLLSECONDS, aTimer =>
			{
				if (++nPolls < c_nAPPROVALPOLLS)
				{
					return;
				}
				aTimer.Invalidate();
				m_aPollTimer = null;
				aPrompt?.FinishDecoupledPrompt();
				_Sent();
			});
		}

		private void _Sent()
		{
			m_aDocket.Append(OnlineDocketIcon.Success, "The transfer to " + m_aOrder.PayeeName + " was sent.");
			m_aDocket.PlaySound(OnlineDocketSound.Success);
			_Finish(m_fCloseOnSuccess);
		}

		private void _End(OnlineDocketIcon nIcon, string sText)
		{
			m_aDocket.Append(nIcon, sText);
			m_aDocket.PlaySound(nIcon == OnlineDocketIcon.Error ? OnlineDocketSound.Error : OnlineDocketSound.Warning);
			_Finish(false);
		}

		private void _Finish(bool fClose)
		{
			m_fFinished = true;
			m_aDocket.Append(OnlineDocketIcon.GroupEnd, m_aContact.ContactName);
			m_aDocket.Finish(fClose);
			ScriptFinished?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Runs fnStep on the main thread's loop, or ends the script there when it was cancelled.</summary>
		private void _Next(Action fnStep)
		{
			new NSObject().BeginInvokeOnMainThread(() =>
			{
				if (m_fFinished)
				{
					return;
				}
				if (m_fAborted)
				{
					_End(OnlineDocketIcon.Warning, "Cancelled. The order was not sent.");
					return;
				}
				fnStep();
			});
		}

		#endregion

		#region The stand-in bank

		/// <summary>The payee's bank's check of the name: the same name matches, the same last name is close.</summary>
		private static VopResult _VerifyPayee(string sIBAN, string sName)
		{
			string sHolder;
			if (sIBAN == null || !g_vHolders.TryGetValue(sIBAN.Replace(" ", string.Empty), out sHolder))
			{
				return new VopResult(VopMatch.NotPossible, null);
			}
			string[] vsName = (sName ?? string.Empty).ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
			string[] vsHolder = sHolder.ToLowerInvariant().Split(' ');
			if (vsName.SequenceEqual(vsHolder))
			{
				return new VopResult(VopMatch.Match, null);
			}
			return vsName.Length > 0 && vsName[vsName.Length - 1] == vsHolder[vsHolder.Length - 1] ? new VopResult(VopMatch.CloseMatch, sHolder) : new VopResult(VopMatch.NoMatch, null);
		}

		/// <summary>The chipTAN challenge (HHD 1.4) of the order: start code, payee's IBAN, amount.</summary>
		private string _CreateChallenge()
		{
			string sIBAN = (m_aOrder.PayeeIBAN ?? string.Empty).Replace(" ", string.Empty);
			string sAmount = m_aOrder.Amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).Replace('.', ',');
			string sStartCode = "29" + (++g_nOrderNo % 1000000).ToString("000000");
			string sBody = "8801" + sStartCode + sIBAN.Length.ToString("00") + sIBAN + sAmount.Length.ToString("00") + sAmount;
			return sBody.Length.ToString("000") + sBody;
		}

		#endregion
	}
}
