/*
 * Wraps Android in-app billing for the game: it connects to the store on Start, loads product
 * details, buys and consumes items, and reports prices. Awake publishes the component as Instance
 * before Start runs. Each successful purchase, and each purchase found still owned after products
 * load, becomes an IAPReceipt that is registered through SyncObject. ReceiptAccepted then consumes
 * the SKU and raises OnItemPurchased. Three one-shot handlers chain: billing setup leads to
 * product retrieval, which leads to scanning owned purchases.
 */
using UnityEngine;
using System;
using Parse;


public class StoreManager : MonoBehaviour
{
		/// <summary>
		/// Raised with the SKU string as the sender, not this component.
		/// </summary>
		public event EventHandler OnItemPurchased;

		void Awake()
		{
				Instance = this;
		}
		// Use this for initialization
		void Start()
		{
				StartAndroid();
		}

		public static StoreManager Instance { get; set; }

		public string[] ProductSKUs;
	
		private void StartAndroid()
		{
				AndroidInAppPurchaseManager.ActionBillingSetupFinished += OnBillingConnected;
				AndroidInAppPurchaseManager.ActionProductPurchased += OnProductPurchased;
				AndroidInAppPurchaseManager.instance.loadStore();
		}
	
		private void OnBillingConnected(BillingResult result)
		{
				// Unsubscribes first so a repeated setup notice cannot start a second product
				// retrieval.
				AndroidInAppPurchaseManager.ActionBillingSetupFinished -= OnBillingConnected;
				if (result.isSuccess)
				{
						AndroidInAppPurchaseManager.ActionRetrieveProducsFinished += OnRetriveProductsFinised;
						AndroidInAppPurchaseManager.instance.retrieveProducDetails();
				}
		}

		private void OnRetriveProductsFinised(BillingResult result)
		{
				AndroidInAppPurchaseManager.ActionRetrieveProducsFinished -= OnRetriveProductsFinised;

				if (result.isSuccess)
				{
						// Purchases still listed as owned after loading are treated as never
						// credited, so each is registered again and the user is told.
						foreach (var purchase in AndroidInAppPurchaseManager.instance.inventory.purchases)
						{
								var isPurchased = AndroidInAppPurchaseManager.instance.inventory.IsProductPurchased(purchase.SKU);

								if (isPurchased)
								{
										var transaction = new IAPReceipt();
										transaction.SKU = purchase.SKU;
										transaction.Reciept = purchase.signature;
										transaction.TransactionID = purchase.orderId;
										transaction.Platform = "Android";

										transaction.Register();
														
										// Missed Purchase
										AndroidMessage.Create("Android Store", "Looks like we missed a purchase you made, we'll attempt to credit your account now.");
								}
						}
				}
		}
	
		public string GetPrice(string id)
		{
				// "$" stands in for the price while the inventory is loading or missing, so a
				// label can bind before the store is ready.
				if (!AndroidInAppPurchaseManager.instance.IsInventoryLoaded || AndroidInAppPurchaseManager.instance.IsProductRetrievingInProcess)
				{
						return "$";
				}

				var template = AndroidInAppPurchaseManager.instance.inventory.GetProductDetails(id.ToLower());
				if (template == null)
				{
						return "$";
				}

				return template.price;
		}

		public void Consume(string id)
		{
				// Ids are lowercased here, in GetPrice and in Purchase; OnProductPurchased looks
				// up details with the SKU as the store returned it.
				AndroidInAppPurchaseManager.instance.consume(id.ToLower());
		}
	
		public void Purchase(string id)
		{		
				ParseAnalytics.TrackEventAsync(id);
				AndroidInAppPurchaseManager.instance.purchase(id.ToLower());
		}
	
		private void OnProductPurchased(BillingResult result)
		{
				if (result.isSuccess)
				{
						var transaction = new IAPReceipt();
						transaction.SKU = result.purchase.SKU;
						transaction.Reciept = result.purchase.signature;
						transaction.TransactionID = result.purchase.orderId;
						transaction.Platform = "Android";

						var prod = AndroidInAppPurchaseManager.instance.inventory.GetProductDetails(result.purchase.SKU);
						if (prod != null)
						{
								float cost = 0f;
								// TryParse uses the current culture and rejects currency symbols,
								// so "0.99" gives 0.99 but "$0.99" leaves Cost at 0.
								if (!float.TryParse(prod.price, out cost))
								{
										cost = 0f;
								}
								transaction.Cost = cost;
								transaction.CurrencyCode = prod.priceCurrencyCode;
						}

						transaction.Register();
				}
				else
				{
						// A failed purchase shows the store's message and registers no receipt.
						AndroidMessage.Create("Purchase Failed", result.message);
				}
		}
	
		/// <summary>
		/// Consuming the SKU after the receipt is accepted lets the same product be bought again.
		/// </summary>
		public void ReceiptAccepted(IAPReceipt transaction)
		{
				// IAP
				Consume(transaction.SKU);
			
				if (OnItemPurchased != null)
				{
						OnItemPurchased(transaction.SKU, EventArgs.Empty);
				}
		}
	
		/// <summary>
		/// Only records an analytics event; no store restore call is made here.
		/// </summary>
		public void RestorePurchases()
		{	
				ParseAnalytics.TrackEventAsync("RestoreClicked");
		}
	
		// WP8
	void StartWP8()
	{
	}
}
