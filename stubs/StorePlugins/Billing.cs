// Stand-in for Android Native's in-app billing: there is no store, so nothing is paid unless a test marks a product bought.
using System;
using System.Collections.Generic;
using UnityEngine;

public class BillingPurchase
{
    public string SKU { get; set; }
    public string orderId { get; set; }
    public string signature { get; set; }
}

public class BillingProduct
{
    public string SKU { get; set; }
    public string price { get; set; }
    public string priceCurrencyCode { get; set; }
}

public class BillingInventory
{
    public List<BillingPurchase> purchases { get; } = new List<BillingPurchase>();

    public bool IsProductPurchased(string sku)
    {
        return purchases.Exists(p => p.SKU == sku);
    }

    // No store: product details never load.
    public BillingProduct GetProductDetails(string sku)
    {
        return null;
    }
}

public class BillingResult
{
    public BillingResult(bool success, string text, BillingPurchase bought = null)
    {
        isSuccess = success;
        message = text;
        purchase = bought;
    }

    public bool isSuccess { get; private set; }
    public string message { get; private set; }
    public BillingPurchase purchase { get; private set; }
}

public class AndroidInAppPurchaseManager : SA_Singleton<AndroidInAppPurchaseManager>
{
    private const string NoBilling = "billing is not available";
    private readonly HashSet<string> m_bought = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static event Action<BillingResult> ActionBillingSetupFinished;
    public static event Action<BillingResult> ActionProductPurchased;
    public static event Action<BillingResult> ActionRetrieveProducsFinished;

    public BillingInventory inventory { get; } = new BillingInventory();
    /// <summary>
    /// Always false here, because retrieveProducDetails always fails; with the real plug-in it
    /// turns true once the inventory loads.
    /// </summary>
    public bool IsInventoryLoaded { get { return false; } }
    public bool IsProductRetrievingInProcess { get { return false; } }

    // Stand-in only: the next purchases of this product are paid.
    public void MarkBoughtForTest(string sku)
    {
        m_bought.Add(sku);
    }

    public void loadStore()
    {
        ActionBillingSetupFinished?.Invoke(new BillingResult(false, NoBilling));
    }

    public void retrieveProducDetails()
    {
        ActionRetrieveProducsFinished?.Invoke(new BillingResult(false, NoBilling));
    }

    public void purchase(string sku)
    {
        Debug.Log("Purchase " + sku + (m_bought.Contains(sku) ? ": paid" : ": " + NoBilling));
        if (!m_bought.Contains(sku))
        {
            ActionProductPurchased?.Invoke(new BillingResult(false, NoBilling));
            return;
        }
        BillingPurchase bought = new BillingPurchase { SKU = sku, orderId = "GPA." + Guid.NewGuid().ToString("N"), signature = "test-signature" };
        inventory.purchases.Add(bought);
        ActionProductPurchased?.Invoke(new BillingResult(true, "Purchase succeeded", bought));
    }

    /// <summary>
    /// Removes the purchase at once and raises no event; the real manager asks Google Play to
    /// consume it and reports back later.
    /// </summary>
    public void consume(string sku)
    {
        inventory.purchases.RemoveAll(p => p.SKU == sku);
    }
}
