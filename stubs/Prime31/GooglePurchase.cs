// Stand-in for the Prime31 Google IAB plugin's GooglePurchase: one purchase record as the store reports it.
using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// A purchase the billing service reports, read from its JSON dictionary.
/// </summary>
public class GooglePurchase
{
	/// <summary>
	/// State of a purchase; the numbers are the store's (0 purchased, 1 canceled, 2 refunded).
	/// </summary>
	public enum GooglePurchaseState
	{
		Purchased = 0,
		Canceled = 1,
		Refunded = 2
	}

	public string packageName;
	public string orderId;
	public string productId;
	public string developerPayload;
	public string type;
	public long purchaseTime;
	public GooglePurchaseState purchaseState;
	public string purchaseToken;
	public string signature;
	public string originalJson;

	/// <summary>
	/// Reads the fields from a purchase dictionary. Missing keys leave the field at its default;
	/// "purchaseState" may be a number, a numeric string or a state name.
	/// </summary>
	public GooglePurchase(Dictionary<string, object> dict)
	{
		if (dict == null)
		{
			return;
		}
		packageName = GetString(dict, "packageName");
		orderId = GetString(dict, "orderId");
		productId = GetString(dict, "productId");
		developerPayload = GetString(dict, "developerPayload");
		type = GetString(dict, "type");
		purchaseTime = GetLong(dict, "purchaseTime");
		purchaseToken = GetString(dict, "purchaseToken");
		signature = GetString(dict, "signature");
		originalJson = GetString(dict, "originalJson");

		object state;
		if (dict.TryGetValue("purchaseState", out state) && state != null)
		{
			purchaseState = ParseState(state);
		}
	}

	/// <summary>
	/// Makes one purchase per dictionary in the list; a null list gives an empty list.
	/// </summary>
	public static List<GooglePurchase> fromList(List<object> items)
	{
		List<GooglePurchase> result = new List<GooglePurchase>();
		if (items == null)
		{
			return result;
		}
		foreach (object item in items)
		{
			Dictionary<string, object> dict = item as Dictionary<string, object>;
			if (dict != null)
			{
				result.Add(new GooglePurchase(dict));
			}
		}
		return result;
	}

	public override string ToString()
	{
		return string.Format("<GooglePurchase> packageName: {0}, orderId: {1}, productId: {2}, developerPayload: {3}, purchaseToken: {4}, purchaseState: {5}, signature: {6}, type: {7}, purchaseTime: {8}",
			packageName, orderId, productId, developerPayload, purchaseToken, purchaseState, signature, type, purchaseTime);
	}

	private static GooglePurchaseState ParseState(object state)
	{
		string text = state as string;
		if (text == null)
		{
			return (GooglePurchaseState)Convert.ToInt32(state, CultureInfo.InvariantCulture);
		}
		GooglePurchaseState parsed;
		if (Enum.TryParse(text, true, out parsed))
		{
			return parsed;
		}
		throw new FormatException("unknown purchaseState: " + text);
	}

	internal static string GetString(Dictionary<string, object> dict, string key)
	{
		object value;
		if (dict.TryGetValue(key, out value) && value != null)
		{
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
		return null;
	}

	internal static long GetLong(Dictionary<string, object> dict, string key)
	{
		object value;
		if (!dict.TryGetValue(key, out value) || value == null)
		{
			return 0;
		}
		long result;
		if (value is string)
		{
			long.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
			return result;
		}
		return Convert.ToInt64(value, CultureInfo.InvariantCulture);
	}
}

/// <summary>
/// The name the game code uses for the purchase states (PurchaseState.Purchased is compared with
/// GooglePurchase.purchaseState), so it names the same values.
/// </summary>
public static class PurchaseState
{
	public const GooglePurchase.GooglePurchaseState Purchased = GooglePurchase.GooglePurchaseState.Purchased;
}
