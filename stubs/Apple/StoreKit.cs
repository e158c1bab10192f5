// Stand-in for Apple's StoreKit and StoreKitTest (macOS only): the App Store. It answers unpaid: the
// payment queue holds no transaction, so nothing is bought, unless a test's own SKTestSession call buys
// a product (or makes that purchase fail).
using System;
using System.Collections.Generic;
using Foundation;
using StoreKit;

namespace StoreKit
{
	public enum SKPaymentTransactionState : long { Purchased = 1, Failed = 2, Restored = 3 }

	public class SKPayment : NSObject
	{
		public string ProductIdentifier { get; internal set; }
	}

	public class SKPaymentTransaction : NSObject
	{
		public SKPayment Payment { get; internal set; }
		public string TransactionIdentifier { get; internal set; }
		public SKPaymentTransactionState TransactionState { get; internal set; }
		public SKPaymentTransaction OriginalTransaction { get; internal set; }
	}

	public abstract class SKPaymentTransactionObserver : NSObject
	{
		public abstract void UpdatedTransactions(SKPaymentQueue aQueue, SKPaymentTransaction[] vTransactions);
	}

	/// <summary>The App Store's transactions of this program, told to the observers as they change.</summary>
	public class SKPaymentQueue : NSObject
	{
		readonly List<SKPaymentTransaction> m_vTransactions = new List<SKPaymentTransaction>();
		readonly List<SKPaymentTransactionObserver> m_vObservers = new List<SKPaymentTransactionObserver>();

		public static SKPaymentQueue DefaultQueue { get; } = new SKPaymentQueue();

		public SKPaymentTransaction[] Transactions
		{
			get { lock (m_vTransactions) return m_vTransactions.ToArray(); }
		}

		public void AddTransactionObserver(SKPaymentTransactionObserver aObserver)
		{
			lock (m_vObservers) m_vObservers.Add(aObserver);
		}

		internal void Update(SKPaymentTransaction aTransaction)
		{
			lock (m_vTransactions)
			{
				if (aTransaction == null)
				{
					m_vTransactions.Clear();
				}
				else
				{
					m_vTransactions.Add(aTransaction);
				}
			}
			SKPaymentTransactionObserver[] vObservers;
			lock (m_vObservers) vObservers = m_vObservers.ToArray();
			foreach (SKPaymentTransactionObserver aObserver in vObservers)
			{
				aObserver.UpdatedTransactions(this, aTransaction == null ? new SKPaymentTransaction[0] : new[] { aTransaction });
			}
		}
	}
}

namespace StoreKitTest
{
	/// <summary>A test's own purchases in the stand-in App Store.</summary>
	public class SKTestSession : NSObject
	{
		/// <summary>Purchases made while set fail, as when the payment is declined.</summary>
		public bool FailTransactionsEnabled { get; set; }

		public void BuyProduct(string sProductIdentifier)
		{
			SKPaymentQueue.DefaultQueue.Update(new SKPaymentTransaction
			{
				Payment = new SKPayment { ProductIdentifier = sProductIdentifier },
				TransactionIdentifier = Guid.NewGuid().ToString("N"),
				TransactionState = FailTransactionsEnabled ? SKPaymentTransactionState.Failed : SKPaymentTransactionState.Purchased,
			});
		}

		public void ClearTransactions() => SKPaymentQueue.DefaultQueue.Update(null);
	}
}
