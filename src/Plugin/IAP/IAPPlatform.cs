/*
 * Runs an in-app purchase flow as a state machine over InitializationState. Init schedules a
 * billing-supported callback. That callback reports to IAPController and calls RequestProductList,
 * whose inventory result reaches queryInventorySucceededEvent and moves the state to
 * INITIALIZED_WITH_PRODUCTS. Purchase works only in that state: DoPurchase produces a purchase
 * that goes through purchaseSucceededEvent to OnPurchaseSuccess, which passes a receipt to
 * IAPController.ValidateAndConsume, while failures, cancels and deferrals go back to the
 * controller. The isProcessingPurchase flag, the queue of purchases that arrive during init and
 * the stored SKU list are shared across these steps, and the price helpers read that SKU list.
 */
using System;
using System.Collections.Generic;
using Princess.Plugin;
using Princess.Plugin.IAP;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Princess.Game.Server.Veltanor;
using Prime31;
using System.Threading;


namespace Princess.Plugin.IAP
{

    /// <summary>
    /// The default implementations here produce simulated results on timers, and the virtual hooks
    /// (Init, DoPurchase, Consume, SendRequestFromProductIDs and the event handlers) let a subclass
    /// put a real store behind the same flow.
    /// </summary>
    public class IAPPlatform
    {
        #region API

        public IAPPlatform()
        {
            // Starting at UNINITIALIZED lets the first Init get past its guard of INITIALIZING or
            // later.
            initializationState = InitializationState.UNINITIALIZED;
        }

        #region Events

        /** Signature for the hande that gets called when a purchase fails to be consumed. */
        public delegate void ConsumeFailedHandler(string error);
        /// <summary>
        /// Raised through DoConsumeFailed, which checks for subscribers before invoking.
        /// </summary>
        public event ConsumeFailedHandler OnConsumeFailed;

        /** Signature for the hande that gets called when a purchase is consumed. */
        public delegate void ConsumeSucceededHandler();
        public event ConsumeSucceededHandler OnConsumeSucceeded;

        #endregion Events

        #region Properties

        /// <summary>
        /// Purchase sets this to true. Success, failure, cancel, deferral, billing-not-supported
        /// and an app pause set it back to false. While it is true, any further Purchase call is
        /// rejected.
        /// </summary>
        public bool isProcessingPurchase { get; protected set; }
        public bool isTestEnvironment {
            // True in the editor or in any dev or QA config. It gates the simulated initialization
            // errors that are read from IAPController.simulatedInitializationError.
            get { return Application.isEditor || Game.Config.GameConfig.IsDevEnvironment || Game.Config.GameConfig.IsQaEnvironment || Game.Config.GameConfig.IsQa2Environment; }
        }

        /// <summary>
        /// The code compares this value with &gt;= and &lt;, so it depends on the enum's
        /// declaration order: INITIALIZING and every later value count as started, and product
        /// retrieval needs INITIALIZED_NEEDS_TO_GET_PRODUCTS or later.
        /// </summary>
        public InitializationState initializationState { get; protected set; }
        /// <summary>
        /// OnPurchaseFailed reads this to buy the same product again after a null-result error.
        /// </summary>
        protected string lastPurchaseItemID { get; private set; }

        #endregion Properties

        #region Public

        #region Init And Shutdown

        /// <summary>
        /// This name is compared with InAppPurchaseItem.StoreName in ProductListToGoogleJson, so
        /// only items tagged with it become SKUs.
        /// </summary>
        public virtual string GetStoreName()
        {
            return "google_play";
        }

        /**
         * Custom implementation of the IAP initialization.  Sends BillingSupportedEvent when
         * billing has been successfully initialized.
         */
        public virtual void Init(string androidBase64Key = "")
        {
            // This runs before the state guard, so every call subscribes OnAppPause, including
            // calls that then return early. Shutdown removes one subscription.
            Service.Get<ICore>().AppPause += OnAppPause;
            // This class has no real store, so it always runs simulated. That turns on the
            // simulated branches in ConsumeWithSimulatedDelay and RequestProductList.
            useSimulatedMode = true;
            // An init that is in progress or finished is not started again. The failure handlers
            // reset the state to UNINITIALIZED, which allows a retry.
            if (initializationState >= InitializationState.INITIALIZING)
            {
                return;
            }

            this.initializationState = InitializationState.INITIALIZING;

            // initialize fail for unit testing
            if (this.isTestEnvironment && Service.Get<IAPController>().simulatedInitializationError == SimulatedInitializationError.BILLING_NOT_SUPPORTED)
            {
                // After the delay this reports failure, which resets the state, calls Shutdown and
                // tells the controller.
                Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_INIT_DELAY, () => this.billingNotSupportedEvent(SIMULATED_BILLING_NOT_SUPPORTED_MESSAGE));
                return;
            }

