// Stand-in for the Swrve SDK object (what the game's SwrveWrapper exposes as SDK): records the events, sends nothing.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// The Swrve SDK instance. Nothing is sent: each call appends a SwrveSDK.Event to Events and logs
/// it. Init stores the app id and key.
/// </summary>
public class SwrveSDK
{
	/// <summary>
	/// One recorded call: the event name and its payload as text pairs.
	/// </summary>
	public class Event
	{
		public string Name { get; private set; }
		public Dictionary<string, string> Payload { get; private set; }

		public Event(string name, Dictionary<string, string> payload)
		{
			Name = name;
			Payload = payload;
		}
	}

	private readonly List<Event> events = new List<Event>();

	public bool Initialised { get; private set; }
	public int AppId { get; private set; }
	public string ApiKey { get; private set; }

	/// <summary>
	/// Starts the SDK for an app; the host object is not needed since nothing is sent.
	/// </summary>
	public void Init(MonoBehaviour container, int appId, string apiKey)
	{
		AppId = appId;
		ApiKey = apiKey;
		Initialised = true;
	}

	public void NamedEvent(string name, Dictionary<string, string> payload)
	{
		Record(name, payload == null ? new Dictionary<string, string>() : new Dictionary<string, string>(payload));
	}

	/// <summary>
	/// An item bought with in-game currency.
	/// </summary>
	public void Purchase(string item, string currency, int cost, int quantity)
	{
		Record("purchase", new Dictionary<string, string>
		{
			{ "item", item },
			{ "currency", currency },
			{ "cost", cost.ToString(CultureInfo.InvariantCulture) },
			{ "quantity", quantity.ToString(CultureInfo.InvariantCulture) }
		});
	}

	/// <summary>
	/// In-game currency given to the player.
	/// </summary>
	public void CurrencyGiven(string givenCurrency, double amount)
	{
		Record("currency_given", new Dictionary<string, string>
		{
			{ "given_currency", givenCurrency },
			{ "given_amount", amount.ToString(CultureInfo.InvariantCulture) }
		});
	}

	/// <summary>
	/// A real-money purchase made through Google Play, with the store's purchase data and signature.
	/// </summary>
	public void IapGooglePlay(string productId, double productPrice, string currency, string purchaseData, string dataSignature)
	{
		Record("iap", new Dictionary<string, string>
		{
			{ "product_id", productId },
			{ "cost", productPrice.ToString(CultureInfo.InvariantCulture) },
			{ "local_currency", currency },
			{ "receipt", purchaseData },
			{ "receipt_signature", dataSignature }
		});
	}

	private void Record(string name, Dictionary<string, string> payload)
	{
		lock (events)
		{
			events.Add(new Event(name, payload));
		}
		Debug.Log("Swrve (stand-in): " + name + " (" + payload.Count + " fields)");
	}
}
