using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.BILogging;
using Princess.Game.Events;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Plugin.IAP;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Welcome Package screen is the first screen the player will see if they never bought
    /// an item in the IAP catalog. The screen shows a currency bundle to purchase
    /// at a fixed price. If they click the cancel button in the first screen they will have
    /// a second screen displayed that shows a "last chance" offer for the same bundle.
    /// After the initial purchase flow the screen is marked as seen and will never show again.
    /// </summary>
    public class WelcomePackageScreen : TransactionScreen
    {

        #region Constants
        private const string PREFAB_PATH = "UI/Prefab/inAppPurchase/ui_welcome_package";

        // Screen 1
        private const string SOFT_AMOUNT_TEXT = "coin_amount_text";
        private const string LAST_CHANCE_SOFT_AMOUNT_TEXT = "last_chance_coin_amount_text";
        private const string HARD_AMOUNT_TEXT = "diamond_amount_text";
        private const string LAST_CHANCE_HARD_AMOUNT_TEXT = "last_chance_diamond_amount_text";
        private const string COST_TEXT = "currency_cost_text";
        private const string LAST_CHANCE_COST_TEXT = "last_chance_currency_cost_text";
        private const string CANCEL_BUTTON = "cancel_button";
        private const string BUY_BUTTON = "buy_button";
        private const string LAST_CHANCE_BUY_BUTTON = "last_chance_buy_button";
        private const string LAST_CHANCE_CONTAINER = "last_chance_container";

        // Screen 2
        private const string PURCHASE_ANIMATION_CONTAINER = "purchase_animation_container";
        private const string WELCOME_PACKAGE_CONTAINER = "welcome_package_container";
        // The reward icon for the currency bundle so it can be deactivated when the animation plays
        private const string PURCHASED_ICON = "purchased_icon";

        // Keys in table of contents csv pointing to welcome package item
        private const string GOOGLE_WELCOME_CONSTANT_UID = "WELCOME_PACKAGE_GOOGLE_PRODUCT_ID"; // For Google Play
        private const string IOS_WELCOME_CONSTANT_UID = "WELCOME_PACKAGE_IOS_PRODUCT_ID"; // For iTunes
        #endregion

        #region Data
        // welcome package item found at GOOGLE_WELCOME_CONSTANT_UID or IOS_WELCOME_CONSTANT_UID
        private InAppPurchaseItem welcomePackageIapItem;
        private GameObject lastChanceContainer = null; // screen 1 of welcome package screen 
        private GameObject welcomePackageContainer; // Screen 2 of welcome package screen

        /// <summary>
        /// If the player completes a purchase set to true so we can set the
        /// welcome_package_seen flag in PlayerData.
        /// </summary>
        bool setScreenSeen = false;
        #endregion Data


        public WelcomePackageScreen() : base(PREFAB_PATH)
        {
        }


        #region BaseScreen implementation
        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get
            {
                return global::Princess.Game.UX.ScreenQueueOrder.WELCOME_PACKAGE_SCREEN;
            }
        }

        public override bool IsAlertScreen
        {
            get { return true; }
        }

        public override string ScreenTypeName { get { return "WelcomePackageScreen"; } }

        #endregion BaseScreen implementation

        #region BILogging
        protected override string SoftCurrencyBiType { get { return "welcome_currency_pack_soft"; } }

        protected override string HardCurrencyBiType { get { return "welcome_currency_pack_hard"; } }
        #endregion BILogging

        /// <summary>
        /// Every failure path below closes with a non-null result and a false setScreenSeen, so the
        /// offer is not marked seen and can appear again.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            GameData gameData = Service.Get<GameData>();
            if(gameData == null)
            {
                // No catalog, so abort.
                setScreenSeen = false;
                Log.Error("No game data in Welcome Package Screen");
                this.Close(true);
                return;
            }

            ConstantItem welcomePackageConstant;
            string welcomePackageConstantUid;

            // Only the Google constant is ever looked up here. IOS_WELCOME_CONSTANT_UID is not
            // read by this code.
            welcomePackageConstantUid = GOOGLE_WELCOME_CONSTANT_UID;

            if (!gameData.TryGetItem<ConstantItem>(welcomePackageConstantUid, out welcomePackageConstant))
            {
                setScreenSeen = false;
                Log.Warning("Welcome Package Screen cannot find the welcome package constant Uid: {0}", welcomePackageConstantUid);
                this.Close(true);
                return;
            }

            // Two lookups are made in turn: the constant's Value is itself the uid of the in-app
            // purchase item.
            if(!gameData.TryGetItem<InAppPurchaseItem>(welcomePackageConstant.Value, out welcomePackageIapItem))
            {
                setScreenSeen = false;
                Log.Warning("Weclome Package Screen cannot find the In App Purchase item: {0}", welcomePackageConstant.Value);
                this.Close(true);
                return;
            }

            SetRewardFields();
            // SetCostFields may call Close itself, but this method then carries on to SetupButtons
            // and the rest on a screen that is closing.
            SetCostFields(); // Retrieves from IAP Controller
            SetupButtons();

            // The last-chance panel is hidden at load and only shown by Cancel. If it is absent,
            // Cancel closes the screen instead.
            if (TryGetElement(LAST_CHANCE_CONTAINER, out lastChanceContainer))
            {
                // Disable lastChanceContainer
                lastChanceContainer.SetActive(false);
            }

            BI bi = Service.Get<BI>();
            if(bi != null)
            {
                bi.SendPageViewAction("welcome_currency_pack1", string.Empty);
            }

            //sound for screen load
            AudioUtils.PlaySound("UI/PopUpEnter");
        }

        private void SetTextField(string textElement, string value)
        {
            Text textField;
            if (TryGetElement<Text>(textElement, out textField))
            {
                textField.text = value;
            } else
            {
                Log.Warning("Welcome Package Screen cannot find element {0}", textElement);
            }
        }

        private void SetRewardFields()
        {
            // Set the currency text fields. The reward text by convention is:
            // "400*soft,100*hard"
            int softReward = 0;
            int hardReward = 0;
            // Only the "hard" and "soft" uids are shown. Other rewards are ignored, and a repeated
            // uid keeps its last amount. A currency that is missing shows 0.
            foreach (string reward in welcomePackageIapItem.Rewards)
            {
                string itemUid;
                int amount;
                GameData.ScalarOperation operation;
                GameData.ParseReward(reward, out amount, out itemUid, out operation);
                if (itemUid == "hard")
                {
                    hardReward = amount;
                } else if (itemUid == "soft")
                {
                    softReward = amount;
                }
            }

            SetTextField(SOFT_AMOUNT_TEXT, softReward.ToString());
            SetTextField(LAST_CHANCE_SOFT_AMOUNT_TEXT, softReward.ToString());
            SetTextField(HARD_AMOUNT_TEXT, hardReward.ToString());
            SetTextField(LAST_CHANCE_HARD_AMOUNT_TEXT, hardReward.ToString());
        }

        private void SetCostFields()
        {
            string price = string.Empty;
            IAPController iapController = Service.Get<IAPController>();
            if (iapController == null)
            {
                Log.Error("Attempting to set cost fields in Welcome Package Screen, but IAPController is null");
                setScreenSeen = false;
                this.Close(true);
                return;
            }

            if(!iapController.IsInitializationComplete)
            {
                Log.Error("Attempting to set cost fields in Welcome Package Screen, but IAPController is not initialized");
                setScreenSeen = false;
                this.Close(true);
                return;
            }
            
            // Attempt to Query the price through the IAPController
            price = iapController.GetProductPrice(this.welcomePackageIapItem.ProductID);

            // No cost available
            if(string.IsNullOrEmpty(price))
            {
                Log.Error("Attempting to set cost fields in Welcome Package Screen, but the catalog price for {0} from the IAP store is empty", this.welcomePackageIapItem.ProductID);
                setScreenSeen = false;
                this.Close(true);
                return;
            }

            // Set the cost fields
            SetTextField(COST_TEXT, price);
            // The same price is shown on both panels, since the last-chance offer is for the same
            // product.
            SetTextField(LAST_CHANCE_COST_TEXT, price);
        }

        private void SetupButtons()
        {
            Button cancelButton;
            if (TryGetElement<Button>(CANCEL_BUTTON, out cancelButton))
            {
                cancelButton.onClick.AddListener(OnCancelButtonPressed);
            } else
            {
                Log.Warning("Welcome Package Screen cannot find {0}", CANCEL_BUTTON);
            }

            Button buyButton;
            if (TryGetElement<Button>(BUY_BUTTON, out buyButton))
            {
                buyButton.onClick.AddListener(() =>
                    {
                        BI bi = Service.Get<BI>();
                        if (bi != null)
                        {
                            bi.SendNavigationAction("buy", "welcome_currency_popup_1");
                        }
                        OnPurchaseButtonPressed();
                    });
            } else
            {
                Log.Warning("Welcome Package Screen cannot find {0}", BUY_BUTTON);
            }

            // The buyButton variable is reused. Both buttons buy the same product and differ only
            // in the analytics screen name.
            if (TryGetElement<Button>(LAST_CHANCE_BUY_BUTTON, out buyButton))
            {
                buyButton.onClick.AddListener(() =>
                    {
                        BI bi = Service.Get<BI>();
                        if (bi != null)
                        {
                            bi.SendNavigationAction("buy", "welcome_currency_popup_2");
                        }
                        OnPurchaseButtonPressed();
                    });
            } else
            {
                Log.Warning("Welcome Package Screen cannot find {0}", LAST_CHANCE_BUY_BUTTON);
            }
        }

        private void OnPurchaseButtonPressed()
        {
            //play sound
            AudioUtils.PlaySound("UI/Button");

            IAPController iapController = Service.Get<IAPController>();
            if (iapController == null)
                return;

            // Block touches and show a spinner while the platform makes the purchase
            ShowPurchaseInProgressOverlay();
            iapController.Purchase(welcomePackageIapItem.ProductID);
        }

        private void OnCancelButtonPressed()
        {
            // This will be sent in either case: If screen promo 2 is enabled or if the container is null in OnScreenLoaded, as the
            // screen is complete in both cases, even though only the latter will be a PageView.
            BI bi = Service.Get<BI>();
            if (bi != null)
            {
                bi.SendPageViewAction("welcome_currency_pack2", string.Empty);

                bi.SendNavigationAction("cancel", "welcome_currency_popup_1");
            }

            // lastChanceContainer is null when the element was not found at load time.
            if (lastChanceContainer != null)
            {
                lastChanceContainer.SetActive(true);
            } else
            {
                // No last chance container found, so just flag the screen as seen and close it
                Log.Warning("Welcome Package screen does not have a last chance container so it is closing instead.");
                this.Close(true);
            }
        }

        protected override void OnPurchaseComplete(string productId)
        {
            base.OnPurchaseComplete(productId);
            // Only a completed purchase marks the offer seen on the non-null Close paths.
            setScreenSeen = true;
            HidePurchaseInProgressOverlay();

            // Disable this containers
            if (lastChanceContainer != null)
            {
                lastChanceContainer.SetActive(false);
            }
            // Has to check if container exists, as in early release package, the container will not exist, but the sparkle will
            if (TryGetElement(WELCOME_PACKAGE_CONTAINER, out welcomePackageContainer))
            {
                welcomePackageContainer.SetActive(false);
            }

            // Activate the purchase container which has the animator on it
            GameObject purchaseAnimationContainer;
            if (TryGetElement(PURCHASE_ANIMATION_CONTAINER, out purchaseAnimationContainer))
            {
                Animator purchaseAnimator = purchaseAnimationContainer.GetComponent<Animator>();
                if (purchaseAnimator != null)
                {
                    purchaseAnimationContainer.SetActive(true);
                    // Play the purchased animation
                    purchaseAnimator.Play("purchasedState");
                    AudioUtils.PlaySound("UI/IAPPurchase");

                    GameEvents events = Service.Get<GameEvents>();
                    if (events != null)
                    {
                        // Launch the payout and close still when done
                        events.StartTimedEvent(Utilities.GetAnimationClipLength(purchaseAnimator, "purchasedState"), OnPurchaseAnimationComplete);
                        // The early return skips the fallback Close below, because
                        // OnPurchaseAnimationComplete closes the screen instead.
                        return;
                    }
                } 
            }
            // In the event of an error close the screen after purchasing without trying to launch payout animations.
            Close(true);
        }

        protected override void OnPurchaseCancelled(string productId)
        {
            HidePurchaseInProgressOverlay();
        }

        protected override void SendBiCurrencyEvent(IEnumerable<string> rewards, string itemUid, string biType)
        {
            // The welcome pack is logged as a single multi-currency event with quantity 1. The
            // itemUid argument is ignored.
            Service.Get<BI>().SendInAppCurrencyActionMultiple(rewards, 
                "welcome_currency_pack", 1, string.Empty, biType);
        }

        private void OnPurchaseAnimationComplete()
        {
            ScreenManager screenManager = Service.Get<ScreenManager>();
            if (screenManager != null && welcomePackageContainer != null)
            {
                // Fly uiDoobers up from the icons that were hidden the say they were purchased.
                screenManager.CreateMultipleUiDoobers(welcomePackageContainer.transform, welcomePackageIapItem.Rewards);
            }

            this.Close(true);
        }

        /// <summary>
        /// Override the BaseScreen.Close to allow us to record the fact the player closed 
        /// with the close button so we can avoid looping forever.
        /// 
        /// Call SetPlayerSeenScreen and then call base
        /// </summary>
        /// <param name="modalResult"></param>
        public override void Close(object modalResult = null)
        {
            //play sound
            AudioUtils.PlaySound("UI/Button");

            // Set a second flag for buying close that should override the first.
            if (modalResult == null)
            {
                setScreenSeen = true;
                BI bi = Service.Get<BI>();
                if (bi != null)
                {
                    bi.SendNavigationAction("cancel", "welcome_currency_popup_2");
                }
            }

            if (this.setScreenSeen)
            {
                // Record that the user has gone through this screen
                // Otherwise, in the event they have invalid receipts, then they'll see this screen everytime they run the game.
                PlayerData playerData = Service.Get<PlayerData>();
                if (playerData != null)
                {
                    // The seen flag is stored as the scalar 1 under "welcome_package_seen".
                    playerData.SetScalar("welcome_package_seen", 1);
                }
            }
            base.Close(modalResult);
        }
    }
}
