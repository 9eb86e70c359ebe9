// Stand-in for the Prime31 Google IAB plugin's GoogleIAB (Android in-app billing calls): a billing service that answers unpaid.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Prime31;
using UnityEngine;

/// <summary>
/// The calls into the billing service. The real service is not rebuilt: every answer is posted
/// to GoogleIABManager and delivered on the manager's next Update. Purchases fail ("payment
/// declined") unless a test has set TestPurchasesPay; a paid purchase is owned until consumed.
/// </summary>
public class GoogleIAB
{
	/// <summary>
	/// Text of the purchaseFailed message for an unpaid purchase.
	/// </summary>
	public const string UnpaidMessage = "Purchase failed: payment declined (billing stand-in, no payment is taken)";

	/// <summary>
	/// When true, purchaseProduct succeeds as if paid. Only tests set this; it starts false.
	/// </summary>
	public static bool TestPurchasesPay;

	private static readonly List<Dictionary<string, object>> ownedPurchases = new List<Dictionary<string, object>>();
	private static int orderCounter;

	private bool loggingEnabled;
	private bool bound;

	#region Test access

	/// <summary>
	/// Product ids of the purchases the store holds that are not consumed yet.
	/// </summary>
	public static List<string> GetOwnedProductIds()
	{
		List<string> ids = new List<string>();
		lock (ownedPurchases)
		{
			foreach (Dictionary<string, object> purchase in ownedPurchases)
			{
				ids.Add((string)purchase["productId"]);
			}
		}
		return ids;
	}

	/// <summary>
	/// Back to the start state: unpaid, nothing owned, no answers waiting.
	/// </summary>
	public static void ResetTestStore()
	{
		TestPurchasesPay = false;
		lock (ownedPurchases)
		{
			ownedPurchases.Clear();
		}
		orderCounter = 0;
		GoogleIABManager.ClearPending();
	}

	#endregion

	#region Calls used by the game

	/// <summary>
	/// Turns the stand-in's own log lines on or off.
	/// </summary>
	public void enableLogging(bool shouldEnable)
	{
		loggingEnabled = shouldEnable;
	}

	/// <summary>
	/// Binds the billing service; answers billingSupported.
	/// </summary>
	public void init(string publicKey)
	{
		EnsureManager();
		bound = true;
		Trace("init");
		GoogleIABManager.Post(m => m.billingSupported(string.Empty));
	}

	/// <summary>
	/// Answers the skus asked for, each with the same placeholder price (the stand-in knows no
	/// store's prices), and the owned purchases.
	/// </summary>
	public void queryInventory(string[] skus)
	{
		if (!CheckBound(m => m.queryInventoryFailed("billing service is not bound")))
		{
			return;
		}
		Trace("queryInventory " + (skus == null ? 0 : skus.Length) + " skus");

		List<object> skuList = new List<object>();
		if (skus != null)
		{
			for (int i = 0; i < skus.Length; i++)
			{
				Dictionary<string, object> sku = new Dictionary<string, object>();
				sku["productId"] = skus[i];
				sku["type"] = "inapp";
				sku["title"] = skus[i];
				sku["description"] = skus[i];
				sku["price"] = "$0.99";
				sku["price_amount_micros"] = 990000L;
				sku["price_currency_code"] = "USD";
				skuList.Add(sku);
			}
		}

		List<object> purchaseList = new List<object>();
		lock (ownedPurchases)
		{
			foreach (Dictionary<string, object> purchase in ownedPurchases)
			{
				purchaseList.Add(purchase);
			}
		}

		Dictionary<string, object> result = new Dictionary<string, object>();
		result["purchases"] = purchaseList;
		result["skus"] = skuList;
		string json = result.toJson();
		GoogleIABManager.Post(m => m.queryInventorySucceeded(json));
	}

	/// <summary>
	/// Fails with UnpaidMessage unless TestPurchasesPay is set; then the product becomes owned and
	/// purchaseSucceeded is answered. A product already owned fails.
	/// </summary>
	public void purchaseProduct(string sku)
	{
		if (!CheckBound(m => m.purchaseFailed("billing service is not bound")))
		{
			return;
		}
		Trace("purchaseProduct " + sku);

		if (!TestPurchasesPay)
		{
			GoogleIABManager.Post(m => m.purchaseFailed(UnpaidMessage));
			return;
		}

		lock (ownedPurchases)
		{
			if (FindOwned(sku) != null)
			{
				GoogleIABManager.Post(m => m.purchaseFailed("Purchase failed: item already owned: " + sku));
				return;
			}

			orderCounter++;
			long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;

			Dictionary<string, object> data = new Dictionary<string, object>();
			data["orderId"] = "STANDIN." + orderCounter.ToString(CultureInfo.InvariantCulture);
			data["productId"] = sku;
			data["purchaseTime"] = now;
			data["purchaseState"] = (int)GooglePurchase.GooglePurchaseState.Purchased;
			data["purchaseToken"] = "token." + orderCounter.ToString(CultureInfo.InvariantCulture) + "." + sku;
			data["developerPayload"] = string.Empty;
			string originalJson = data.toJson();

			Dictionary<string, object> purchase = new Dictionary<string, object>(data);
			purchase["type"] = "inapp";
			purchase["originalJson"] = originalJson;
			purchase["signature"] = Sign(originalJson);
			ownedPurchases.Add(purchase);

			string json = purchase.toJson();
			GoogleIABManager.Post(m => m.purchaseSucceeded(json));
		}
	}

	/// <summary>
	/// Consumes an owned product (consumePurchaseSucceeded with its purchase); a product not owned
	/// fails.
	/// </summary>
	public void consumeProduct(string sku)
	{
		if (!CheckBound(m => m.consumePurchaseFailed("billing service is not bound")))
		{
			return;
		}
		Trace("consumeProduct " + sku);

		lock (ownedPurchases)
		{
			Dictionary<string, object> purchase = FindOwned(sku);
			if (purchase == null)
			{
				GoogleIABManager.Post(m => m.consumePurchaseFailed("Consume failed: item not owned: " + sku));
				return;
			}
			ownedPurchases.Remove(purchase);
			string json = purchase.toJson();
			GoogleIABManager.Post(m => m.consumePurchaseSucceeded(json));
		}
	}

	/// <summary>
	/// Unbinds the billing service; later calls on this object fail.
	/// </summary>
	public void unbindService()
	{
		Trace("unbindService");
		bound = false;
	}

	#endregion

	#region Private

	private static void EnsureManager()
	{
		GameObject root = AbstractManager.getPrime31ManagerGameObject();
		if (root.GetComponentInChildren<GoogleIABManager>(true) == null)
		{
			AbstractManager.initialize(typeof(GoogleIABManager));
		}
	}

	private bool CheckBound(Action<GoogleIABManager> failure)
	{
		if (bound)
		{
			return true;
		}
		Trace("call while not bound");
		GoogleIABManager.Post(failure);
		return false;
	}

	private static Dictionary<string, object> FindOwned(string sku)
	{
		foreach (Dictionary<string, object> purchase in ownedPurchases)
		{
			if ((string)purchase["productId"] == sku)
			{
				return purchase;
			}
		}
		return null;
	}

	/// <summary>
	/// Not a store signature: a SHA-256 digest of the purchase JSON, so the pair stays consistent.
	/// </summary>
	private static string Sign(string originalJson)
	{
		using (SHA256 sha = SHA256.Create())
		{
			return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(originalJson)));
		}
	}

	private void Trace(string message)
	{
		if (loggingEnabled)
		{
			Debug.Log("GoogleIAB (stand-in): " + message);
		}
	}

	#endregion
}