            // initialize successful for unit testing
            Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_INIT_DELAY, this.billingSupportedEvent);
        }

        /**
         * Custom implementation of the IAP Shutdown.
         */
        public virtual void Shutdown()
        {
            // This unsubscribes only when an ICore service is registered, so Shutdown can run
            // after that service has been cleared.
            if(Service.IsSet<ICore>())
            {
                Service.Get<ICore>().AppPause -= OnAppPause;
            }
        }
        #endregion Init And Shutdown

        #region Purchase

        /** 
         * Makes a purchase of the productId.
         * @param productId The productId of the item to purchase.
         */
        public void Purchase(string productId, Action onPurchaseWillSubmit)
        {
            // The checks run in order: initialized with products, a known product, no purchase in
            // flight, no deferred purchase waiting. Each rejection goes through OnPurchaseFailed,
            // which clears isProcessingPurchase and notifies the controller.
            if (this.initializationState != InitializationState.INITIALIZED_WITH_PRODUCTS)
            {
                OnPurchaseFailed(productId, "IAP not initialized with products");
                return;
            }

            if (!this.productIDs.Contains(productId))
            {
                OnPurchaseFailed(productId, "Requested product ID '" + productId + "' is not a valid product id");
                return;
            }

            if (this.isProcessingPurchase) // Do not attempt another purchase while processing one.
            {
                OnPurchaseFailed(productId, "Already processing a purchase.");
                return;
            }

            // The deferred id is kept in PlayerPrefs, so a pending deferral blocks purchases even
            // after a restart. In this class only purchaseFailedEvent clears it.
            if (this.DeferredAskToBuyInternalStoreID != string.Empty)
            {
                OnPurchaseFailed(productId, "Waiting for response for a deferred purchase.");
                return;
            }

            // Waiting for async confirm purchase response

            this.isProcessingPurchase = true;
            // The callback runs after the busy flag is set and before the store request is made.
            if(onPurchaseWillSubmit != null)
                onPurchaseWillSubmit();

            // This is stored before DoPurchase so that a null-result retry knows which product to
            // buy again.
            this.lastPurchaseItemID = productId;

            DoPurchase(productId);
        }

        /// <summary>
        /// Builds a simulated purchase in the Purchased state, so OnPurchaseSuccess takes the
        /// validate-and-consume path. It then delivers the purchase after SIMULATED_BILLING_DELAY
        /// through purchaseSucceededEvent, the same entry point a store callback would use.
        /// </summary>
        protected virtual void DoPurchase(string productId)
        {
            // send a simulated purchase response
            Dictionary<string, object> purchaseData = new Dictionary<string, object>();
            purchaseData["packageName"] = "com.cytera.fairytales";
            purchaseData["orderId"] = "12999763169054705758.1371079406387615";
            purchaseData["productId"] = productId;
            purchaseData["type"] = "type";
            // The signature below also appends server time, so simulated signatures change over
            // time.
            purchaseData["purchaseTime"] = Service.Get<IServerAPI>().ServerTime;
            purchaseData["purchaseState"] = PurchaseState.Purchased.ToString();
            purchaseData["purchaseToken"] = "rojeslcdyyiapnqcynkjyyjh";
            purchaseData["signature"] = "signature" + Service.Get<IServerAPI>().ServerTime;
            purchaseData["originalJson"] = "originalJson";
            GooglePurchase purchase = new GooglePurchase(purchaseData);
            // The timed-event handle is kept so that OnAppPause can cancel a simulated purchase
            // that has not been delivered yet.
            this.simulatedDelayedBillingEvent = Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_BILLING_DELAY, () => this.purchaseSucceededEvent(purchase));
        }

        /// <summary>
        /// Does something only in simulated mode. It blocks the caller briefly, then raises
        /// OnConsumeSucceeded synchronously, so subscribers run before this method returns.
        /// </summary>
        protected void ConsumeWithSimulatedDelay(string consumeId)
        {
            if(!useSimulatedMode)
                return;

            if (this.isConsuming)
                this.OnPurchaseFailed(consumeId, "Only one IAP consume call may be processed at a time");

            this.isConsuming = true;
            // The event is created signalled and then reset, so WaitOne(1) times out and the
            // current thread waits about one millisecond.
            ManualResetEvent evt = new ManualResetEvent(true);
            evt.Reset();
            bool isSignalled = evt.WaitOne(1); // wait 1 millisecond
            this.isConsuming = false;

            if (this.OnConsumeSucceeded != null)
                this.OnConsumeSucceeded();    
        }

        /**
         * Tell the IAP server to consume the purchase.   
         * Can't consume a purchase while a billing or cross promo purchase flow is in progress because the server
         * will subsequently call restore purchase    
         * 
         * @param consumeId store id of the product to be consume
         */
        public virtual void Consume(string consumeId)
        {
            // The base class always consumes through the simulated path. Subclasses replace this
            // with a real store call.
            ConsumeWithSimulatedDelay(consumeId);
        }
        #endregion Purchase

        /**
         * Add a Product to the list of products.
         */
        public void AddProduct(string productId)
        {
            // Duplicates are ignored, so productIDs holds each id at most once.
            if (this.productIDs.Contains(productId))
                return;

            this.productIDs.Add(productId);
        }

        public void RestorePurchases()
        {
        }

        #endregion // Public

        #region Protected
        
        /**
         * Request the product list.
         */
        protected void RequestProductList()
        {
            // billingSupportedEvent sets the state to INITIALIZED_NEEDS_TO_GET_PRODUCTS just
            // before it calls this method, which satisfies this check.
            if (this.initializationState < InitializationState.INITIALIZED_NEEDS_TO_GET_PRODUCTS)
            {
                Log.Error("Attempting to retrieve store items when not initialized");
                return;
            }

            // The state is set before the checks below, and each failure path after this resets it
            // to UNINITIALIZED.
            this.initializationState = InitializationState.RETRIEVING_PRODUCTS;

            // productIDs starts as an empty list at its declaration, so this branch runs only if
            // it has been set to null since.
            if(productIDs == null)
            {
                string error = "No product IDs defined in IAPPlatform";
                Log.Error(error);
                this.queryInventoryFailedEvent(error);                
                return;
            }

            // Empty lists make queryInventorySucceededEvent report NO_PRODUCTS_RECIEVED_MESSAGE
            // and reset the state, which simulates a store that returns no products.
            if (this.isTestEnvironment && Service.Get<IAPController>().simulatedInitializationError == SimulatedInitializationError.GET_PRODUCTS_EMPTY)
            {
                queryInventorySucceededEvent(new List<GooglePurchase>(), new List<GoogleSkuInfo>());
                return;
            }

            // In simulated mode the request waits SIMULATED_GET_PRODUCTS_DELAY. Otherwise it is
            // sent at once.
            if(this.useSimulatedMode)
                Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_GET_PRODUCTS_DELAY, SendRequestFromProductIDs);
            else
                SendRequestFromProductIDs();
        }

        /**
         * Indepent of the method to request the product list, we now call a standard method to send the
         * actual product list request.
         */
        protected virtual void SendRequestFromProductIDs()
        {
            // The base builds the inventory JSON locally and parses it back, so simulated data
            // takes the same parsing path as a store response.
            string json = ProductListToGoogleJson();
            this.queryInventorySucceeded(json);

        }

        /// <summary>
        /// For each tracked id, this scans every InAppPurchaseItem.IapItems entry and makes one SKU
        /// dictionary per item whose ProductID and StoreName match. Ids with no matching item give
        /// no SKU. For example, ids {"a","b"} with only "a" listed for this store give one SKU, and
        /// if nothing matches, init later fails with an empty product list.
        /// </summary>
        protected string ProductListToGoogleJson()
        {
            List<Dictionary<string, object>> skuList = new List<Dictionary<string, object>>();

            foreach (string key in productIDs)
            {
                IEnumerable<InAppPurchaseItem> items = InAppPurchaseItem.IapItems;
                foreach (InAppPurchaseItem item in items)
                {
                    if (item.ProductID == key && item.StoreName == GetStoreName())
                    {
                        Dictionary<string, object> skuDict = new Dictionary<string, object>();
                        skuDict.Add("productId", key);

                        if (item.Title != null)
                            skuDict.Add("title", item.Title);

                        if (item.Description != null)
                            skuDict.Add("description", item.Description);

                        if (item.Price != null)
                            skuDict.Add("price", item.Price);

                        skuDict.Add("type", string.Empty);
                        // The currency is always "USD" here, so GetCountryCode gives "US" for
                        // simulated products.
                        skuDict.Add("price_currency_code", "USD");

                        skuList.Add(skuDict);
                    }
                }
            }

            Dictionary<string, object> resultsDict = new Dictionary<string,object>();
            resultsDict.Add("skus", skuList);
            // The purchases array is always empty, so simulated inventory restores no earlier
            // purchases.
            resultsDict.Add("purchases", new List<GooglePurchase>());

            string json = resultsDict.toJson();
            return json;
        }

        /**
         * Event that is called when the inventory query (product request from the market)
         * is successful.
         */
        public void queryInventorySucceeded(string json)
        {
            var skus = json.dictionaryFromJson();
            // Reads the "purchases" and "skus" arrays of the inventory JSON and converts them with
            // the GooglePurchase and GoogleSkuInfo list helpers before running the shared success
            // handler.
            queryInventorySucceededEvent(GooglePurchase.fromList(skus["purchases"] as List<object> ), GoogleSkuInfo.fromList(skus["skus"] as List<object> ) );

        }

        #endregion Protected

        #region Event Handling
        /**
        * Event handler that is fired when billing is supported
        */
        protected virtual void billingSupportedEvent()
        {
            // Once the state is set, a controller that calls back into this instance sees billing
            // as ready.
            initializationState = InitializationState.INITIALIZED_NEEDS_TO_GET_PRODUCTS;

            IAPController controller = Service.Get<IAPController>();
            if (controller != null)
            {
                // An instance that is not the controller's current platform stops here and does
                // not request products.
                if(controller.iapPlatform != this)
                    return;

                controller.OnInitialized(true, string.Empty);

            }
            else
            {
                Log.Error("billingSupportedEvent called with null controller");
            }

            // we want unit tests to be able to get a false response after initializing so we can't do it before setting state above
            if (this.isTestEnvironment && Service.Get<IAPController>().simulatedInitializationError == SimulatedInitializationError.GET_PRODUCTS_FAILED)
            {
                Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_GET_PRODUCTS_DELAY, () => this.queryInventoryFailedEvent(SIMULATED_GET_PRODUCTS_FAILED_MESSAGE));
                return;
            }

            RequestProductList();
        }

        /**
         * Event handler that is fired when billing is not supported
         */
        protected virtual void billingNotSupportedEvent(string error)
        {
            // Resetting to UNINITIALIZED lets Init run again. Shutdown removes the app-pause
            // subscription.
            initializationState = InitializationState.UNINITIALIZED;
            Shutdown();

            IAPController controller = Service.Get<IAPController>();
            if (controller != null)
                controller.OnInitialized(false, error);
            else
                Log.Error("billingNotSupportedEvent called with null controller");
        }

        /// <summary>
        /// OnPurchaseFailed looks for this text in the error to decide on its single automatic
        /// retry.
        /// </summary>
        public const string NULL_RESULT_STRING     = "Null data in IAB result";
        public const string SIMULATED_BILLING_NOT_SUPPORTED_MESSAGE = "Simulated BILLING_NOT_SUPPORTED error";
        public const string SIMULATED_GET_PRODUCTS_FAILED_MESSAGE   = "Simulated GET_PRODUCTS_FAILED error";

        public const string NO_PRODUCTS_RECIEVED_MESSAGE = "Null or empty product list";


        /**
         * Handler event for queryInventorySucceeded
         */
        protected void queryInventorySucceededEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
        {
            // The state is set before the purchase loops below because OnPurchaseSuccess queues,
            // rather than processes, any purchase that arrives before INITIALIZED_WITH_PRODUCTS.
            // Each early return resets it.
            initializationState = InitializationState.INITIALIZED_WITH_PRODUCTS;

            IAPController controller = Service.Get<IAPController>();
            if (controller == null)
            {
                initializationState = InitializationState.UNINITIALIZED;
                Log.Error("No IAP controller");
                return;
            }

            if (controller.iapPlatform != this)
               return;

            if (purchases == null)
            {
                initializationState = InitializationState.UNINITIALIZED;
                controller.OnProductsListReceived(false, "Null purchase list");
                return;
            }

            if (skus == null || skus.Count <= 0)
            {
                initializationState = InitializationState.UNINITIALIZED;
                controller.OnProductsListReceived(false, NO_PRODUCTS_RECIEVED_MESSAGE);
                return;
            }

            Prime31.Utils.logObject(purchases);
            Prime31.Utils.logObject(skus);

            // The SKUs are stored before validation, so entries with null or bad prices stay in
            // the list that the price helpers search. The checks below only log.
            googleSkus = skus;

            // validate skus before processing purchases, just in case a purchase is of a non-existent or disabled product 
            foreach (GoogleSkuInfo skuInfo in skus)
            {
                if (skuInfo == null)
                {
                    Log.Error("queryInventorySucceededEvent received a null GoogleSkuInfo in the skus list.   If this is a normal and frequent occurance, the null entries should be removed from the list.");
                    continue;
                }

                if (string.IsNullOrEmpty(skuInfo.price))
                {
                    Log.Error("queryInventorySucceededEvent received a GoogleSkuInfo with a NULL or empty price.  productId={0}, currencyCode={1}", skuInfo.productId, skuInfo.priceCurrencyCode);
                    continue;
                }

                float price = 0;
                // If TryParse fails, price stays 0, so an unparsable price also logs the
                // zero-price error. For example, "$0.99" is stripped to "0.99", parses to 0.99 and
                // logs nothing.
                float.TryParse(RemoveCurrencySymbolsFromPrice(skuInfo.price), out price);

                if (price == 0)
                    Log.Error(string.Format("queryInventorySucceededEvent received a GoogleSkuInfo with a zero price.  productId={0}  price={1} ", skuInfo.productId, skuInfo.price));
            }

            // The state is now INITIALIZED_WITH_PRODUCTS, so each restored purchase goes straight
            // to validation.
            foreach (GooglePurchase purchase in purchases)
                OnPurchaseSuccess(purchase);

            // These purchases were queued by OnPurchaseSuccess while init was incomplete. Only
            // those in the Purchased state are replayed, and the Clear below drops the rest.
            foreach (GooglePurchase purchase in purchasesArrivingDuringInit)
            {
                if (purchase.purchaseState == PurchaseState.Purchased)
                    OnPurchaseSuccess(purchase);
            }

            purchasesArrivingDuringInit.Clear();

            // The controller hears of success only after every restored and queued purchase has
            // been dispatched.
            controller.OnProductsListReceived(true, string.Empty);
        }

        /**
         * Internal event that is fired when querying for the inventory fails.
         */
        protected virtual void queryInventoryFailedEvent(string error)
        {
            initializationState = InitializationState.UNINITIALIZED;
            Shutdown();

            IAPController controller = Service.Get<IAPController>();
            if (controller != null)
                controller.OnProductsListReceived(false, error);
            else
                Log.Error("queryInventoryFailedEvent called with null controller");
        }

        /// <summary>
        /// Builds the receipt JSON with the purchase's originalJson as signedData and its
        /// signature, and OnPurchaseSuccess passes it to IAPController.ValidateAndConsume.
        /// </summary>
        public static string VeltanorReceiptFormat(GooglePurchase purchase)
        {
            Serializer s = Serializer.Start();
            s.AddString("signedData", purchase.originalJson);
            s.AddString("signature", purchase.signature);
            s.End();
            string json = s.ToString();    
            return json;
        }

        /**
         * Event called when purchaseProduct is successfull.   This event is also fired whenever the app starts with any
         * previously purchased items that have not yet been consumed.    
         * 
         * @param purchase  the purchased item
         */
        protected virtual void purchaseSucceededEvent(GooglePurchase purchase)
        {
            OnPurchaseSuccess(purchase);
        }

        /**
         * Event is called  is called when purchaseProduct fails.
         */
        protected virtual void purchaseFailedEvent(string error)
        {
            // If a purchase fails, clear the waiting IAP id
            if (DeferredAskToBuyInternalStoreID != string.Empty)
            {
                // Clearing the stored id lets Purchase accept new requests again.
                DeferredAskToBuyInternalStoreID = string.Empty;
            }

            // The store failure callback gives only an error, so the item id passed on is empty.
            OnPurchaseFailed(string.Empty, error);
        }

        /**
         * Event is called when the purchase is canceled.
         */
        protected virtual void purchaseCancelled(string error)
        {
            // The error text is forwarded as the itemID argument of OnPurchaseCanceled.
            OnPurchaseCanceled(error);
        }

        protected void DoConsumeFailed(string error)
        {
            if (OnConsumeFailed != null)
                OnConsumeFailed(error);
        }

        protected void DoConsumeSucceeded()
        {
            if (OnConsumeSucceeded != null)
                OnConsumeSucceeded(); 
        }

        /**
         * Event fired after a previously purchased item is consumed.
         */
        protected virtual void consumePurchaseSucceededEvent(GooglePurchase purchase)
        {
            DoConsumeSucceeded();
        }

        /**
         * Event fired when a purchased item cannot be consumed.
         */
        protected virtual void consumePurchaseFailedEvent(string error)
        {
            DoConsumeFailed(error);
        }

        private string PurchaseToLog(GooglePurchase purchase)
        {
            return IAPController.EscapeCurlyBracketsForLog(purchase.ToString());
        }

        /** Called when on item is successfully purchased. */
        protected virtual void OnPurchaseSuccess(GooglePurchase purchase)
        {
            // Before products are loaded, the purchase is queued for queryInventorySucceededEvent
            // to replay, and isProcessingPurchase stays set.
            if (initializationState != InitializationState.INITIALIZED_WITH_PRODUCTS)
            {
                // It's too early, so async processing of the purchase should stop.
                purchasesArrivingDuringInit.Add(purchase);
                return;
            }

            isProcessingPurchase = false;
            isNullResultRetry = false;

            // Only purchases in the Purchased state are validated. Any other state is logged and
            // reported as a failure for that product.
            if(purchase.purchaseState == PurchaseState.Purchased)
                Service.Get<IAPController>().ValidateAndConsume(VeltanorReceiptFormat(purchase), purchase.productId, purchase.signature);
            else
            {
                string error = "IAPPlatform.OnPurchaseSuccess: purchase id = " + purchase.productId + " state = " + purchase.purchaseState;
                Log.Error(error);
                OnPurchaseFailed(purchase.productId, error);
            }
        }

        /** Called when on item is unsuccessfully purchased. */
        protected virtual void OnPurchaseFailed(string itemID, string error)
        {
            // The first error containing NULL_RESULT_STRING sets isNullResultRetry and buys
            // lastPurchaseItemID again. isProcessingPurchase is cleared first so that Purchase's
            // busy check passes. A second such error falls through to the controller. Success,
            // cancel, final failure and app pause clear the flag.
            if (error.Contains(NULL_RESULT_STRING) && !isNullResultRetry)
            {
                isNullResultRetry = true;   
                isProcessingPurchase = false;
                Purchase(lastPurchaseItemID, null);
                return;
            }


            isProcessingPurchase = false;
            isNullResultRetry = false;
            // Only failures that are not retried reach the controller.
            Service.Get<IAPController>().OnPurchaseFailed(itemID, error);
        }

        /** Called when a user cancels purchase of an item*/
        protected virtual void OnPurchaseCanceled(string itemID)
        {
            isProcessingPurchase = false;
            isNullResultRetry = false;
            Service.Get<IAPController>().OnPurchaseCancelled(itemID);
        }

        /** Called when billing is not supported. */
        protected virtual void OnBillingNotSupported(string itemID)
        {
            Log.Error("OnBillingNotSupported");
            isProcessingPurchase = false;
            isNullResultRetry = false;
        }
        #endregion Event Handling

