/*
 * Runs the in-app purchase flow on top of an `IAPPlatformGoogle` instance and passes each platform
 * result on to registered listeners. `Init` registers the store's products, starts the platform
 * and starts a timer; if products haven't arrived when the timer fires, the platform is shut down
 * and init is reported as failed. `Purchase` saves price, currency and country JSON in
 * PlayerPrefs. `ValidateAndConsume` sends the receipt to the server, and
 * `HandleServerVerificationResponse` caches the returned status per receipt. Status 0 or 923 goes
 * to `ValidateSuccess`, which consumes the product and then notifies listeners, BI, Kochava, the
 * `is_payer` scalar and game events, while other statuses show an error screen.
 * `IsServerVerifyInProgress` is true from the server call until a consume completes or a failure
 * path clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Fabric;
using UnityEngine;

using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Plugin.Kochava;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Plugin.IAP
{
	public class IAPController : IDisposable {
		
		public delegate void InitializedEvent(bool wasSuccessful, string errorMessage);
		public delegate void ProductsListReceivedEvent(bool wasSuccessful, string errorMessage);
		public delegate void PurchasePreverificationHandler(string productId);
		public delegate void PurchaseCompleteHandler(string productId);
		public delegate void PurchaseFailedHandler(string productId, string error);
		public delegate void PurchaseCancelledHandler(string productId);
		public delegate void ReceiptValidationFailedHandler();

		public const string DEFERRED_RESULT = "DEFERRED_PURCHASE";
		public const float SERVER_VALIDATION_TIMEOUT = 10.0f;

		/// <summary>
		/// The amount of time to wait after initiating a fake billing call.
		/// </summary>
		public static float SIMULATED_BILLING_DELAY = 2.0f;

		/// <summary>
		/// The amount of time to wait after initiating a fake network verification call.
		/// </summary>
		public static float SIMULATED_NETWORK_VERIFY_DELAY = 3.0f;

		/// <summary>
		/// The amount of time to wait after initiating a fake billing init call.
		/// </summary>
		public static float SIMULATED_INIT_DELAY = 4.0f;

		/// <summary>
		/// The amount of time to wait after initiating a fake get products call.
		/// </summary>
		public static float SIMULATED_GET_PRODUCTS_DELAY = 5.0f;

		/// <summary>
		/// Default limit handed to `GameEvents.StartTimedEvent`. `Init` replaces it with the
		/// `IntValue` of the `IAP_STARTUP_TIME_LIMIT` constant item when one exists, so a limit
		/// from data is always a whole number.
		/// </summary>
		private float					startupTimeLimit				= 15.0f;
		/// <summary>
		/// Handle of the pending startup timer, or null when none is pending. This lets
		/// `ClearStartupTimeLimitEvent` be called any number of times.
		/// </summary>
		private TimedEvent				startupTimeLimitEvent			= null;

		/// <summary>
		/// Last server status for each receipt. `ValidateAndConsume` reads it to answer repeat
		/// receipts without a server call. Status 900 and null responses are never stored, because
		/// their branches return before the write.
		/// </summary>
		protected Dictionary<string, uint>		validatedReceiptDictionary		= new Dictionary<string, uint>();
		/// <summary>
		/// Receipts already sent to BI. `SendBIPaymentAction` returns early for any receipt marked
		/// true, so a receipt that is validated twice is reported once.
		/// </summary>
		protected Dictionary<string, bool>		reportedToBIDictionary			= new Dictionary<string, bool>();

		/// <summary>
		/// Runs `ConsumeRequest` objects, built in the constructor with the real-time clock.
		/// </summary>
		private Princess.Utils.RequestDispatcher consumeRequestDispatcher	= null;
		
		private event InitializedEvent OnInitializedEvent;
		private event ProductsListReceivedEvent OnProductsListReceivedEvent;
		private event PurchasePreverificationHandler PurchasePreverificationEvent;
		private event PurchaseCompleteHandler PurchaseCompleteEvent;
		private event PurchaseFailedHandler PurchaseFailedEvent;
		private event PurchaseCancelledHandler PurchaseCancelledEvent;
		private event ReceiptValidationFailedHandler ReceiptValidationFailedEvent;

		/// <summary>
		/// Read only when `iapPlatform.isTestEnvironment` is true. `NO_VERIFICATION` skips the
		/// server call, `NO_CONSUME` skips consuming, and `MULTIPLE_CONSUME` starts the same
		/// consume request twice.
		/// </summary>
		public SimulatedInitializationError simulatedInitializationError = SimulatedInitializationError.NONE;
 		
		// For special IAP attribution, set to true just before making the IAP call.
		// Currently being used for:
		//	1.  GuidedQuest's Limited PIG and Limited GOV sale purchase.
		public bool GuidedPurchase;

		/// <summary>
		/// Used when in the editor to simulate iap server verification response codes
		/// </summary>
		public uint simulatedResponseCode = 0;

		/// <summary>
		/// The dispatcher's clock is `Time.realtimeSinceStartup`, which ignores `Time.timeScale`,
		/// so consume timing keeps running while game time is slowed or paused.
		/// </summary>
		public IAPController() {
			IsServerVerifyInProgress = false;
			consumeRequestDispatcher = new Princess.Utils.RequestDispatcher(() => { return Time.realtimeSinceStartup; }, 1, 1, 0.5f);  // note:  the designers decided to allow more requests to go through without timing out.
		}

		#region IDisposable implementation

		/// <summary>
		/// Explicit interface implementation, so it is reachable only through an `IDisposable`
		/// reference; it does the same as `Shutdown`.
		/// </summary>
		void IDisposable.Dispose() {
			Shutdown();
		}

		#endregion

		#region Init

		/// <summary>
		/// Casts the platform's raw state to `InitializationState`. With no platform, either before
		/// `Init` or after `Shutdown`, it reads `NOT_INITIALIZED`.
		/// </summary>
		public InitializationState initState { get { return iapPlatform != null ? (InitializationState)iapPlatform.initializationState : InitializationState.NOT_INITIALIZED; } }

		/// <summary>
		/// Only the state that includes a product list counts as complete, and `Consume` refuses to
		/// run in any other state.
		/// </summary>
		public bool IsInitializationComplete { get { return initState == InitializationState.INITIALIZED_WITH_PRODUCTS; } }
		public bool IsServerVerifyInProgress { get; private set; }
		public bool IsPurchaseInProgress { get { return iapPlatform != null ? iapPlatform.isProcessingPurchase : false; } }

		public IAPPlatform iapPlatform { get; private set; }

		/// <summary>
		/// Returns early once products are loaded. Otherwise every call restarts the timer, but the
		/// platform and its product list are built only when `iapPlatform` is null. A second `Init`
		/// before completion therefore reuses the existing platform without adding products again.
		/// </summary>
		public void Init(string storeKey = "") {
			if(IsInitializationComplete) {
				return;
			}

			GameData gd = Service.Get<GameData>();
			ConstantItem item;
			if(gd != null) {
				if(gd.TryGetItem("IAP_STARTUP_TIME_LIMIT", out item)) {
					startupTimeLimit = item.IntValue;
				}
			}
			BeginStartupTimeLimit();

			if(iapPlatform == null) {
				iapPlatform = new IAPPlatformGoogle();
				IEnumerable<Princess.Game.Data.Items.InAppPurchaseItem> list = Princess.Game.Data.Items.InAppPurchaseItem.IapItems;
				// Only items whose `StoreName` matches the platform's store name are registered,
				// so products from other stores are never requested.
				foreach(Princess.Game.Data.Items.InAppPurchaseItem item1 in list) {
					if(item1.StoreName == iapPlatform.GetStoreName()) {
						iapPlatform.AddProduct(item1.ProductID);
					}
				}
			}
			iapPlatform.Init(storeKey);
		}

		/// <summary>
		/// Nulling the platform makes `initState` read `NOT_INITIALIZED`, so a later `Init` builds
		/// a fresh platform and registers the products again. The startup timer is left as it is.
		/// </summary>
		public void Shutdown() {
			if(iapPlatform != null) {
				iapPlatform.Shutdown();
				iapPlatform = null;
			}
		}

		#endregion

		#region Startup

		/// <summary>
		/// Clears any earlier timer first, so repeated `Init` calls leave a single pending limit.
		/// Without a `GameEvents` service no limit is set.
		/// </summary>
		private void BeginStartupTimeLimit() {
			ClearStartupTimeLimitEvent();

			GameEvents ge = Service.Get<GameEvents>();
			if(ge != null) {
				startupTimeLimitEvent = ge.StartTimedEvent(startupTimeLimit, OnStartupTimeLimitReached);
			}
		}

		/// <summary>
		/// The handle is nulled only when `GameEvents` is available to stop it.
		/// </summary>
		private void ClearStartupTimeLimitEvent() {
			if(startupTimeLimitEvent != null) {
				GameEvents ge = Service.Get<GameEvents>();
				if(ge != null) {
					ge.StopTimedEvent(startupTimeLimitEvent);
					startupTimeLimitEvent = null;
				}
			}
		}

		/// <summary>
		/// Shuts the platform down first, so `initState` already reads `NOT_INITIALIZED` when
		/// failure listeners run. `OnInitialized` then clears the handle of the timer that just
		/// fired.
		/// </summary>
		private void OnStartupTimeLimitReached() {
			Shutdown();
			OnInitialized(false, "IAP startup time limit exceeded.");
		}

		#endregion

		#region Purchase Calls

		/// <summary>
		/// Returns an empty string rather than null when there is no platform.
		/// </summary>
		public string GetProductPrice(string productId) {
			if(iapPlatform != null) {
				return iapPlatform.GetFormattedPrice(productId);
			}
			return string.Empty;
		}

		public void Purchase(string productId) {
			Log.Info("IAPController.Purchase(" + productId + ")");
			// `iapPlatform` is used without a null check, so `Init` must have created it. The
			// callback snapshots price data in PlayerPrefs for `ValidateAndConsume` to send later.
			iapPlatform.Purchase(productId, () => { StorePriceCurrencyCountryJson(productId); });
		}

		/// <summary>
		/// Every early exit clears `IsServerVerifyInProgress`, just as a completed request does, so
		/// nothing waiting on the flag stays blocked.
		/// </summary>
		public void Consume(string productId) {
			Log.Info("IAPController.Consume(" + productId + ")");
			if(!IsInitializationComplete) {
				IsServerVerifyInProgress = false;
				string errorMsg = "Consume attempted without successful IAP initialization.  Init state: " + initState.ToString();
				OnPurchaseFailed(productId, errorMsg);
				return;
			}

            //Added in case that we want to check multiple consume attempts for development purposes
            if (iapPlatform.isTestEnvironment && simulatedInitializationError == SimulatedInitializationError.NO_CONSUME)
            {
                IsServerVerifyInProgress = false;
                return;
            }

			ConsumeRequest request = new ConsumeRequest(iapPlatform, productId);
			// The completion handler ignores its request argument and only clears the flag.
			request.OnRequestComplete += (Princess.Utils.RequestDispatcher.IRequest nullRequest) => {
				IsServerVerifyInProgress = false;
			};

			consumeRequestDispatcher.Start(request);

            // for testing
            if (iapPlatform.isTestEnvironment && simulatedInitializationError == SimulatedInitializationError.MULTIPLE_CONSUME)
            {
                // Starts the very same request object a second time to exercise duplicate consume
                // handling.
                consumeRequestDispatcher.Start(request);
            }
		}

		#endregion

		#region Callbacks

		/// <summary>
		/// Only a failure clears the timer here. On success it keeps running until
		/// `OnProductsListReceived`, because completion also needs the product list.
		/// </summary>
		public void OnInitialized(bool wasSuccessful, string errorMessage) {
			if(!wasSuccessful) {
				ClearStartupTimeLimitEvent();
				Log.Warning("IAP failed to initialize: " + errorMessage);
			}
			if(OnInitializedEvent != null) {
				OnInitializedEvent(wasSuccessful, errorMessage);
			}
		}

		/// <summary>
		/// Clears the timer on both outcomes, since either way startup has finished.
		/// </summary>
		public void OnProductsListReceived(bool wasSuccessful, string errorMessage = "") {
			ClearStartupTimeLimitEvent();
			if(!wasSuccessful) {
				Log.Warning("IAP failed to initialize: " + errorMessage);
			}
			if(OnProductsListReceivedEvent != null) {
				OnProductsListReceivedEvent(wasSuccessful, errorMessage);
			}
		}

		/// <summary>
		/// Preverification listeners always run first, even when the receipt turns out to be
		/// cached. For example, a receipt already stored with status 923 fires
		/// `PurchaseCancelledEvent` and returns without a server call, leaving
		/// `IsServerVerifyInProgress` unchanged.
		/// </summary>
		public void ValidateAndConsume(string receipt, string productId, string platformVerification) {
			Log.Info("IAPController.ValidateAndConsume(" + productId + ")");
			if(PurchasePreverificationEvent != null) {
				PurchasePreverificationEvent(productId);
			}
			if(iapPlatform.isTestEnvironment) {
				if(simulatedInitializationError == SimulatedInitializationError.NO_VERIFICATION) {
					ValidateSuccess(productId, receipt, platformVerification);
					return;
				}
			}

			if(validatedReceiptDictionary.ContainsKey(receipt)) {
				uint responseCode = validatedReceiptDictionary[receipt];
				if(responseCode == 0 ||
					responseCode == 923u ||
					responseCode == 922u) {
					if(PurchaseCancelledEvent != null) {
						PurchaseCancelledEvent(productId);
					}
					return;
				}
			}

			string payload = "googleV3";
			GamePlayer player = Service.Get<GamePlayer>();

			// Uses the JSON saved at purchase time and falls back to building it now when nothing
			// was saved.
			string priceCurrencyCountryJson = RetrievePriceCurrencyCountryJson(productId);

			ScreenManager screenManager = Service.Get<ScreenManager>();
			if(screenManager != null) {
				IAPScreen iapScreen = screenManager.GetScreen<IAPScreen>();
				if(iapScreen != null) {
					iapScreen.ShowPurchaseInProgressOverlay();
				}
			}

			// Set just before the command is sent, and cleared later by `Consume` or
			// `ValidateFail`.
			IsServerVerifyInProgress = true;
			// The response callback captures the original product, receipt and platform
			// verification, so the handler can credit the right purchase.
			PlayerMoneyReceiptVerifyCommand command = new PlayerMoneyReceiptVerifyCommand(player.PlayerId, receipt, priceCurrencyCountryJson, payload, string.Empty, (rsp) => HandleServerVerificationResponse(productId, receipt, platformVerification, rsp), null);
			Service.Get<IServerAPI>().Sync(command);
		}

		/// <summary>
		/// After `SIMULATED_NETWORK_VERIFY_DELAY`, grants the item's rewards and bonus locally
		/// through `CheatsPlayerModifyScalarCommand`. It then either calls back with a fake
		/// response whose `Status` is `simulatedResponseCode`, or goes straight to
		/// `ValidateSuccess` when no callback is given.
		/// </summary>
		private void SimulateVerifyCommand(string playerId, string receipt, string productId,
								AbstractCommand<PlayerMoneyReceiptVerifyRequest, PlayerMoneyReceiptVerifyResponse>.OnCompleteCallback callback) {

			GameEvents gameEvents = Service.Get<GameEvents>();

			gameEvents.StartTimedEvent(SIMULATED_NETWORK_VERIFY_DELAY, () => {
				//fake the reward payment
				GameData gameData = Service.Get<GameData>();
				InAppPurchaseItem iapItem;
				gameData.TryGetInAppPurchaseItemWithProductId(productId, out iapItem);
				if(iapItem != null) {
					foreach(string reward in iapItem.Rewards) {
						int amount;
						string scalar;
						GameData.ScalarOperation op;
						GameData.ParseReward(reward, out amount, out scalar, out op);
						CheatsPlayerModifyScalarCommand.ModifyScalar(amount, scalar);
						if(!string.IsNullOrEmpty(iapItem.Bonus)) {
							GameData.ParseReward(iapItem.Bonus, out amount, out scalar, out op);
							CheatsPlayerModifyScalarCommand.ModifyScalar(amount, scalar);
						}
					}
				}

				if(callback != null) {
					PlayerMoneyReceiptVerifyResponse banana = new PlayerMoneyReceiptVerifyResponse();
					banana.Status = simulatedResponseCode;
					callback(banana);
				} else {
					ValidateSuccess(productId, receipt, "platformVerification");
				}
			});
		}

		/// <summary>
		/// A null response or status 900 runs `ValidateAndConsume` again. Neither is cached, so
		/// that call sends a fresh server request unless the receipt already has a stored status.
		/// </summary>
		private void HandleServerVerificationResponse(string productId, string receipt, string platformVerification, PlayerMoneyReceiptVerifyResponse response) {
			if(response == null) {
				Log.Error("HandleServerVerificationResponse received a null response.  Crediting purchase anyway, but this needs to be investigated!");
				ValidateAndConsume(receipt, productId, platformVerification);
				return;
			}

			if(response.Status == 900u) {
				//Addendum:  In low connection situations we've been asked to retry the server
				//verification call a few times if the initial attempt times out.
				ValidateAndConsume(receipt, productId, platformVerification);
				return;
			}

			// Storing the status before branching is what lets a later call for the same receipt
			// hit the cache in `ValidateAndConsume`.
			if (validatedReceiptDictionary.ContainsKey(receipt)) {
				validatedReceiptDictionary[receipt] = response.Status;
			}
			else {
				validatedReceiptDictionary.Add(receipt, response.Status);
			}
			
			if(response.Status == 0) {
				Log.Info("IAPController.ValidateAndConsume.response = SUCCESS.  Consuming...");
				ValidateSuccess(productId, receipt, platformVerification);
			} else if(response.Status == 923u) {
				Log.Info("IAPController.ValidateAndConsume.response = ALREADY_CONSUMED.  Consuming...");
				ValidateSuccess(productId, receipt, platformVerification);
			} else {
				string errorMessage = "IAPController.ValidateAndConsume.FAIL: Server API - Failed to Purchase IAP item. Error Code: " + response.Status + ", reason: " + response.Reason + ", Product ID: " + productId;
				Log.Error(errorMessage);
				ValidateFail(response.Status, errorMessage);
			}
		}

		/// <summary>
		/// Order matters: `Consume` runs first, and the saved price JSON is deleted only after
		/// `RetrievePriceCurrencyCountryJson` has already used it. After that come listeners, BI,
		/// the payer flag and the game event.
		/// </summary>
		private void ValidateSuccess(string productId, string receipt, string platformVerification) {
			Consume(productId);
			ClearPriceCurrencyCountryJson(productId);
			if(PurchaseCompleteEvent != null) {
				PurchaseCompleteEvent(productId);
			}
			SendBIPaymentAction(productId, receipt, platformVerification);
			SetIsPayerScalar();
			FireGameEvent(productId);
		}

		/// <summary>
		/// Clears the flag so a new purchase can start, notifies listeners, then loads an
		/// `ErrorScreen` showing the server error code and message.
		/// </summary>
		private void ValidateFail(uint errorCode, string errorMessage) {
			IsServerVerifyInProgress = false;

			if(ReceiptValidationFailedEvent != null) {
				ReceiptValidationFailedEvent();
			}

			ErrorScreen errorScreen = new ErrorScreen("str_popup_err_title",
				"su_str_purchase",
				false, errorCode, errorMessage,
				null, false, string.Empty);
			errorScreen.Load();
		}

		public void OnPurchaseFailed(string productId, string errorMessage) {
			Log.Info("IAPController.OnPurchaseFailed(" + productId + ", " + errorMessage + ")");
			if(PurchaseFailedEvent != null) {
				PurchaseFailedEvent(productId, errorMessage);
			}
		}

		public void OnPurchaseCancelled(string productId) {
			// Uses a format-string overload of `Log.Info`, so product ids containing braces would
			// need `EscapeCurlyBracketsForLog`.
			Log.Info("IAPController.OnPurchaseCancelled( {0} )", productId);
			if(PurchaseCancelledEvent != null) {
				PurchaseCancelledEvent(productId);
			}
		}

		#endregion Callbacks

		#region Observation

		/// <summary>
		/// Each Register/UnRegister pair only adds or removes a delegate. Removing one needs a
		/// delegate equal to the one that was added.
		/// </summary>
		public void RegisterInitCompleteCallback(InitializedEvent callback) {
			OnInitializedEvent += callback;
		}

		public void UnRegisterInitCompleteCallback(InitializedEvent callback) {
			OnInitializedEvent -= callback;
		}

		public void RegisterProductsReceivedCallback(ProductsListReceivedEvent callback) {
			OnProductsListReceivedEvent += callback;
		}

		public void UnRegisterProductsReceivedCallback(ProductsListReceivedEvent callback) {
			OnProductsListReceivedEvent -= callback;
		}

		public void RegisterPurchaseCompleteCallback(PurchaseCompleteHandler callback) {
			PurchaseCompleteEvent += callback;
		}

		public void UnRegisterPurchaseCompleteCallback(PurchaseCompleteHandler callback) {
			PurchaseCompleteEvent -= callback;
		}

		public void RegisterPurchasePreverificationCallback(PurchasePreverificationHandler callback) {
			PurchasePreverificationEvent += callback;
		}

		public void UnRegisterPurchasePreverificationCallback(PurchasePreverificationHandler callback) {
			PurchasePreverificationEvent -= callback;
		}

		public void RegisterPurchaseFailedCallback(PurchaseFailedHandler callback) {
			PurchaseFailedEvent += callback;
		}

		public void UnRegisterPurchaseFailedCallback(PurchaseFailedHandler callback) {
			PurchaseFailedEvent -= callback;
		}

		public void RegisterPurchaseCancelledCallback(PurchaseCancelledHandler callback) {
			PurchaseCancelledEvent += callback;
		}

		public void UnRegisterPurchaseCancelledCallback(PurchaseCancelledHandler callback) {
			PurchaseCancelledEvent -= callback;
		}

		public void RegisterReceiptValidationFailedCallback(ReceiptValidationFailedHandler callback) {
			ReceiptValidationFailedEvent += callback;
		}

		public void UnRegisterReceiptValidationFailedCallback(ReceiptValidationFailedHandler callback) {
			ReceiptValidationFailedEvent -= callback;
		}

		#endregion Observation

		/// <summary>
		/// Builds the IAP price_currency_locale data (price=x.xx, currency (3 charcters) + country code (2 characters)).
		/// </summary>
		/// <returns>Serialized JSON string</returns>
		public string BuildPriceCurrencyCountryJson(string productId) {
			// If parsing fails, price stays at 0. For example, "4.99" gives 4.99. `float.TryParse`
			// here uses the current culture's number format.
			Serializer json = Serializer.Start();

			float price = 0.0f;
			float.TryParse(iapPlatform.GetPriceWithoutCurrencySymbol(productId), out price);
			json.Add("price", price);
			json.AddString("currency", iapPlatform.GetCurrencyString(productId));
			json.AddString("country", iapPlatform.GetCountryCode(productId));
			json.End();

			return json.ToString();
		}

		/// <summary>
		/// One PlayerPrefs entry per product, so purchases of different products don't overwrite
		/// each other's saved price.
		/// </summary>
		private string PriceCurrencyCountryKeyname(string productId) {
			return "iap_price_currency." + productId;
		}

		/// <summary>
		/// Stores the current IAP price_currency_locale data using Unity's PlayerPrefs system.
		/// </summary>
		private void StorePriceCurrencyCountryJson(string productId) {
			PlayerPrefs.SetString(PriceCurrencyCountryKeyname(productId), BuildPriceCurrencyCountryJson(productId));
		}

		/// <summary>
		/// Retrieves the current IAP price_currency_locale from Unity's PlayerPrefs system.
		/// </summary>
		/// <returns>Serialized JSON string</returns>
		private string RetrievePriceCurrencyCountryJson(string productId) {
			// The default argument is evaluated before `GetString` runs, so the JSON is rebuilt
			// and the platform queried on every call, even when a stored value exists.
			return PlayerPrefs.GetString(PriceCurrencyCountryKeyname(productId), BuildPriceCurrencyCountryJson(productId));
		}

		/// <summary>
		/// Clears the IAP price_currency_locale data using Unity's PlayerPrefs system.
		/// </summary>
		private void ClearPriceCurrencyCountryJson(string productId) {
			PlayerPrefs.DeleteKey(PriceCurrencyCountryKeyname(productId));
		}

		/// <summary>
		/// Runs at most once per receipt. `localizedPriceString` holds the platform's country code.
		/// The price is negated, so 4.99 is sent as -4.99 to both BI and Kochava. `quantity` and
		/// `itemUid` come from the first reward only.
		/// </summary>
		private void SendBIPaymentAction(string productId, string receipt, string platformVerification) {
			if(reportedToBIDictionary.ContainsKey(receipt) && reportedToBIDictionary[receipt] == true) {
				//Already reported to BI.  This purchase was probably recovered using CurrencyRecovery.
				return;
			}
			
			string currency = iapPlatform.GetCurrencyString(productId);
			string localizedPriceString = iapPlatform.GetCountryCode(productId);
			float price = 0f;
			float.TryParse(iapPlatform.GetPriceWithoutCurrencySymbol(productId), out price);
			price *= -1f;

			int quantity = 0;
			string itemUid = string.Empty;
			InAppPurchaseItem purchasedItem;
			Service.Get<GameData>().TryGetInAppPurchaseItemWithProductId(productId, out purchasedItem);
			if(purchasedItem != null && purchasedItem.Rewards.Count > 0) {
				int v = 0;
				string item = string.Empty;
				GameData.ScalarOperation op;
				GameData.ParseReward(purchasedItem.Rewards[0], out v, out item, out op);
				itemUid = item;
				quantity = v;
			}

			// Type is "Store" unless `GuidedPurchase` is set ("quest_to_buy"). Otherwise, when the
			// active promotion lists the item's `Uid`, the sale module supplies the type.
			string type = "Store";
			if(GuidedPurchase) {
				type = "quest_to_buy";
			} else {
				GamePlayer player = Service.Get<GamePlayer>();
				if(player != null) {
					SaleModule saleModule = player.GetModule<SaleModule>();
					if(purchasedItem != null && saleModule != null && saleModule.ActivePromotion != null && saleModule.ActivePromotion.ShowPackagesUids.Contains(purchasedItem.Uid)) {
						type = saleModule.GetSaleContextFromIapItem(purchasedItem);
					}
				}
			}

			// A zero price is logged but still sent.
			if(price == 0) {
				Log.Error("SendBIPayementAction is sending a zero price BI event. currency={0}, locale={1}, price={2}, itemUid={3}", currency, localizedPriceString, price, itemUid);
			}
			Service.Get<BI>().SendPaymentAction(receipt, platformVerification, currency, localizedPriceString, price, itemUid, quantity, "iap", "consumable", type);

			// Recorded only after sending, so receipts are marked as reported once BI has been
			// called.
			reportedToBIDictionary.Add(receipt, true);

			// Kochava events fire only when its plugin is registered.
			KochavaPlugin kochava = Service.Get<PluginManager>().GetPlugin<KochavaPlugin>();
			if(kochava != null) {
				global::Kochava.FireEvent("paymentAction", "1");
				global::Kochava.FireEvent("revenueAmount", price.ToString());
			}
		}

		/// <summary>
		/// Does nothing when no `PlayerData` service exists.
		/// </summary>
		private void SetIsPayerScalar() {
			PlayerData pd = Service.Get<PlayerData>();
			if(pd == null) {
				return;
			}
			pd.SetScalar("is_payer", 1, null, true, false);
		}

		/// <summary>
		/// Uses the first reward's uid and amount as the event arguments. An unknown product, or
		/// one with no rewards, only logs a warning.
		/// </summary>
		private void FireGameEvent(string productId) {
			InAppPurchaseItem purchasedItem;
			Service.Get<GameData>().TryGetInAppPurchaseItemWithProductId(productId, out purchasedItem);
			if(purchasedItem != null && purchasedItem.Rewards.Count > 0) {
				int quantity = 0;
				string itemUid = string.Empty;
				GameData.ScalarOperation op;
				GameData.ParseReward(purchasedItem.Rewards[0], out quantity, out itemUid, out op);
				
				GameEvents ge = Service.Get<GameEvents>();
				if(ge != null) {
					ge.FireEvent(GameEventType.IN_APP_PURCHASE_SUCCESSFUL, itemUid, quantity);
				}
			} else {
				Log.Warning("Attempting to fire the proper game event for a successful purchase, but unable to find the IAP item associated with the productId or the IAP item has no reward");
			}
		}

		/// <summary>
		/// Doubles each brace so the text can sit inside a format string without being read as a
		/// placeholder: "{a}" becomes "{{a}}".
		/// </summary>
		public static string EscapeCurlyBracketsForLog(string inputString) {
			return inputString.Replace("{", "{{").Replace("}", "}}");
		}
	}
}
