using System;
using System.Linq;
using AppKit;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	public class PayerEventArgs : EventArgs
	{
		public PayerEventArgs(Payer aPayer)
		{
			Payer = aPayer;
		}

		public Payer Payer { get; }
	}

	/// <summary>
	/// An entry of a payer list.
	/// </summary>
	public class PayerWrapper
	{
		public PayerWrapper(Payer aPayer)
		{
			Payer = aPayer;
		}

		public Payer Payer { get; }

		public string ListPrimaryText => Payer.Name;

		public string ListSecondaryText => Payer.Iban;
	}

	/// <summary>
	/// The payer of a payment, typed with suggestions from the payers (the model's unless set)
	/// whose name holds the text, or picked from a list.
	/// </summary>
	public abstract class PayerComponent : FormComponent
	{
		private Payer[] m_vPayers;
		private Payer m_aSelectedPayer;

		protected PayerComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
		}

		public Payer[] Payers
		{
			get { return m_vPayers ?? (Form as BankingPanel)?.Model?.Payers.ToArray(); }
			set { m_vPayers = value; }
		}

		/// <summary>The payers whose name holds the text (case ignored), those it begins first.</summary>
		public Payer[] FilteredPayers => PartyText.Filter(Payers, aPayer => aPayer.Name, Text);

		/// <summary>The payer picked; null while the text names none.</summary>
		public Payer SelectedPayer => m_aSelectedPayer;

		public abstract void SelectPayer(Payer aPayer);

		/// <summary>A payer picked is the component's and its name the text.</summary>
		protected virtual void OnPayerSelected(PayerEventArgs e)
		{
			m_aSelectedPayer = e.Payer;
			Text = e.Payer.Name;
		}

		/// <summary>Takes what the user typed as the text; a payer picked before is let go unless the text still names it.</summary>
		protected string TextInput(string sInput, ref int nCursor)
		{
			string sText = PartyText.Clean(sInput);
			if (m_aSelectedPayer != null && m_aSelectedPayer.Name != sText)
			{
				m_aSelectedPayer = null;
			}
			Text = sText;
			return sText;
		}

		/// <summary>When the user leaves the field, the payer named as typed (case ignored) is picked.</summary>
		protected void LooseFocus()
		{
			Payer aPayer = m_aSelectedPayer == null ? Payers?.FirstOrDefault(aItem => string.Equals(aItem.Name, Text, StringComparison.OrdinalIgnoreCase)) : null;
			if (aPayer != null)
			{
				SelectPayer(aPayer);
			}
		}
	}

	/// <summary>
	/// The list of all payers in a window beside the form, to pick one from.
	/// </summary>
	public class PayerPickerController : NSViewController
	{
		public event EventHandler<PayerWrapper> Selected;

		public PayerPickerController(PayerWrapper[] vPayers)
		{
			Title = Txt.Get("PayerPickerController_Title");
			PayerAutoCompletePopover.PayerTable aTable = new PayerAutoCompletePopover.PayerTable(vPayers);
			aTable.UserSelected += (sender, e) => Selected?.Invoke(this, aTable.GetSelectedPayer());
			View = PartyText.ListView(aTable);
		}
	}
}
