/*
 * Provides a page of the new-account wizard for one account type, turning the entered name and
 * currency into a new Acct on the wizard. OnFormCreate adds only the type's heading; subclasses
 * add the name and currency fields by calling AddAcctNameComponent and AddAcctCurrencyComponent
 * from their own OnFormCreate. OnFormFillIn and OnFormReadOut check each field for null, so only
 * the fields a subclass added are filled or read.
 */
namespace Galvira.BankingForms
{
  using Galvira.AppTool;
  using Galvira.Forms;
  using Galvira.FinModel;
  using Galvira.World;

  public class NewAcctAcctPanel : BankingPanelImpl
  {
    #region Private Fields
    //──────────────────────────────────────────────────────────────────────
    //  Private Fields
    //──────────────────────────────────────────────────────────────────────

    private AcctTypes m_nAcctType;
    private FormTextComponent m_aAcctNameTextComp;
    private CurrencySelectorComponent m_aCurrencySelectorComp;

    #endregion
    #region Constructors
    //──────────────────────────────────────────────────────────────────────
    //  Constructors
    //──────────────────────────────────────────────────────────────────────

    public NewAcctAcctPanel(Model aModel, AcctTypes nAcctType) : base(aModel)
    {
      m_nAcctType = nAcctType;
    }

    #endregion
    #region Protected Methods
    //──────────────────────────────────────────────────────────────────────
    //  Protected Methods
    //──────────────────────────────────────────────────────────────────────

    protected void AddAcctNameComponent()
    {
      m_aAcctNameTextComp = AddTextComponent(Txt.Get("NewAcctAcctPanel_AcctNameLabel"), FormTextInputMode.PlainText, FormAccessory.None);
      m_aAcctNameTextComp.Mandatory = true;
    }

    protected void SelectAcctName(string sAcctName)
    {
      // Only valid after AddAcctNameComponent; before that the field is null.
      m_aAcctNameTextComp.Text = sAcctName;
    }

    protected void AddAcctCurrencyComponent()
    {
      m_aCurrencySelectorComp = AddCurrencySelectorComponent(Txt.Get("NewAcctAcctPanel_CurrencyLabel"));
      // The list offers only currencies of the kinds the account type allows.
      m_aCurrencySelectorComp.Currencies = WorldInfo.GetCurrencies(AcctType.GetCurrencyTypes(m_nAcctType));
      m_aCurrencySelectorComp.Mandatory = true;
    }

    protected void SelectCurrency(string sCurrencyCode)
    {
      // Only valid after AddAcctCurrencyComponent; before that the field is null.
      m_aCurrencySelectorComp.SelectedCurrencyCode = sCurrencyCode;
    }

    protected string GetSelectedCurrency()
    {
      // When nothing is selected, the world default currency is returned.
      return m_aCurrencySelectorComp.SelectedCurrencyCode ?? WorldInfo.DefaultCurrencyCode;
    }

    #endregion
    #region FormPanel methods
    //───────────────────────────────
    //  FormPanel methods
    //───────────────────────────────

    protected override void OnFormCreate()
    {
      AddHeader(NewAcctWizard.GetAcctTypeName(m_nAcctType));
    }

    protected override void OnFormFillIn(object aObject)
    {
      Acct aAcct = ((NewAcctWizard) aObject).NewAcct;
      if (m_aAcctNameTextComp != null)
      {
        // Falls back to the type's generic name when the wizard has no account yet or its account
        // has no name.
        string sAcctName = aAcct?.AcctName ?? AcctType.GetName(m_nAcctType);
        m_aAcctNameTextComp.Text = sAcctName;
      }

      if (m_aCurrencySelectorComp != null)
      {
        m_aCurrencySelectorComp.SelectedCurrencyCode = (aAcct?.CurrencyCode) ?? WorldInfo.DefaultCurrencyCode;
      }
    }

    protected override void OnFormReadOut(object aObject)
    {
      NewAcctWizard aNewAcctWizard = (NewAcctWizard) aObject;
      // A fresh Acct is built on each read-out and replaces the wizard's NewAcct; without a name
      // field the name is null, and without a currency field CurrencyCode is not set here.
      Acct aAcct = new Acct(Model, m_nAcctType);
      aAcct.AcctName = m_aAcctNameTextComp?.Text;
      if (m_aCurrencySelectorComp != null)
      {
        aAcct.CurrencyCode = GetSelectedCurrency();
      }

      aNewAcctWizard.NewAcct = aAcct;
      // Every account made through this page is set to the email banking method.
      aNewAcctWizard.BankingMethod = BankingMethods.Email;
    }

    #endregion
  }
}
