// Stand-in for the Prime31 Google IAB plugin's GoogleIABManager: the component that turns the billing service's messages into static C# events.
using System;
using System.Collections.Generic;
using Prime31;
using UnityEngine;

/// <summary>
/// Receives the billing service's messages (one method per message, JSON or text argument) and
/// raises the matching static event. Messages the GoogleIAB stand-in posts are delivered from
/// Update, one frame later, the way the service's answers arrive; EngineHost.Reset drops
/// undelivered ones.
/// </summary>
public class GoogleIABManager : AbstractManager
{
	public static event Action billingSupportedEvent;
	public static event Action<string> billingNotSupportedEvent;
	public static event Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static event Action<string> queryInventoryFailedEvent;
	public static event Action<GooglePurchase> purchaseSucceededEvent;
	public static event Action<string> purchaseFailedEvent;
	public static event Action<GooglePurchase> consumePurchaseSucceededEvent;
	public static event Action<string> consumePurchaseFailedEvent;

	private static readonly Queue<Action<GoogleIABManager>> pendingMessages = new Queue<Action<GoogleIABManager>>();

	static GoogleIABManager()
	{
		// Answers and listeners belong to the engine run that asked for them.
		EngineHost.Resetting += ClearPending;
		EngineHost.Resetting += ClearListeners;
	}

	/// <summary>
	/// Drops the listeners of an earlier engine run (a fresh engine is a fresh app).
	/// </summary>
	static void ClearListeners()
	{
		billingSupportedEvent = null;
		billingNotSupportedEvent = null;
		queryInventorySucceededEvent = null;
		queryInventoryFailedEvent = null;
		purchaseSucceededEvent = null;
		purchaseFailedEvent = null;
		consumePurchaseSucceededEvent = null;
		consumePurchaseFailedEvent = null;
	}

	/// <summary>
	/// Queues a message for the next manager Update (used by the GoogleIAB stand-in).
	/// </summary>
	internal static void Post(Action<GoogleIABManager> message)
	{
		lock (pendingMessages)
		{
			pendingMessages.Enqueue(message);
		}
	}

	/// <summary>
	/// Drops messages not yet delivered (used when a test resets the store).
	/// </summary>
	internal static void ClearPending()
	{
		lock (pendingMessages)
		{
			pendingMessages.Clear();
		}
	}

	private void Update()
	{
		List<Action<GoogleIABManager>> due;
		lock (pendingMessages)
		{
			if (pendingMessages.Count == 0)
			{
				return;
			}
			due = new List<Action<GoogleIABManager>>(pendingMessages);
			pendingMessages.Clear();
		}
		foreach (Action<GoogleIABManager> message in due)
		{
			message(this);
		}
	}

	#region Messages from the billing service

	public void billingSupported(string empty)
	{
		if (billingSupportedEvent != null)
		{
			billingSupportedEvent();
		}
	}

	public void billingNotSupported(string error)
	{
		if (billingNotSupportedEvent != null)
		{
			billingNotSupportedEvent(error);
		}
	}

	/// <summary>
	/// json is an object with "purchases" and "skus" arrays.
	/// </summary>
	public void queryInventorySucceeded(string json)
	{
		if (queryInventorySucceededEvent == null)
		{
			return;
		}
		Dictionary<string, object> dict = json.dictionaryFromJson();
		if (dict == null)
		{
			queryInventoryFailed("could not read the inventory JSON");
			return;
		}
		object purchases;
		object skus;
		dict.TryGetValue("purchases", out purchases);
		dict.TryGetValue("skus", out skus);
		queryInventorySucceededEvent(GooglePurchase.fromList(purchases as List<object>), GoogleSkuInfo.fromList(skus as List<object>));
	}

	public void queryInventoryFailed(string error)
	{
		if (queryInventoryFailedEvent != null)
		{
			queryInventoryFailedEvent(error);
		}
	}

	/// <summary>
	/// json is one purchase object.
	/// </summary>
	public void purchaseSucceeded(string json)
	{
		if (purchaseSucceededEvent != null)
		{
			purchaseSucceededEvent(new GooglePurchase(json.dictionaryFromJson()));
		}
	}

	public void purchaseFailed(string error)
	{
		if (purchaseFailedEvent != null)
		{
			purchaseFailedEvent(error);
		}
	}

	/// <summary>
	/// json is the consumed purchase object.
	/// </summary>
	public void consumePurchaseSucceeded(string json)
	{
		if (consumePurchaseSucceededEvent != null)
		{
			consumePurchaseSucceededEvent(new GooglePurchase(json.dictionaryFromJson()));
		}
	}

	public void consumePurchaseFailed(string error)
	{
		if (consumePurchaseFailedEvent != null)
		{
			consumePurchaseFailedEvent(error);
		}
	}

	#endregion
}
