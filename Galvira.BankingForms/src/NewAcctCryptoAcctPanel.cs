/*
 * Builds the crypto-account page of the new-account wizard: the base heading, an info text, then
 * the account name and currency fields, whose filling and read-out the base class handles.
 */
namespace Galvira.BankingForms
{
  using Galvira.AppTool;
  using Galvira.FinModel;

  internal sealed class NewAcctCryptoAcctPanel : NewAcctAcctPanel
  {
    #region Constructor
    //──────────────────────────────────────────────────────────────────────
    //  Constructor
    //──────────────────────────────────────────────────────────────────────

    public NewAcctCryptoAcctPanel(Model aModel) : base(aModel, AcctTypes.Crypto)
    {
    }

    #endregion
    #region FormPanel methods
    //───────────────────────────────
    //  FormPanel methods
    //───────────────────────────────

    protected override void OnFormCreate()
    {
      base.OnFormCreate();

      AddSmallText(Txt.Get("NewAcctCryptoAcctPanel_InfoText"));

      // Both fields must be added here so the base fill-in and read-out include them; the currency
      // list is limited to the types allowed for crypto accounts.
      AddAcctNameComponent();
      AddAcctCurrencyComponent();
    }

    #endregion
  }
}