#endregion // API

#region Protected // variables

        // used by Google, Amazon, Apple

        /** Contains the list of all productsIds that we are tracking. */
        protected List<string> productIDs = new List<string>();

        /// <summary>
        /// This is assigned only in queryInventorySucceededEvent, so it stays null until the first
        /// non-empty inventory arrives. The price helpers check for that.
        /// </summary>
        protected List<GoogleSkuInfo> googleSkus;

        /// <summary>
        /// Handle of the pending simulated purchase, which OnAppPause stops.
        /// </summary>
        protected TimedEvent simulatedDelayedBillingEvent;

        protected bool isNullResultRetry;
        /// <summary>
        /// The base Init sets this to true. When it is false, ConsumeWithSimulatedDelay does
        /// nothing and product requests are sent without delay.
        /// </summary>
        protected bool useSimulatedMode = false;

        private bool isConsuming = false;

        // used by Google
        private List<GooglePurchase> purchasesArrivingDuringInit = new List<GooglePurchase>();
#endregion // // Protected variables 

#region Protected // methods

#region // Lifecyle 

        /**
         * Called when our app goes to the background, or when we go back into the app.
         */
        public virtual void OnAppPause(bool paused)
        {
            // Resuming returns at once. Pausing clears the busy and retry flags, so an interrupted
            // purchase does not block later ones. It also cancels any pending simulated purchase
            // so that it is not delivered later.
            if (!paused)
                return;            

            isProcessingPurchase = false;
            isNullResultRetry = false;

            if (useSimulatedMode && this.simulatedDelayedBillingEvent != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(simulatedDelayedBillingEvent);
            }
        }
        
        #endregion

