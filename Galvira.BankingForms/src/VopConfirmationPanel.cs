using System;
using System.Globalization;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.Sepa.VerificationOfPayee;

namespace Galvira.BankingForms
{
	/// <summary>
	/// Shows the bank's verification of payee for an order that did not match, and asks whether to
	/// send the order all the same.
	/// </summary>
	public class VopConfirmationPanel : BankingPanelImpl
	{
		private readonly OutboxOrder m_aOrder;
		private readonly VopResult m_aVopResult;
		private readonly Action<OnlineDocketConfirmation> m_fnDone;

		private VopConfirmationPanel(Model aModel, OutboxOrder aOrder, VopResult aVopResult, Action<OnlineDocketConfirmation> fnDone) : base(aModel)
		{
			m_aOrder = aOrder;
			m_aVopResult = aVopResult;
			m_fnDone = fnDone;
			FormTitle = Txt.Get("VopConfirmationPanel_FormTitle");
		}

		/// <summary>Shows the result through aHost; fnDone gets Confirm when the user sends the order anyway, else Cancel.</summary>
		public static void ShowVopConfirmation(IFormHost aHost, Model aModel, OutboxOrder aOrder, VopResult aVopResult, FormMode nMode, Action<OnlineDocketConfirmation> fnDone)
		{
			aHost.ShowForm(new VopConfirmationPanel(aModel, aOrder, aVopResult, fnDone), aOrder, nMode);
		}

		public override string FormSubmitButtonText => Txt.Get("VopConfirmationPanel_SendButton");

		public override bool FormSubmitsWhenRead => true;

		protected override void OnFormCreate()
		{
			AddHeader(Txt.Get("VopConfirmationPanel_Result" + m_aVopResult.Match));
			string sAmount = m_aOrder.Amount.ToString("N2", CultureInfo.CurrentCulture) + " " + m_aOrder.CurrencyCode;
			AddSmallText(Txt.Format("VopConfirmationPanel_Order", m_aOrder.PayeeName, m_aOrder.PayeeIBAN, sAmount));
			if (m_aVopResult.HolderName != null)
			{
				AddSmallText(Txt.Format("VopConfirmationPanel_HolderName", m_aVopResult.HolderName));
			}
			AddSmallText(Txt.Get("VopConfirmationPanel_Warning"));
		}

		protected override void OnFormClosed(bool fSubmitted)
		{
			m_fnDone(fSubmitted ? OnlineDocketConfirmation.Confirm : OnlineDocketConfirmation.Cancel);
		}
	}
}
