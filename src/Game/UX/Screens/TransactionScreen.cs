using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Plugin;
using Princess.Plugin.IAP;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using LogLevel = Princess.Utils.Diagnostics.LogLevel;

namespace Princess.Game.UX.Screens
{
	/// <summary>
	/// Base for purchase screens. It starts IAP initialisation if needed, shows a blocking overlay
	/// while work is pending, and allows NUMBER_OF_RETRIES retries of a failed init before giving
	/// up.
	/// </summary>
	public class TransactionScreen : ClosableScreen
	{
		public const int NUMBER_OF_RETRIES = 2;

		private ErrorScreen errorScreen;

		// Components
		private const string PURCHASE_IN_PROGRESS_OVERLAY = "purchase_block";
		protected GameObject purchaseInProgressOverlay;


		public TransactionScreen(string assetName) : base(assetName, true)
		{
			retriesRemaining = NUMBER_OF_RETRIES;
		}

		protected override DepthLayer Layer
		{
			get { return DepthLayer.WINDOW; }
		}

		public override ScreenQueueOrder ScreenQueueOrder
		{
			get { return ScreenQueueOrder.TRANSACTION_SCREEN; }
		}

		public override string ScreenTypeName
		{
			get { return "TransactionScreen"; }
		}

		// Override these if you we are also wanting to send a currency bi event in onPurchaseComplete
		protected virtual string SoftCurrencyBiType { get { return "soft_currency_purchase"; } }
		protected virtual string HardCurrencyBiType { get { return "hard_currency_purchase"; } }

		public int retriesRemaining { get; private set; }


		protected override void OnScreenLoaded()
		{
			SetupOverlay();
			RegisterIAPCallbacks();

			// Check the IAP init status and start the init in our on-screen-loaded event
			IAPController iAPController = Service.Get<IAPController>();

			if (iAPController == null)
			{
				Log.Error("Missing IAP controller");
			}
			else if (iAPController.IsInitializationComplete)
			{	
				// When init is already complete, subclasses are notified at once because the init
				// callbacks will not fire again.
				OnIapInitialized();
			}
			else if (iAPController.initState == InitializationState.UNINITIALIZED)
			{
				// Init starts only from UNINITIALIZED; an init already under way is left alone and
				// reports through the callbacks registered above.
				iAPController.Init(string.Empty);
			}

			GameEvents e = Service.Get<GameEvents>();
			// The overlay is re-evaluated every frame and unsubscribed in Close.
			e.FrameUpdate += UpdatePurchaseInProgressOverlay; 


			base.OnScreenLoaded();
		}

		protected virtual void OnIapInitialized()
		{

		}


		public override void Close(object modalResult)
		{
			GameEvents e = Service.Get<GameEvents>();
			e.FrameUpdate -= UpdatePurchaseInProgressOverlay;

			UnregisterIAPCallbacks();

			base.Close(modalResult);
		}

		private void SetupOverlay()
		{
			TryGetElement(PURCHASE_IN_PROGRESS_OVERLAY, out purchaseInProgressOverlay);
		}

		public void ShowPurchaseInProgressOverlay()
		{
			if (purchaseInProgressOverlay != null)
				purchaseInProgressOverlay.SetActive(true);
		}

		public void HidePurchaseInProgressOverlay()
		{
			if (purchaseInProgressOverlay != null)
				purchaseInProgressOverlay.SetActive(false);
		}

		public bool IsPurchaseInProgressOverlayShowing
		{
			get
			{
				if (purchaseInProgressOverlay != null)
					return purchaseInProgressOverlay.activeSelf;
				return false;
			}
		}
	
		protected void UpdatePurchaseInProgressOverlay(float dt)
		{	
			IAPController iAPController = Service.Get<IAPController>();

			if (iAPController != null)
			{
				// The overlay also blocks input while initialisation is incomplete, not only
				// during a purchase or server check.
				if (iAPController.IsPurchaseInProgress || iAPController.IsServerVerifyInProgress || !iAPController.IsInitializationComplete)
					ShowPurchaseInProgressOverlay();
				else
					HidePurchaseInProgressOverlay();
			}
		}

		private bool ErrorMessageIsAndroidUserCancel(string errorMessage)
		{
			// Matches on substrings of the message text; a Java-style code such as -1005 counts as
			// a user cancel.
			return (errorMessage.Contains("User Cancel") || errorMessage.Contains("-1005"));
		}

		/// <summary>
		/// Every failure closes the screen with false; an error popup appears only for failures
		/// that are neither deferred nor cancelled by the user.
		/// </summary>
		protected virtual void OnPurchaseFailed(string productId, string errorMessage)
		{
			// Deffered purchases are cancelled right away- display messeging that purchase is pending
			if (errorMessage != "DEFERRED_PURCHASE")
			{
				// Ignore androids user canceled error message
				if (!ErrorMessageIsAndroidUserCancel(errorMessage))
				{
					Log.Error("In app purchase returned with failure.  Product = '" + productId + "' - error = " + errorMessage);
					ErrorScreen errorScreen = new ErrorScreen("str_popup_err_title", "iap_receipt_error", false, 0, errorMessage);
					errorScreen.Load();
				}
			}

            Close(false);
		}

		protected virtual void OnPurchaseCancelled(string productId) { }

