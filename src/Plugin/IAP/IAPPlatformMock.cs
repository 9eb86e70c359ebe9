/*
 * Imitates a store billing backend that is always supported and always succeeds. Init reports
 * success to the IAPController at once. Purchase accepts only products registered through
 * AddProduct and only one purchase at a time, then completes the purchase with a fixed fake record
 * after a two-second timed event. Price and currency lookups read a SKU list that is filled only
 * by queryInventorySucceededEvent. The isProcessingPurchase flag is shared by every success,
 * failure and pause path, and each of them clears it.
 */
using System;
using System.Collections.Generic;

using Princess.Utils.Diagnostics;
using Princess.Utils;
using Princess.Game.Events;

namespace Princess.Plugin.IAP
{
    public class IAPPlatformMock: IIAPPlatform
    {
        #region Private Variables
        /// <summary>
        /// Set by both the supported and the not-supported handlers, so it records only that an
        /// answer arrived.
        /// </summary>
        private bool didReceiveSupportedOrNotEvent;
        
        private bool isInitialized;
        private bool isProcessingPurchase;
		private List<GoogleSkuInfo> googleSkus = null;
        #endregion

        private List<string> productIDs = new List<string>();

        private TimedEvent simulatedDelayedBillingEvent;

        public string GetStoreName()
        {
            return "google_play";
        }

		/// <summary>
		/// The key argument is ignored; initialization completes synchronously through
		/// billingSupportedEvent, so the controller's OnInitialized runs before Init returns.
		/// </summary>
		public void Init(string androidBase64Key = "")
		{
			isInitialized = false;

			// Let's just instantly be supported for now
			billingSupportedEvent();
		}

		public void Shutdown()
		{
		}

		/// <summary>
		/// Checks run in order: initialized, registered product id, no purchase already pending.
		/// Each failure goes to the controller through OnPurchaseFailed. The callback runs before
		/// the simulated request is scheduled.
		/// </summary>
		public void Purchase(string productId, Action onPurchaseWillSubmit)
		{
			if(!isInitialized)
			{
				OnPurchaseFailed(productId, "IAP not initialized");
				return;
			}
			
			if(!productIDs.Contains(productId))
			{
				OnPurchaseFailed(productId, "Requested product ID '" + productId + "' is not a valid product id");
				return;
			}
			
			if(isProcessingPurchase)
			{
				OnPurchaseFailed(productId, "Already processing a purchase.");
				return;
			}
			
			isProcessingPurchase = true;

            if (onPurchaseWillSubmit != null)
            {
                onPurchaseWillSubmit();
            }
            
            DoPurchase(productId);
        }

        /// <summary>
        /// Builds a fixed purchase record in which only productId varies, then delivers it after
        /// two seconds through the game's timed events. The handle is kept so that OnAppPause can
        /// cancel delivery.
        /// </summary>
        private void DoPurchase(string productId)
        {
            var dict = new Dictionary<string, object>();
            dict["packageName"] = "com.cytera.fairytales";
            dict["orderId"] = "12999763169054705758.1371079406387615";
            dict["productId"] = productId;
            dict["type"] = "type";
            dict["purchaseTime"] = "0";
            dict["purchaseState"] = 0.ToString();
            dict["purchaseToken"] = "rojeslcdyyiapnqcynkjyyjh";
            dict["signature"] = "signature";
            dict["originalJson"] = "originalJson";

            var purchase = new GooglePurchase(dict);
            
            // Simulate a 2 second delay in connecting to google
            this.simulatedDelayedBillingEvent = Service.Get<GameEvents>().StartTimedEvent(2f, () => this.purchaseSucceededEvent(purchase));
        }

		public void Consume(string consumeId)
		{
		}

		/// <summary>
		/// Duplicate ids are ignored, so each id appears once in the list that Purchase checks.
		/// </summary>
		public void AddProduct(string productId)
		{
			if (productIDs.Contains(productId))
				return;

			productIDs.Add(productId);
		}

		public void RestorePurchases()
		{
			// Not implemented for now
		}

		protected void ReconcileItemsWithGoogleStoreItems()
		{
			if (didReceiveSupportedOrNotEvent && productIDs != null && isInitialized)
			{
				string productList = string.Empty;

				foreach (var productId in productIDs)
				{
					productList = productList + " " + productId;
				}
			}
		}

        #region Google Billing Events

		/// <summary>
		/// Marks the platform ready and informs the controller, logging an error when no controller
		/// is registered.
		/// </summary>
		protected void billingSupportedEvent()
		{
			didReceiveSupportedOrNotEvent = true;

			isInitialized = true;
			
			ReconcileItemsWithGoogleStoreItems();
			
			var controller = Service.Get<IAPController>();
			
			if(controller != null)
			{
				controller.OnInitialized(true, string.Empty);
			}
			else
			{
				Log.Error("billingSupportedEvent called with null controller");
			}
        }
        
		/// <summary>
		/// Leaves the platform uninitialized, so Purchase will reject requests until a later
		/// success.
		/// </summary>
		protected void billingNotSupportedEvent(string error)
		{
			didReceiveSupportedOrNotEvent = true;
			
			isInitialized = false;
			
			var controller = Service.Get<IAPController>();
			
			if(controller != null)
			{
				controller.OnInitialized(false, error);
			}
			else
			{
				Log.Error("billingNotSupportedEvent called with null controller");
			}
		}

