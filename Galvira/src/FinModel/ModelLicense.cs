using System;
using Galvira.AppBase;

namespace Galvira.FinModel
{
	/// <summary>Whether the program is licensed, as the model asks it; the program sets Singleton at start.</summary>
	public abstract class ModelLicense
	{
		public static ModelLicense Singleton { get; set; }

		public abstract bool IsLicensed { get; }
	}

	/// <summary>Licensed when the application's BANKING feature holds a valid key.</summary>
	public class ModelLicenseImpl : ModelLicense
	{
		public override bool IsLicensed => App.Singleton.License.Policy.FindFeature("BANKING", null)?.IsLicensed == true;
	}

	/// <summary>A message of the model to the user.</summary>
	public sealed class ModelNotification
	{
		public ModelNotification(string sText)
		{
			Text = sText;
		}

		public string Text { get; }
	}

	public partial class Model
	{
		private ModelNotification[] m_vNotifications = [];

		/// <summary>Raised when ProduceNotifications has made the notifications anew.</summary>
		public event EventHandler NotificationsChanged;

		public ModelNotification[] Notifications => m_vNotifications;

		/// <summary>Makes the notifications anew: a notice while unlicensed, then each invoice past its due date.</summary>
		public void ProduceNotifications()
		{
			System.Collections.Generic.List<ModelNotification> vNotifications = new System.Collections.Generic.List<ModelNotification>();
			if (ModelLicense.Singleton != null && !ModelLicense.Singleton.IsLicensed)
			{
				vNotifications.Add(new ModelNotification(Txt.Get("Model_NotLicensed")));
			}
			foreach (Invoice aInvoice in m_vInvoices)
			{
				if (aInvoice.IsOverdue)
				{
					vNotifications.Add(new ModelNotification(Txt.Format("Model_InvoicePastDue", aInvoice.InvoiceNo, aInvoice.PayeeName, aInvoice.Amount, aInvoice.CurrencyCode, aInvoice.DueDate)));
				}
			}
			m_vNotifications = vNotifications.ToArray();
			NotificationsChanged?.Invoke(this, EventArgs.Empty);
		}
	}
}
