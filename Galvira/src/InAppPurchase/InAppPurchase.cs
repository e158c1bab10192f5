using System;
using System.Collections.Generic;
using System.Linq;
using Galvira.Forms;
using StoreKit;

namespace Galvira.InAppPurchase
{
	/// <summary>The program's in-app store; set at start in an App Store build only.</summary>
	public static class InAppStore
	{
		public static InAppPurchaseStoreImpl Singleton { get; set; }
	}

	/// <summary>A product of the App Store that this program has a transaction of.</summary>
	public sealed class InAppPurchaseProduct
	{
		public InAppPurchaseProduct(string sSku)
		{
			Sku = sSku;
		}

		public string Sku { get; }
	}

	public interface IInAppPurchaseReceipt
	{
		/// <summary>The product is paid for: purchased or restored.</summary>
		bool IsValid { get; }
	}

	/// <summary>The App Store's receipt of one purchase.</summary>
	public sealed class InAppPurchaseReceiptImpl : IInAppPurchaseReceipt
	{
		private readonly SKPaymentTransaction m_aTransaction;

		public InAppPurchaseReceiptImpl(SKPaymentTransaction aTransaction)
		{
			m_aTransaction = aTransaction;
		}

		public bool IsValid => m_aTransaction.TransactionState == SKPaymentTransactionState.Purchased || m_aTransaction.TransactionState == SKPaymentTransactionState.Restored;

		/// <summary>The identifier of the first purchase, which restores keep.</summary>
		public string OriginalRecieptIdentifier => (m_aTransaction.OriginalTransaction ?? m_aTransaction).TransactionIdentifier;
	}

	/// <summary>
	/// The App Store as the program sees it: OnChange runs whenever the store's transactions change
	/// and reads them.
	/// </summary>
	public abstract class InAppPurchaseStoreImpl
	{
		private SKPaymentTransaction[] m_vTransactions = [];

		protected InAppPurchaseStoreImpl()
		{
			SKPaymentQueue.DefaultQueue.AddTransactionObserver(new Observer(this));
		}

		/// <summary>The store can take a licence code instead of a purchase.</summary>
		public abstract bool CanStartLicenseCode { get; }

		public abstract void StartLicenseCode(IFormHost aHost);

		public virtual void OnChange(object sender, EventArgs e)
		{
			m_vTransactions = SKPaymentQueue.DefaultQueue.Transactions;
		}

		public IEnumerable<InAppPurchaseProduct> GetProducts()
		{
			return m_vTransactions.Select(aTransaction => aTransaction.Payment.ProductIdentifier).Distinct().Select(sSku => new InAppPurchaseProduct(sSku));
		}

		/// <summary>The receipt of the product's latest paid transaction, else of its latest one; null when it has none.</summary>
		public IInAppPurchaseReceipt GetReceipt(InAppPurchaseProduct aProduct)
		{
			InAppPurchaseReceiptImpl[] vReceipts = m_vTransactions.Where(aTransaction => aTransaction.Payment.ProductIdentifier == aProduct.Sku).Select(aTransaction => new InAppPurchaseReceiptImpl(aTransaction)).ToArray();
			return vReceipts.LastOrDefault(aReceipt => aReceipt.IsValid) ?? vReceipts.LastOrDefault();
		}

		private sealed class Observer : SKPaymentTransactionObserver
		{
			private readonly InAppPurchaseStoreImpl m_aStore;

			public Observer(InAppPurchaseStoreImpl aStore)
			{
				m_aStore = aStore;
			}

			public override void UpdatedTransactions(SKPaymentQueue aQueue, SKPaymentTransaction[] vTransactions)
			{
				m_aStore.OnChange(aQueue, EventArgs.Empty);
			}
		}
	}
}
