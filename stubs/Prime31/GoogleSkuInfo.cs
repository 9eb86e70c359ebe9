// Stand-in for the Prime31 Google IAB plugin's GoogleSkuInfo: one product as the store lists it.
using System.Collections.Generic;

/// <summary>
/// A product the billing service lists, read from its JSON dictionary.
/// </summary>
public class GoogleSkuInfo
{
	public string title;
	public string price;
	public string type;
	public string description;
	public string productId;
	public string priceCurrencyCode;
	public long priceAmountMicros;

	/// <summary>
	/// Reads the fields from a product dictionary; missing keys leave the field at its default.
	/// </summary>
	public GoogleSkuInfo(Dictionary<string, object> dict)
	{
		if (dict == null)
		{
			return;
		}
		title = GooglePurchase.GetString(dict, "title");
		price = GooglePurchase.GetString(dict, "price");
		type = GooglePurchase.GetString(dict, "type");
		description = GooglePurchase.GetString(dict, "description");
		productId = GooglePurchase.GetString(dict, "productId");
		priceCurrencyCode = GooglePurchase.GetString(dict, "price_currency_code");
		priceAmountMicros = GooglePurchase.GetLong(dict, "price_amount_micros");
	}

	/// <summary>
	/// Makes one product per dictionary in the list; a null list gives an empty list.
	/// </summary>
	public static List<GoogleSkuInfo> fromList(List<object> items)
	{
		List<GoogleSkuInfo> result = new List<GoogleSkuInfo>();
		if (items == null)
		{
			return result;
		}
		foreach (object item in items)
		{
			Dictionary<string, object> dict = item as Dictionary<string, object>;
			if (dict != null)
			{
				result.Add(new GoogleSkuInfo(dict));
			}
		}
		return result;
	}

	public override string ToString()
	{
		return string.Format("<GoogleSkuInfo> title: {0}, price: {1}, type: {2}, description: {3}, productId: {4}, priceCurrencyCode: {5}, priceAmountMicros: {6}",
			title, price, type, description, productId, priceCurrencyCode, priceAmountMicros);
	}
}