		protected virtual void OnPurchaseComplete(string productId)
		{
			InAppPurchaseItem item;
			if (Service.Get<GameData>().TryGetInAppPurchaseItemWithProductId(productId, out item))
			{
				// Check for sale
				GamePlayer player = Service.Get<GamePlayer>();
				if(player != null)
				{
					SaleModule sale = player.GetModule<SaleModule>();
					if(sale != null)
					{
						if(sale.ActivePromotion != null && sale.ActivePromotion.ShowPackagesUids.Contains(item.Uid))
						{
							// We will send bi events based on this product id, so add the context when it was bought
							string saleContext = sale.GetSaleContextFromIapItem(item);
							// A sale context suffix is added to the id used in the BI events
							// below.
							productId += saleContext;
						}
					}
				}

				// Process Rewards//
				for (int i = 0; i < item.Rewards.Count; i++)
				{
					string reward = item.Rewards[i];
					if (reward.Contains("hard"))
						SendBiCurrencyEvent(item.Rewards, productId, HardCurrencyBiType);
					else if (reward.Contains("soft"))
						SendBiCurrencyEvent(item.Rewards, productId, SoftCurrencyBiType);
				}
				
			}
		}
		
		protected virtual void SendBiCurrencyEvent(IEnumerable<string> rewards, string itemUid, string biType)
		{
			Service.Get<BI>().SendInAppCurrencyActionMultiple(rewards, itemUid, 1, string.Empty, biType, "consumable", false);
		}
		
		protected virtual void OnReceiptValidationFailed() { }

		protected void RetryIapControllerInit()
		{
			// Close and clear the error screen
			if (errorScreen != null)
			{
				errorScreen.Close(null);
				errorScreen = null;
			}

			// Re-init the IAP Controller
			IAPController iAPController = Service.Get<IAPController>();
			if (iAPController != null)
				iAPController.Init(string.Empty);
		}

		#region IAP Event Handlers
		private void OnInitCompleted(bool wasSuccessful, string errorMessage)
		{
			// If the error message is nil, then everything is good
			if (!wasSuccessful)
			{
				HandleInitializationError(errorMessage);
				return;
			}
		}

		private void OnProductListRecieved(bool wasSuccessful, string errorMessage)
		{
			// If the error message is nil, then everything is good
			if (!wasSuccessful)
			{
				HandleInitializationError(errorMessage);
				return;
			}
			
			// No error - do iap init
			// If we hit this event at all, we know products were loaded. Check for IsLoaded though in case we are sitting on the verification screen on resume
			if (IsLoaded)
				OnIapInitialized();
		}

		/// <summary>
		/// With 2 retries the first two errors offer Retry and the third does not; after that,
		/// closing the error popup closes this screen. retriesRemaining goes below zero from then
		/// on.
		/// </summary>
		private void HandleInitializationError(string errorMessage)
		{
			// If we already have an error screen - dismiss until we close it
			if (errorScreen != null)
				return;

			// Look up the iap init
			IAPController iAPController = Service.Get<IAPController>();
			if (iAPController == null)
			{
				Log.Error("Initialization completed successfully, but no iap controller was found.  This should not be possible.");
				return;
			}

			// Retry if we can
			Action retryAction = RetryIapControllerInit;
			
			// If we can't retry, clear our the retry action
			if (retriesRemaining <= 0)
				retryAction = null;
			
			// Decrement our retries remaining
			retriesRemaining--;

			errorScreen = new ErrorScreen("str_popup_err_title", "su_str_error_network_message", false, 0, errorMessage, retryAction, true, "iap_unavailable");
			
			// Log if we cant retry anymore
			if (retryAction == null)
			{
				Log.Error("IAP Initialization error.  Retries exceeded.  Error = {0}", errorMessage);

				// Close if the player clicks out
				errorScreen.OnModalResult += delegate (object result, object cookie)
				{
					Close(null);
				};
			}
			
			errorScreen.Load();
		}
		#endregion

		#region IAP Utility Methods
		/// <summary>
		/// Register the IAP callbacks.
		/// Put in OnLoaded method and unregistered when the screen closes.
		/// </summary>
		protected void RegisterIAPCallbacks()
		{
			IAPController iAPController = Service.Get<IAPController>();

			if (iAPController != null)
			{
				iAPController.RegisterPurchaseFailedCallback(OnPurchaseFailed);
				iAPController.RegisterPurchaseCancelledCallback(OnPurchaseCancelled);
				iAPController.RegisterPurchaseCompleteCallback(OnPurchaseComplete);
				iAPController.RegisterReceiptValidationFailedCallback(OnReceiptValidationFailed);
				iAPController.RegisterInitCompleteCallback(OnInitCompleted);
				iAPController.RegisterProductsReceivedCallback(OnProductListRecieved);
			}
		}

		/// <summary>
		/// UN-Register the IAP callbacks.
		/// Put in close method so to cleanup the iapController callback events.
		/// </summary>
		protected void UnregisterIAPCallbacks()
		{
			IAPController iAPController = Service.Get<IAPController>();

			if (iAPController != null)
			{
				iAPController.UnRegisterPurchaseFailedCallback(OnPurchaseFailed);
				iAPController.UnRegisterPurchaseCancelledCallback(OnPurchaseCancelled);
				iAPController.UnRegisterPurchaseCompleteCallback(OnPurchaseComplete);
				iAPController.UnRegisterReceiptValidationFailedCallback(OnReceiptValidationFailed);
				iAPController.UnRegisterInitCompleteCallback(OnInitCompleted);
				iAPController.UnRegisterProductsReceivedCallback(OnProductListRecieved);
			}
		}
		#endregion
	}
}
