using System;
using AppKit;
using Galvira.FinModel;
using Galvira.Forms;

namespace Galvira.BankingForms
{
	/// <summary>
	/// A credit card number, typed into a text field.
	/// </summary>
	public abstract class CreditCardNoComponent : FormComponent
	{
		protected CreditCardNoComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
		}
	}

	/// <summary>
	/// The head of a payment: the amount in its currency, the date, the payee and memo lines.
	/// </summary>
	public abstract class PaymtHeaderComponent : FormComponent
	{
		private decimal m_nValue;
		private string m_sCurrency;
		private DateTime? m_tDate;
		private string m_sPayeeName;
		private string[] m_vsTextLines;

		protected PaymtHeaderComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
		}

		/// <summary>The amount: below zero paid out, else paid in.</summary>
		public decimal Value
		{
			get { return m_nValue; }
			set
			{
				if (value != m_nValue)
				{
					m_nValue = value;
					OnValueChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>The code of the amount's currency.</summary>
		public string Currency
		{
			get { return m_sCurrency; }
			set
			{
				if (value != m_sCurrency)
				{
					m_sCurrency = value;
					OnCurrencyChanged(EventArgs.Empty);
				}
			}
		}

		public DateTime? Date
		{
			get { return m_tDate; }
			set
			{
				if (value != m_tDate)
				{
					m_tDate = value;
					OnDateChanged(EventArgs.Empty);
				}
			}
		}

		public string PayeeName
		{
			get { return m_sPayeeName; }
			set
			{
				if (value != m_sPayeeName)
				{
					m_sPayeeName = value;
					OnPayeeNameChanged(EventArgs.Empty);
				}
			}
		}

		/// <summary>The memo lines; null for none.</summary>
		public string[] TextLines
		{
			get { return m_vsTextLines; }
			set
			{
				m_vsTextLines = value;
				OnTextLinesChanged(EventArgs.Empty);
			}
		}

		/// <summary>The amount with two decimals and the currency code, e.g. "-1,234.50 EUR".</summary>
		public string ValueText => (m_nValue.ToString("N2") + " " + m_sCurrency).Trim();

		/// <summary>The date written out in the user's format; empty without a date.</summary>
		public string DateText => m_tDate?.ToString("D") ?? string.Empty;

		protected virtual void OnValueChanged(EventArgs e)
		{
		}

		protected virtual void OnCurrencyChanged(EventArgs e)
		{
		}

		protected virtual void OnDateChanged(EventArgs e)
		{
		}

		protected virtual void OnPayeeNameChanged(EventArgs e)
		{
		}

		protected virtual void OnTextLinesChanged(EventArgs e)
		{
		}
	}

	/// <summary>
	/// Picks the flag of an entry; the text is the description of the flag picked.
	/// </summary>
	public abstract class FlagSelectorComponent : FormComponent
	{
		private AcctStmtEntryFlagItem[] m_vAllFlagItems = AcctStmtEntryFlagItem.AllItems;
		private AcctStmtEntryFlag m_nSelectedFlag;

		protected FlagSelectorComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
			Text = new AcctStmtEntryFlagItem(m_nSelectedFlag).Description;
		}

		/// <summary>The flags offered, in order; every flag unless set.</summary>
		public AcctStmtEntryFlagItem[] AllFlagItems
		{
			get { return m_vAllFlagItems; }
			set
			{
				m_vAllFlagItems = value;
				OnAllFlagItemsChanged(EventArgs.Empty);
			}
		}

		public AcctStmtEntryFlag SelectedFlag
		{
			get { return m_nSelectedFlag; }
			set
			{
				if (value != m_nSelectedFlag)
				{
					m_nSelectedFlag = value;
					Text = new AcctStmtEntryFlagItem(value).Description;
					OnSelectedFlagChanged(EventArgs.Empty);
				}
			}
		}

		protected virtual void OnAllFlagItemsChanged(EventArgs e)
		{
		}

		protected virtual void OnSelectedFlagChanged(EventArgs e)
		{
		}
	}

	/// <summary>
	/// The colours of the entry flags and their images.
	/// </summary>
	public static class FlagColor
	{
		public static NSColor GetColor(AcctStmtEntryFlag nFlag)
		{
			switch (nFlag)
			{
				case AcctStmtEntryFlag.Red: return Mac.Color.FromRGBA(0xFF, 0x3B, 0x30, 0xFF);
				case AcctStmtEntryFlag.Orange: return Mac.Color.FromRGBA(0xFF, 0x95, 0x00, 0xFF);
				case AcctStmtEntryFlag.Yellow: return Mac.Color.FromRGBA(0xFF, 0xCC, 0x00, 0xFF);
				case AcctStmtEntryFlag.Green: return Mac.Color.FromRGBA(0x34, 0xC7, 0x59, 0xFF);
				case AcctStmtEntryFlag.Blue: return Mac.Color.FromRGBA(0x00, 0x7A, 0xFF, 0xFF);
				case AcctStmtEntryFlag.Purple: return Mac.Color.FromRGBA(0xAF, 0x52, 0xDE, 0xFF);
				case AcctStmtEntryFlag.Gray: return Mac.Color.FromRGBA(0x8E, 0x8E, 0x93, 0xFF);
				default: return NSColor.Clear;
			}
		}

		/// <summary>The flag in its colour, or as a template image that takes the text colour; none for no flag.</summary>
		public static NSImage GetFlag(AcctStmtEntryFlag nFlag, bool fTemplate)
		{
			if (nFlag == AcctStmtEntryFlag.None)
			{
				return null;
			}
			return fTemplate ? FormIconsSourceCollection.Singleton.GetTemplate18px("Flag") : FormIconsSourceCollection.Singleton.GetImage("Flag", GetColor(nFlag));
		}
	}

	/// <summary>
	/// Picks the icon of a category from the icons given; none picked is empty.
	/// </summary>
	public abstract class CategoryIconSelectorComponent : FormComponent
	{
		private CategoryIcon[] m_vIcons = new CategoryIcon[0];
		private CategoryIcon m_aSelectedIcon;

		protected CategoryIconSelectorComponent(FormPanelImpl aParentFormPanel) : base(aParentFormPanel)
		{
		}

		public CategoryIcon[] Icons
		{
			get { return m_vIcons; }
			set
			{
				m_vIcons = value;
				OnIconsChanged(EventArgs.Empty);
			}
		}

		/// <summary>The icon picked; the text is its category's name.</summary>
		public CategoryIcon SelectedIcon
		{
			get { return m_aSelectedIcon; }
			set
			{
				if (value != m_aSelectedIcon)
				{
					m_aSelectedIcon = value;
					Text = value?.CategoryName;
					OnSelectedIconChanged(EventArgs.Empty);
				}
			}
		}

		public override bool IsEmpty => m_aSelectedIcon == null;

		protected virtual void OnIconsChanged(EventArgs e)
		{
		}

		protected virtual void OnSelectedIconChanged(EventArgs e)
		{
		}
	}
}
