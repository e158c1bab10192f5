using System;
using Galvira.AuthUI;
using Galvira.Sepa.VerificationOfPayee;

namespace Galvira.FinModel
{
	/// <summary>The sound an online script has the docket play.</summary>
	public enum OnlineDocketSound
	{
		Success,
		Warning,
		Error,
	}

	/// <summary>The user's answer to a question of an online script.</summary>
	public enum OnlineDocketConfirmation
	{
		Cancel,
		Confirm,
	}

	/// <summary>
	/// What an online script shows and asks while it runs. The questions are answered later, through
	/// the script's ...Finished methods.
	/// </summary>
	public interface IOnlineDocket
	{
		void Append(OnlineDocketIcon nIcon, string sText);

		void PlaySound(OnlineDocketSound nSound);

		/// <summary>Asks for the credential; the answer goes to OnlineScript.GetCredentialFinished.</summary>
		void GetCredential(AuthCredential aCredential);

		/// <summary>Asks for one of vObjects; the answer (null when cancelled) goes to OnlineScript.SelectObjectFinished.</summary>
		void SelectObject(string sHeading, string sPrompt, object aDefaultObject, object[] vObjects);

		/// <summary>Shows the payee check of the order; the answer goes to OnlineScript.ConfirmVerificationOfPayeeFinished.</summary>
		void ConfirmVerificationOfPayee(OnlineContact aContact, OutboxOrder aOrder, VopResult aVopResult);

		/// <summary>The script accepted a cancel and is ending.</summary>
		void Cancel();

		/// <summary>The script has ended; fClose closes the docket.</summary>
		void Finish(bool fClose);
	}

	/// <summary>A prompt shown while the bank waits for the user to approve on another device.</summary>
	public interface IOnlineDecoupledPrompt
	{
		/// <summary>Shows the prompt; fnCancel is called when the user cancels it. False when none can be shown.</summary>
		bool StartDecoupledPrompt(AuthCredential aCredential, Action fnCancel);

		void FinishDecoupledPrompt();
	}
}
