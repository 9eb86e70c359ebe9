using System;
using Prime31;
using UnityEngine;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Game.Server;
using Princess.Game.Server.Veltanor;
using Boomlagoon.JSON;

/** 
 * Platform dependent implementation of In-App Purchases with Google.
 */
namespace Princess.Plugin.IAP
{
	/// <summary>
	/// Google Play store, using the Prime31 plugin. In the editor, a simulated GoogleIABManager
	/// raises the same events that the real plugin would.
	/// </summary>
	public class IAPPlatformGoogle : IAPPlatform
	{
        private GoogleIAB inAppBilling;

        ///////////////////////////
        // Simulated Google IAB
        ///////////////////////////
        private static GoogleIABManager simulatedManager;

        bool hasRegisteredEventHandlers;
        
        public IAPPlatformGoogle()
            : base()
         {
        }

        #region API Overrides

        public override string GetStoreName()
        {
            return "google_play";
        }
        
        /**
         * Custom implementation of the base IAP initialization.  Sends BillingSupportedEvent when
         * billing has been successfully initialized.  Google does not have a separate event for failed initializations.
         */
        public override void Init(string androidBase64Key = "")
        {
            Log.Info("IAPPlatformGoogle.Init()");

            // Unlike the base Init, this returns before adding the AppPause handler, so repeat
            // calls do not subscribe it twice.
            if (initializationState >= InitializationState.INITIALIZING)
            {
                return;
            }

            Service.Get<ICore>().AppPause += OnAppPause;

            initializationState = InitializationState.INITIALIZING;

            // Handlers are registered before init starts, so the store's first event is not
            // missed.
            RegisterEventHandlers();

            if (inAppBilling == null)
                inAppBilling = new GoogleIAB();

            inAppBilling.enableLogging(Game.Config.GameConfig.IsDevEnvironment || Game.Config.GameConfig.IsQaEnvironment || Game.Config.GameConfig.IsQa2Environment);

            if (Application.isEditor)
                useSimulatedMode = true; 

            // initialize fail for unit testing
            if (this.isTestEnvironment && Service.Get<IAPController>().simulatedInitializationError == SimulatedInitializationError.BILLING_NOT_SUPPORTED)
            {
                // Called synchronously here, unlike the base class, which delays this event.
                billingNotSupportedEvent(SIMULATED_BILLING_NOT_SUPPORTED_MESSAGE);
                return;
            }

            if (useSimulatedMode)
            {
                Log.Warning("IAPPlatformGoogle initializing in simulated mode");
                // Goes through the manager's event, not directly, so the simulated flow uses the
                // same handlers as the real store.
                Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_INIT_DELAY, ()=>manager.billingSupported(string.Empty));

            }
            else
            {
                if (string.IsNullOrEmpty(androidBase64Key))
                {
                    PluginManager pm = Service.Get<PluginManager>();
                    // With no plugin manager, the state stays INITIALIZING and later Init calls
                    // return early.
                    if (pm == null)
                        return;

                    IAPPlugin iapPlugin = pm.GetPlugin<IAPPlugin>();
                    if (iapPlugin != null)
                        androidBase64Key = iapPlugin.Base64EncodedPublicKey;
                }

                try
                {
                    inAppBilling.init(androidBase64Key);
                }
                catch (Exception ex)
                {
                    string error = string.Format("GoogleIAB init threw an exception: {0}", ex.Message);
                    Log.Warning(error);
                    // Sent as the manager's not-supported event, so a thrown init fails the same
                    // way the store would.
                    manager.billingNotSupported(ex.Message);
                }
            }
        }

        /**
         * Google extends the base IAP Shutdown to unregister from the event handlers.
         */
        public override void Shutdown()
        {
            Log.Info("IAPPlatformGoogle.Shutdown()");
            base.Shutdown();
            UnregisterEventHandlers();

            // Setting UNINITIALIZED here lets a later Init run again, for example after a resume.
            initializationState = InitializationState.UNINITIALIZED;

            if (useSimulatedMode)
            {
            }
            else
            {
                if (inAppBilling != null)
                {
                    inAppBilling.unbindService();
                    inAppBilling = null;
                }
            }
        }

        #region Purchase
        
        /**
         * Requests the product to be purchased.
         */
        protected override void DoPurchase(string productId)
        {
            Log.Info("IAPPlatformGoogle.DoPurchase(" + productId + ")");
                
            if (useSimulatedMode) 
            {
                // send a test JSON appdata with purchase responce
                JSONObject json = new JSONObject();
                json["packageName"] = "cytera.fairytales.testbundle1";
                json["orderId"] = "12999763169054705758.1371079406387615";
                json["productId"] = productId;
                json["type"] = "type";
                // Purchase time is fixed at "0" here, while the base simulation uses server time.
                json["purchaseTime"] = "0";
                json["purchaseState"] = PurchaseState.Purchased.ToString();
                json["purchaseToken"] = "rojeslcdyyiapnqcynkjyyjh";
                json["signature"] = "signature" + Service.Get<IServerAPI>().ServerTime;
                json["originalJson"] = "originalJson";

                this.simulatedDelayedBillingEvent = Service.Get<GameEvents>().StartTimedEvent(IAPController.SIMULATED_BILLING_DELAY, () => manager.purchaseSucceeded(json.ToString()));
            }
            else
            {
                if(inAppBilling != null) 
                    inAppBilling.purchaseProduct(productId);
            }
        }
            
