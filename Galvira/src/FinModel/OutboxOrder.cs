namespace Galvira.FinModel
{
	/// <summary>A transfer order waiting to be sent to the bank.</summary>
	public class OutboxOrder : ModelObject
	{
		public OutboxOrder(Model aModel) : base(aModel)
		{
		}

		public string PayeeName { get; set; }

		public string PayeeIBAN { get; set; }

		public decimal Amount { get; set; }

		public string CurrencyCode { get; set; }

	}
}