		/// <summary>
		/// Stores the SKU list that every price and currency lookup reads; purchases are only
		/// logged.
		/// </summary>
		protected void queryInventorySucceededEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
		{
			foreach (var sku in skus)
			{
			}
			
			Prime31.Utils.logObject(purchases);
			Prime31.Utils.logObject(skus);
			
			googleSkus = skus;
		}

		/// <summary>
		/// Clears initialization, so later Purchase calls fail with "IAP not initialized".
		/// </summary>
		protected void queryInventoryFailedEvent(string error)
		{
			isInitialized = false;
		}		

        /// <summary>
        /// Wraps the purchase's original JSON and signature into one serialized object with keys
        /// signedData and signature; this string is what OnPurchaseSuccess sends for validation.
        /// </summary>
        public string VeltanorReceiptFormat(GooglePurchase purchase)
        {            
            var serializer = Serializer.Start();
            serializer.AddString("signedData", purchase.originalJson);
            serializer.AddString("signature", purchase.signature);
            serializer.End();
            var receipt = serializer.ToString();
            return receipt;
        }

		protected void purchaseSucceededEvent(GooglePurchase purchase)
		{
            OnPurchaseSuccess(purchase);
		}

		protected void purchaseFailedEvent(string error)
		{
			OnPurchaseFailed(string.Empty, error);
		}

		protected void consumePurchaseSucceededEvent(GooglePurchase purchase)
		{
		}

		protected void consumePurchaseFailedEvent(string error)
		{
			OnPurchaseFailed(string.Empty, error);
        }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Clears the pending flag before anything else, so a new purchase can start even when the
        /// state check fails. Only purchases in the Purchased state go to validation, with the
        /// product id passed for both id arguments.
        /// </summary>
        protected void OnPurchaseSuccess(GooglePurchase purchase)
        {
            isProcessingPurchase = false;


            if( purchase.purchaseState == GooglePurchase.GooglePurchaseState.Purchased )
            {
            Service.Get<IAPController>().ValidateAndConsume(VeltanorReceiptFormat(purchase), purchase.productId, purchase.productId);
            }
            else
            {
                Log.Error("IAPPlatformMock.OnPurchaseSuccess: purchase id = " + purchase.productId + " state = " + purchase.purchaseState);
            }
        }

		/// <summary>
		/// Reports the failure to the controller. An empty item id comes from the event handlers,
		/// which receive no product id.
		/// </summary>
		protected void OnPurchaseFailed(string itemID, string error)
		{
			isProcessingPurchase = false;
			
			Service.Get<IAPController>().OnPurchaseFailed(itemID, error);
		}
		
		protected void OnPurchaseCanceled(string itemID)
		{
			isProcessingPurchase = false;
			
			Service.Get<IAPController>().OnPurchaseCancelled(itemID);
		}

		/// <summary>
		/// Logs and clears the pending flag without informing the controller.
		/// </summary>
		protected void OnBillingNotSupported(string itemID)
		{
			Log.Error("OnBillingNotSupported");
			isProcessingPurchase = false;
		}

        #endregion
		
		/// <summary>
		/// Cancels any pending simulated delivery, so a purchase started before a pause never
		/// reports success.
		/// </summary>
		public void OnAppPause()
		{
			isProcessingPurchase = false;
            
            if (this.simulatedDelayedBillingEvent != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(this.simulatedDelayedBillingEvent);
            }
		}

		/// <summary>
		/// Returns an empty string when no SKU list exists or the product has no price, and logs an
		/// error in either case.
		/// </summary>
		public string GetFormattedPrice(string productId)
		{
			var result = string.Empty;
			
			if (googleSkus != null)
			{
				var item = googleSkus.Find(sku => sku.productId == productId);
				
				if (item != null && string.IsNullOrEmpty(item.price) == false)
				{
					//Return the price in whatever the local format is
					result = item.price;
				}
				else
				{
					LogErrorListOfGoogleSkuProductIds(productId);
				}
			}
			else
			{
				Log.Error("There are no google products setup when attempting to get the price of {0}", productId);
			}
			
			return result;
		}

		/// <summary>
		/// Assumes googleSkus is not null; it is reached only from the non-null branch above.
		/// </summary>
		void LogErrorListOfGoogleSkuProductIds(string productId)
		{
			string error = string.Format("Product ID {0} missing a price. List of products available: ",productId);
			
			for (int i = 0; i < googleSkus.Count; i++)
			{
				error += googleSkus[i].productId + " ";
			}

			Log.Error(error);
		}

		/// <summary>
		/// Converts the micros amount to units, for example 990000 micros gives 0.99. Returns an
		/// empty string when the SKU list or product is missing, without logging.
		/// </summary>
		public string GetNonFormattedPrice(string productId)
		{
			var result = string.Empty;
			
			if (googleSkus != null)
			{
				var item = googleSkus.Find(sku => sku.productId == productId);
				
				if (item != null)
				{
					//Return price in micros
					result = ((Convert.ToInt64(item.priceAmountMicros) / 1000000.0f)).ToString();
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Returns an empty string when the SKU list or product is missing.
		/// </summary>
		public string GetCurrencyString(string productId)
		{
			var result = string.Empty;
			
			if (googleSkus != null)
			{
				var item = googleSkus.Find(sku => sku.productId == productId);
				
				if (item != null)
				{
					result = item.priceCurrencyCode;
				}
			}
			
			return result;
		}
		
		/// <summary>
		/// Always returns "US", whatever the product.
		/// </summary>
		public string GetCountryCode(string productId)
		{
			return "US";
		}
	}
}