        /**
         * Tell Google to consume the purchase.   
         * 
         * @param productId ProductId of the product to be consume
         */
        public override void Consume(string productId)
        {
            Log.Info("IAPPlatformGoogle.Consume(" + productId + ")");
            // There is no return after this, so the real consume below still runs too. In the
            // editor inAppBilling is not null, so success is reported twice.
            if(useSimulatedMode)
            {
                ConsumeWithSimulatedDelay(productId);  
            }

            if(inAppBilling == null)
            {
                string error = "Missing inAppBilling, unable to consume: " + productId;
                Log.Error(error);
                consumePurchaseFailedEvent(error);
                return;
            }

            inAppBilling.consumeProduct(productId); 

            // fake to succeed for unit testing
            Service.Get<GameEvents>().StartTimedEvent(1, () => this.consumePurchaseSucceededEvent(null));
        }
            
        #endregion Purchase

        protected override void SendRequestFromProductIDs()
        {
            if (this.useSimulatedMode)
            {
                Log.Warning("IAPPlatformGoogle retrieving products in simulated mode");
                string json = ProductListToGoogleJson();
                // Uses the static simulatedManager field directly. This assumes the manager
                // property has already created it during Init.
                simulatedManager.queryInventorySucceeded(json);
            }
            else
            {
                if(inAppBilling != null) 
                    inAppBilling.queryInventory (productIDs.ToArray());
            }
        }

        #region Private // event registration methods

        /// <summary>
        /// The flag makes registering happen only once. The events are static, so a second
        /// subscription would deliver each store event twice.
        /// </summary>
        protected void RegisterEventHandlers()
        {
            if (hasRegisteredEventHandlers)
                return;
            
            hasRegisteredEventHandlers = true;
            
            // Listens for when the billing package is initialized and ready
            GoogleIABManager.billingSupportedEvent += billingSupportedEvent;
            
            // Listens for when the billing package fails to initialize
            GoogleIABManager.billingNotSupportedEvent += billingNotSupportedEvent;
            
            // Listens for the response from the query inventory method
            GoogleIABManager.queryInventorySucceededEvent += queryInventorySucceededEvent;
            
            // Listens for when the attempt to query inventory fails
            GoogleIABManager.queryInventoryFailedEvent += queryInventoryFailedEvent;
            
            // Listens for when a purchase succeeds
            GoogleIABManager.purchaseSucceededEvent += purchaseSucceededEvent;
            
            // Listens for when a purchase fails
            GoogleIABManager.purchaseFailedEvent += purchaseFailedEvent;

            // Listens for the response from the consume request
            GoogleIABManager.consumePurchaseSucceededEvent += consumePurchaseSucceededEvent;
            
            // Listens for when the consume product request fails
            GoogleIABManager.consumePurchaseFailedEvent += consumePurchaseFailedEvent;
        }
        
        protected void UnregisterEventHandlers()
        {
            if (!hasRegisteredEventHandlers)
                return;
            
            hasRegisteredEventHandlers = false;
            
            // Unregisters for when the billing package is initialized and ready
            GoogleIABManager.billingSupportedEvent -= billingSupportedEvent;
            
            // Unregisters for when the billing package fails to initialize
            GoogleIABManager.billingNotSupportedEvent -= billingNotSupportedEvent;
            
            // Unregisters for the response from the query inventory method
            GoogleIABManager.queryInventorySucceededEvent -= queryInventorySucceededEvent;
            
            // Unregisters for when the attempt to query inventory fails
            GoogleIABManager.queryInventoryFailedEvent -= queryInventoryFailedEvent;
            
            // Unregisters for when a purchase succeeds
            GoogleIABManager.purchaseSucceededEvent -= purchaseSucceededEvent;
            
            // Unregisters for when a purchase fails
            GoogleIABManager.purchaseFailedEvent -= purchaseFailedEvent;
            
            // Unregisters for the response from the consume request
            GoogleIABManager.consumePurchaseSucceededEvent -= consumePurchaseSucceededEvent;
            
            // Unregisters for when the consume product request fails
            GoogleIABManager.consumePurchaseFailedEvent -= consumePurchaseFailedEvent;
        }
        #endregion
        #endregion
       
        #region Private Methods
        /**
         * Called when our app goes to the background, or when we go back into the app.
         */
        public override void OnAppPause(bool paused)
        {
            // On resume, the billing service is torn down and started again. This reloads products
            // and brings in purchases made while away. The base handler then ignores the resume.
            if(!paused)
            { 
                this.Shutdown();
                this.Init(string.Empty);
            }

            base.OnAppPause(paused);
        }

        private static GoogleIABManager manager
        {
            get
            {
                // In the editor a standalone manager object is created once and reused. Outside
                // the editor the Prime31 manager object's first child is used.
                if (Application.isEditor)
                {
                    if (simulatedManager == null)
                    {
                        GameObject simManager = new GameObject("SimulatedManager");
                        simulatedManager = simManager.AddComponent<GoogleIABManager>();
                    }

                    return simulatedManager;
                }
                else
                {
                    GameObject managerObject = Prime31.AbstractManager.getPrime31ManagerGameObject();

                    if(managerObject)
                    {
                        // If object was just destroyed, it's going to think it's null/destroyed, 
                        // because garbage collection is deferred. Recreate.
                        if(managerObject.transform.childCount == 0)
                            Prime31.AbstractManager.initialize(typeof(GoogleIABManager));

                        GameObject obj = managerObject.transform.GetChild(0).gameObject;
                        if(obj)
                        {
                            return obj.GetComponent<GoogleIABManager>();
                        }

                    }
                }
                Log.Error("Unable to find Prime31 GoogleIABManager");
                return null;
            }
        }
        #endregion
    }
}
