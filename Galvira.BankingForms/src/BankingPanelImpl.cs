using System;
using System.Linq;
using AppKit;
using Galvira.FinModel;
using Galvira.Forms;
using Galvira.World;

namespace Galvira.BankingForms
{
	/// <summary>
	/// A form on the model of the wallet.
	/// </summary>
	public abstract class BankingPanel : FormPanelImpl
	{
		protected BankingPanel(Model aModel)
		{
			Model = aModel;
		}

		public Model Model { get; }
	}

	/// <summary>
	/// A form on the model of the wallet, with the banking components at hand.
	/// </summary>
	public class BankingPanelImpl : BankingPanel
	{
		public BankingPanelImpl(Model aModel) : base(aModel)
		{
		}

		public CurrencySelectorComponent AddCurrencySelectorComponent(string sLabel) => new CurrencySelectorComponent(this) { Label = sLabel };
	}

	/// <summary>
	/// Picks one of the currencies given from a pop-up button.
	/// </summary>
	public class CurrencySelectorComponent : FormComponent
	{
		private readonly NSPopUpButton m_aPopUp;
		private CurrencyInfo[] m_vCurrencies = new CurrencyInfo[0];

		public CurrencySelectorComponent(FormPanelImpl aPanel) : base(aPanel)
		{
			m_aPopUp = FormComponentFactoryImpl.CreateNSPopUpButton();
			m_aPopUp.Activated += (sender, e) => Text = m_vCurrencies[m_aPopUp.IndexOfSelectedItem].Code;
			NSButton aMandatoryButton = CreateMandatoryButton();
			SetComponentView(m_aPopUp, aMandatoryButton);
			SetUpMandatoryButton(aMandatoryButton);
		}

		public CurrencyInfo[] Currencies
		{
			get { return m_vCurrencies; }
			set
			{
				m_vCurrencies = value;
				m_aPopUp.RemoveAllItems();
				m_aPopUp.AddItems(m_vCurrencies.Select(aCurrency => aCurrency.ToString()).ToArray());
				SetInput(Text);
			}
		}

		/// <summary>The code of the currency picked; null when none of the currencies is.</summary>
		public string SelectedCurrencyCode
		{
			get { return m_vCurrencies.Any(aCurrency => aCurrency.Code == Text) ? Text : null; }
			set { Text = value; }
		}

		public override bool IsEmpty => SelectedCurrencyCode == null;

		protected override void SetInput(string sInputText)
		{
			m_aPopUp.SelectItem(Array.FindIndex(m_vCurrencies, aCurrency => aCurrency.Code == sInputText));
		}

		public override NSView GetControl() => m_aPopUp;
	}
}