#region // Deferred

        /// <summary>
        /// This is the PlayerPrefs key under which a deferred purchase id is saved.
        /// </summary>
        private string deferredAskToBuyInternalStoreIDKey = "deferredAskToBuyInternalStoreIDKey";
        protected string DeferredAskToBuyInternalStoreID
        {
            get
            {
                // An empty string, the default, means that no deferred purchase is pending.
                return PlayerPrefs.GetString(deferredAskToBuyInternalStoreIDKey, string.Empty);
            }

            set
            {
                PlayerPrefs.SetString(deferredAskToBuyInternalStoreIDKey, value);
            }
        }

        /// <summary>
        /// Records the deferred item and releases the busy flag. It then reports a
        /// "DEFERRED_PURCHASE" failure with an empty item id, and from then on Purchase refuses
        /// requests until the stored id is cleared.
        /// </summary>
        protected void OnPurchaseDeferred(string itemID)
        {
            this.DeferredAskToBuyInternalStoreID = itemID;
            this.isProcessingPurchase = false;
            Service.Get<IAPController>().OnPurchaseFailed(string.Empty, "DEFERRED_PURCHASE");
        }

        #endregion Deferred

#region // IAPPlatform Product lists and prices

        /// <summary>
        /// Returns the store-formatted price, such as "$4.99". It returns empty when no SKUs are
        /// loaded or when the product is missing or has no price, and in those cases it logs the
        /// available ids.
        /// </summary>
        public virtual string GetFormattedPrice(string productId)
        {
            string price = string.Empty;
            if (googleSkus != null)
            {
                GoogleSkuInfo product = googleSkus.Find(item => item.productId == productId);
                if (product != null && !string.IsNullOrEmpty(product.price))
                    price = product.price;
                else
                    LogErrorListOfGoogleSkuProductIds(productId);
            }
            else
            {
                Log.Error("There are no google products setup when attempting to get the price of {0}", productId);
            }
            return price;
        }

        protected virtual void LogErrorListOfGoogleSkuProductIds(string productId)
        {
            if (googleSkus == null)
            {
                Log.Error("LogErrorListOfGoogleSkuProductIds: null skus");
                return;
            }

            string error = string.Format("Product ID {0} missing a price. List of products available: ", productId);
            // Appends each SKU's productId followed by a space, so the logged list ends with a
            // space.
            for (int i = 0; i < googleSkus.Count; i++)
                error += googleSkus[i].productId + " ";

            Log.Error(error);
        }

        /**
         * Gets the price of the given item without any currency indicator.  
         * @param productId The productId whos price you wish to retrieve
         * @return The numeric portion of the items "formatted price"   
         */
        public virtual string GetPriceWithoutCurrencySymbol(string productId)
        {
            // Each missing input returns an empty string after logging. Otherwise the stored price
            // is stripped, so "$4.99" becomes "4.99".
            if (string.IsNullOrEmpty(productId))
            {
                Log.Error("GetPriceWithoutCurrencySymbol productId is null or empty");
                return string.Empty;
            }

            if (googleSkus == null)
            {
                Log.Error("GetPriceWithoutCurrencySymbol googleSkus are null: " + productId);
                return string.Empty;
            }

            GoogleSkuInfo googleProduct = googleSkus.Find(item => item.productId == productId);

            if (googleProduct == null)
            {
                Log.Error("GetPriceWithoutCurrencySymbol productId is not in list or googleProduct is null: " + productId);
                return string.Empty;
            }

            if (googleProduct.price == null)
            {
                Log.Error("GetPriceWithoutCurrencySymbol googleProduct price is null: " + productId);
                return string.Empty;
            }

            string price = IAPPlatform.RemoveCurrencySymbolsFromPrice(googleProduct.price);
            return price;
        }

        /// <summary>
        /// Keeps only digits and '.'. For example, "1,299.00 kr" becomes "1299.00". A comma that is
        /// the last separator and is followed by one or two digits is the decimal mark, so "4,99 €"
        /// becomes "4.99".
        /// </summary>
        public static string RemoveCurrencySymbolsFromPrice(string price)
        {
            if (string.IsNullOrEmpty(price))
                return string.Empty;

            System.Text.StringBuilder strippedPrice = new System.Text.StringBuilder();

            // Take "1.234,56": the last comma is at index 5, two digits follow it, and the last
            // period is at index 1, so the comma is taken as the decimal mark.
            int lastComma = price.LastIndexOf(',');
            int fractionDigits = 0;
            // Counts the digits directly after the last comma. It stops at the end of the string
            // or at the first non-digit.
            while (lastComma >= 0 && lastComma + 1 + fractionDigits < price.Length && char.IsDigit(price[lastComma + 1 + fractionDigits]))
                fractionDigits++;
            // A comma is the decimal mark only if it comes after every period and is followed by
            // one or two digits. "1,299" has three digits after the comma, so the comma is a
            // thousands separator and the result is "1299". "12," has none, so the comma is
            // dropped.
            bool decimalComma = lastComma > price.LastIndexOf('.') && fractionDigits > 0 && fractionDigits < 3;

            for (int i = 0; i < price.Length; i++)
            {
                char c = price[i];
                // With a decimal comma, periods are thousands separators and are dropped, and only
                // the comma at lastComma becomes '.'. Any other comma and every non-digit are
                // skipped, so "1.234,56" becomes "1234.56".
                if (char.IsDigit(c) || (c == '.' && !decimalComma))
                    strippedPrice.Append(c);
                else if (decimalComma && i == lastComma)
                    strippedPrice.Append('.');
            }

            return strippedPrice.ToString();
        }

        /// <summary>
        /// Returns the SKU's currency code, or an empty string when no SKUs are loaded or the
        /// product is not found.
        /// </summary>
        public virtual string GetCurrencyString(string productId)
        {
            string currencyCode = string.Empty;
            if (googleSkus != null)
            {
                GoogleSkuInfo product = googleSkus.Find(item => item.productId == productId);

                if (product != null)
                    currencyCode = product.priceCurrencyCode;
            }
            return currencyCode;
        }

        public virtual string GetCountryCode(string productId)
        {
            string currencyCode = GetCurrencyString(productId);

            string countryCode = string.Empty;

            // Takes the first two letters of a currency code longer than two characters, so "USD"
            // gives "US". Shorter or empty codes give an empty string.
            if(!string.IsNullOrEmpty(currencyCode) && currencyCode.Length > 2 )
                countryCode = currencyCode.Substring(0,2);

            return countryCode;
        }

#endregion IAPPlatform Product lists and prices

#endregion // Protected methods
    }
}
