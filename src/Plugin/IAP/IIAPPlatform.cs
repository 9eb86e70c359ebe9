using System;

namespace Princess.Plugin.IAP
{
	public interface IIAPPlatform
	{
		string GetStoreName();
		
		void Init(string androidBase64Key = "");
		void Shutdown(); // Any platform-specific config or events that are referencing our controller should be removed here
		
		/// <summary>
		/// Success or failure is reported to the controller later, not through a return value.
		/// </summary>
		void Purchase(string productId, Action onPurchaseWillSubmit); // Launch the platform purchase flow for the given item
		void Consume(string productId);		// On Android, we do have to let the google store to know that we've consumed a purchase
		
		void AddProduct(string productId); // Adds a product to this instance of IAB. This will get fed to the platform's store somehow, maybe it's init or query, but it will get fed!!

		void RestorePurchases(); // Just restores purchases! Hooray!
		
		// Pricing information
		string GetFormattedPrice(string internalID); // i.e. "annualSubscription" will return "$9.99"
		/// <summary>
		/// Numeric price in currency units as a string, empty when unknown.
		/// </summary>
		string GetNonFormattedPrice(string internalID);
		string GetCurrencyString(string internalID);
		string GetCountryCode(string internalID);
	}
}
