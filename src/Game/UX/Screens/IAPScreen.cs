/*
 * Runs the in-app purchase store screen: a mini HUD of the hard and soft balances, hard, soft and
 * entity tabs, an optional rewarded-video button, and a grid of offers built from
 * InAppPurchaseItem.IapItems. OnScreenLoaded wires the static parts, and the grid is built later
 * in OnIapInitialized, once the IAP layer reports ready. Clicking an offer makes the nested
 * UXCurrencyItem store its icon position, reward uid and image paths on the screen through
 * SetPurchaseItem, show the blocking overlay and start the store purchase. On completion those
 * stored fields drive a chain: the icon tweens to centre, an animator clip plays, an entity reward
 * goes to placement, and the container flies to the HUD before Close(true).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.UX.Elements.Container;
using Princess.Plugin.IAP;
using Princess.Plugin.MoPub;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens {
    public class IAPScreen : TransactionScreen {
        private const string PREFAB_PATH = "UI/Prefab/inAppPurchase/ui_in_app_purchase";
        private const string HARD_TAB = "hard_currency_tab";
        private const string HARD_TAB_SELECTED = "hard_currency_selected";
        private const string HARD_TAB_ICON = "hard_currency_icon";
        private const string HARD_TAB_TEXT = "hard_currency_text";
        private const string SOFT_TAB = "soft_currency_tab";
        private const string SOFT_TAB_SELECTED = "soft_currency_selected";
        private const string SOFT_TAB_ICON = "soft_currency_icon";
        private const string SOFT_TAB_TEXT = "soft_currency_text";
        private const string ENTITY_TAB = "entity_tab";
        private const string ENTITY_TAB_SELECTED = "entity_selected";
        private const string HUD_HARD_ICON = "hud_hard_currency_icon";
        private const string HUD_HARD_TEXT = "hud_hard_currency_text";
        private const string HUD_SOFT_ICON = "hud_soft_currency_icon";
        private const string HUD_SOFT_TEXT = "hud_soft_currency_text";
        private const string CURRENCY_GRID = "currency_grid";
        private const string FREE_CURRENCY_BUTTON = "free_currency_button";
        private const string FREE_CURRENCY_TEXT = "free_currency_text";
        private const string PURCHASED_CONTAINER = "purchased_container";
        private const string PURCHASED_ICON = "purchased_icon";
        private const string PURCHASED_ANIMATOR = "animation_container";
        private const string BONUS_PURCHASED_ICON = "purchased_bonus_icon";
        private const string PURCHASE_IN_PROGRESS_OVERLAY = "purchase_block";
        private const string CANCEL_IN_PROGRESS_BUTTON = "cancel_purchase2";
        private const string CANCEL_DEFERRED_BUTTON = "cancel_purchase";
        private const string CANCEL_OK_BUTTON = "ok_button";
        private const string TAB_SELECT_ANIMATOR = "in_app_container";

        private PlayerScalarItem hardCurrency;
        private PlayerScalarItem softCurrency;

        private ItemContainer currencyGrid;

        private GameObject softTabSelected;
        private GameObject hardTabSelected;
        private GameObject entityTabSelected;
        private Button softTabButton;
        private Button hardTabButton;
        private Button entityTabButton;

        private Vector3 sourceImagePosition = Vector3.zero;
        private GameObject purchasedContainer;
        private Image purchasedIcon;
        private Image bonusPurchasedIcon;
        private AwesomeTweenVector3 purchasedIconTweener;
        private Animator purchasedAnimator;
        private Animator TabPressedAnimator;
        private AwesomeTweenVector3 purchasedTweener;

        private Princess.Utils.AudioManager audioManager;

        private SaleModule saleModule;
        private InAppPurchaseItem.IAPType selectedType = InAppPurchaseItem.IAPType.Hard;

        private string purchasedCurrencyUid;
        private string sourceImagePath;
        private string bonusImagePath;
        private UXCurrencyItem purchasedUXItem;

        /// <summary>
        /// selectedType picks the tab shown first. A visit event is logged with the button that
        /// opened the screen, and opening from "quest_guidance" marks the IAP controller as a
        /// guided purchase; Close clears that flag again.
        /// </summary>
        public IAPScreen(InAppPurchaseItem.IAPType selectedType, string buttonPressed) : base(PREFAB_PATH)
		{
            this.selectedType = selectedType;
            Service.Get<BI>().SendInAppPurchasePageVisitAction(buttonPressed);
            if(buttonPressed == "quest_guidance")
            {
                IAPController IAPCon = Utils.Service.Get<IAPController>();
                if( IAPCon != null )
                {
                    IAPCon.GuidedPurchase = true;
                }
            }
		}

        protected override DepthLayer Layer {
            get { return DepthLayer.WINDOW; }
        }

        public override string ScreenTypeName {
            get { return "IAPScreen"; }
        }

        protected override bool BlockCloseDuringTutorial {
            get { return false; }
        }

        /// <summary>
        /// The HUD is hidden while the store is open. The modal-result handler shows it again only
        /// for a null or false result, as after a cancel or the free-video button. A true result
        /// comes from the finished purchase chain, where PurchasedTweenComplete has already decided
        /// whether to show the HUD.
        /// </summary>
        public override void Load() {
            var hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if( hud != null ) {
                hud.PlayHideAnimation();
            }
            OnModalResult += (result, cookie) => { 
                if ( hud != null ) {
                    if( result == null || (bool)result == false ){
                        hud.PlayShowAnimation();
                    }
                }
            };
            base.Load();
        }

        /// <summary>
        /// Order matters here. The currency items and saleModule must be fetched before
        /// SetupMiniHUD and SetupTabs read them, and SetupTabs hides the entity tab from
        /// saleModule's state.
        /// </summary>
        protected override void OnScreenLoaded() {
            this.WillPlayCloseButtonClick = true;

            var gameData = Service.Get<GameData>();
            hardCurrency = gameData.GetItem<PlayerScalarItem>("hard");
            softCurrency = gameData.GetItem<PlayerScalarItem>("soft");

            GamePlayer gamePlayer = Service.Get<GamePlayer>();
            if (gamePlayer != null)
            {
                saleModule = gamePlayer.GetModule<SaleModule>();
            }

            SetupMiniHUD();
            SetupTabs();
            SetupPurchasedItems();
            SetupFreeCurrency();

            base.OnScreenLoaded();
        }

        /// <summary>
        /// The grid is built and filled here, after IAP initialisation, so each item's price text
        /// comes from IAPController.GetProductPrice at that point. The AppPause subscription made
        /// here is removed in Close.
        /// </summary>
        protected override void OnIapInitialized() {
            base.OnIapInitialized();

            SetupCurrencyGrid();
            LoadCurrencyGridItems();
            SelectTab();

            if (Service.IsSet<ICore>()) {
                Service.Get<ICore>().AppPause += OnAppPause;
            }

            // Until this runs audioManager is null, and every sound call on this screen checks for
            // that.
            audioManager = Service.Get<AudioManager>();
        }

        /// <summary>
        /// Without PlayerData the mini HUD keeps whatever the prefab shows. The balance texts are
        /// filled once here and are not refreshed while the screen is open.
        /// </summary>
        private void SetupMiniHUD() {
            var playerData = Service.Get<PlayerData>();
            if( playerData == null ) {
                return;
            }

            var iconHard = GetElement<Image>(HUD_HARD_ICON);
            LoadIcon(iconHard, "UI/Textures/Icons/" + hardCurrency.Icon);
            
            var textHard = GetElement<Text>(HUD_HARD_TEXT);
            textHard.text = playerData.GetScalar("hard").ToString();

            var iconSoft = GetElement<Image>(HUD_SOFT_ICON);
            LoadIcon(iconSoft, "UI/Textures/Icons/" + softCurrency.Icon);
            
            var textSoft = GetElement<Text>(HUD_SOFT_TEXT);
            textSoft.text = playerData.GetScalar("soft").ToString();
        }

        /// <summary>
        /// The hard and soft tab elements are fetched with GetElement and must exist in the prefab.
        /// The entity tab's selected marker and animator are optional and looked up with
        /// TryGetElement.
        /// </summary>
        private void SetupTabs()
        {
            //Setup Hard tabs
            Text hardTabText = GetElement<Text>(HARD_TAB_TEXT);
            hardTabText.text = hardCurrency.Title;
            Image hardTabIcon = GetElement<Image>(HARD_TAB_ICON);
            LoadIcon(hardTabIcon, "UI/Textures/Icons/" + hardCurrency.Icon);
            hardTabSelected = GetElement(HARD_TAB_SELECTED);
            hardTabButton = AddOnClickActionToButton(HARD_TAB, () => { 
                OnTabButtonClicked(InAppPurchaseItem.IAPType.Hard);
            });

            //Setup soft tabs
            Text softTabText = GetElement<Text>(SOFT_TAB_TEXT);
            softTabText.text = softCurrency.Title;
            Image softTabIcon = GetElement<Image>(SOFT_TAB_ICON);
            LoadIcon(softTabIcon, "UI/Textures/Icons/" + softCurrency.Icon);
            softTabSelected = GetElement(SOFT_TAB_SELECTED);
            softTabButton = AddOnClickActionToButton(SOFT_TAB, () => {
                OnTabButtonClicked(InAppPurchaseItem.IAPType.Soft);
            });

            //Setup Entity Tabs
            TryGetElement(ENTITY_TAB_SELECTED, out entityTabSelected);
            entityTabButton = AddOnClickActionToButton(ENTITY_TAB, () => {
                OnTabButtonClicked(InAppPurchaseItem.IAPType.Entity);
            });

            //Animations
            GameObject animatorObject;
            if (TryGetElement(TAB_SELECT_ANIMATOR, out animatorObject))
            {
                if (animatorObject != null)
                {
                    TabPressedAnimator = animatorObject.GetComponent<Animator>();
                }
            }

            //hide entity tab when the active promotion has no entity offer
            if (saleModule == null ||
                saleModule.ActiveSale == null ||
                saleModule.ActiveSale.ActivePromotion == null ||
                saleModule.ActiveSale.ActivePromotion.HasEntityPurchaseItem == false)
            {
                if (entityTabButton != null)
                {
                    entityTabButton.gameObject.SetActive(false);
                }
                if (entityTabSelected != null)
                {
                    entityTabSelected.SetActive(false);
                }
            }

        }

        /// <summary>
        /// The tab state switches at once through SelectTab. The "inAppFilterOut" clip then plays,
        /// and after its clip length a timed event runs InAppFilterChange to play "inAppFilterIn".
        /// The tab sound plays even when no animator was found, and the switch sound only when the
        /// clip is played.
        /// </summary>
        private void OnTabButtonClicked(InAppPurchaseItem.IAPType type)
        {
            if ( audioManager != null ) {
                audioManager.PlaySound("UI/IAPTab");
            }
            selectedType = type;
            SelectTab();
            if (TabPressedAnimator != null)
            {
                TabPressedAnimator.Play("inAppFilterOut");
                if (audioManager != null)
                {
                    audioManager.PlaySound("UI/MarketPlaceSwitchTab");
                }
            }
            // wait for TabPressedAnimator to finish
            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                gameEvents.StartTimedEvent(Utilities.GetAnimationClipLength(TabPressedAnimator, "inAppFilterOut"), InAppFilterChange);
            }
        }

        private void InAppFilterChange()
        {
            TabPressedAnimator.Play("inAppFilterIn");
        }

        /// <summary>
        /// The purchased container stays hidden until a purchase succeeds. Both icons are optional,
        /// while the animation container and its Animator are required for the purchasedState clip
        /// later.
        /// </summary>
        private void SetupPurchasedItems() {
            purchasedContainer = GetElement(PURCHASED_CONTAINER);
            purchasedContainer.SetActive(false);
            TryGetElement(PURCHASED_ICON, out purchasedIcon);
            TryGetElement(BONUS_PURCHASED_ICON, out bonusPurchasedIcon);
            
            GameObject animationcontainer = GetElement(PURCHASED_ANIMATOR);
            purchasedAnimator = animationcontainer.GetComponent<Animator>();
        }

        /// <summary>
        /// There are three outcomes. If the manager is missing or any eligibility check fails, the
        /// button is hidden. If the "IapStore" video unit has not been requested yet, a request is
        /// sent and the button stays hidden for now. Otherwise a trigger event is logged and the
        /// button is shown.
        /// </summary>
        private void SetupFreeCurrency() {
            Button freeButton;
            if( !TryGetElement(FREE_CURRENCY_BUTTON, out freeButton) ) {
                return;
            }

            AdManager adManager = Service.Get<AdManager>();
            if( adManager == null || !adManager.EligibleForVideoAds || !adManager.HasVideoAdViewsRemaining || !adManager.AdTypeActive("MOPUB_SHOW_IAP_ADS") 
               || !adManager.IsVideoAdUnitActive(adManager.CreateAdUnitName("IapStore")) ) {
                freeButton.gameObject.SetActive(false);
                return;
            }

            if( adManager != null && !adManager.HasVideoAdUnitBeenRequested(adManager.CreateAdUnitName("IapStore")) ) {
                adManager.RequestVideoAd(adManager.CreateAdUnitName("IapStore"));
                freeButton.gameObject.SetActive(false);
                return;
            }
            
            Service.Get<BI>().SendMoPubAdAction("rewarded_video", "iap_store", "trigger_achieved");

            freeButton.gameObject.SetActive(true);
            // Tapping the button opens the video ad screen and closes the store with false, so the
            // modal handler from Load shows the HUD again.
            freeButton.onClick.AddListener(() => { 
                if( adManager == null ) {
                    Log.Error("No ad manager found.");
                    Close(false);
                    return;
                }
                
                adManager.ShowVideoAdScreen("IapStore");
                Close(false);
            });
        }

        /// <summary>
        /// Start runs before Clear so the container is set up before it is emptied.
        /// LoadCurrencyGridItems clears it again, so this order is what counts, not the extra
        /// Clear.
        /// </summary>
        private void SetupCurrencyGrid() {
            currencyGrid = GetElement<ItemContainer>(CURRENCY_GRID); 
            currencyGrid.Start();
            currencyGrid.Clear();
        }

        /// <summary>
        /// Every item whose StoreName equals "google_play" is added, whatever its type. Tab
        /// filtering happens per item in UXCurrencyItem.ShouldShow, so switching tabs does not
        /// rebuild the grid. Clearing first keeps a second call from adding duplicates.
        /// </summary>
        private void LoadCurrencyGridItems() {
            currencyGrid.Clear();
            IEnumerable<InAppPurchaseItem> items = InAppPurchaseItem.IapItems;
            foreach(var item in items) {
				if (item.StoreName != "google_play")
				{
                    continue;
                }
                var gridItem = new UXCurrencyItem(currencyGrid, item, this);
                currencyGrid.AddItem(gridItem, false);
            }
            currencyGrid.FitContents();
        }

        /// <summary>
        /// Exactly one of the selected markers is active for the current type; the entity marker is
        /// skipped when it was not found. FitContents uses currencyGrid, so SetupCurrencyGrid must
        /// have run before this.
        /// </summary>
        private void SelectTab() {
            hardTabSelected.SetActive(selectedType == InAppPurchaseItem.IAPType.Hard);
            softTabSelected.SetActive(selectedType == InAppPurchaseItem.IAPType.Soft);
            if (entityTabSelected != null) {
                entityTabSelected.SetActive(selectedType == InAppPurchaseItem.IAPType.Entity);
            }
            currencyGrid.FitContents();
        }

        #region IAP Overrides

        private bool ErrorMessageIsAndroidUserCancel(string errorMessage) {
            if (errorMessage.Contains("User Cancel") || errorMessage.Contains("-1005")) {
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// A cancelled purchase closes the store with false, which lets the Load handler show the
        /// HUD again.
        /// </summary>
        protected override void OnPurchaseCancelled(string productId) {
            Close(false);
        }

        /// <summary>
        /// The success animation starts before the base completion handling runs.
        /// </summary>
        protected override void OnPurchaseComplete(string productId) {
            SuccessfullyPurchasedCurrency();
            base.OnPurchaseComplete(productId);
        }

        #endregion

        #region Grid Item Overrides

        /// <summary>
        /// A single offer tile. Its element id is "currency_item_" plus the item's Uid. It chooses
        /// between the regular, discount and bonus layouts, the currency and entity reward views,
        /// and the sold-out state, and starts the purchase when selected.
        /// </summary>
        private class UXCurrencyItem : ContainerItem<IAPScreen> {
            private const string CURRENCY_ITEM_PREFIX = "currency_item_";
            private const string CURRENCY_ITEM_TITLE = "currency_title";
            private const string CURRENCY_ITEM_ICON = "currency_icon";
            private const string CURRENCY_ITEM_AMOUNT = "currency_amount";
            private const string CURRENCY_ITEM_COST = "currency_cost_text";
            private const string CURRENCY_ITEM_SELECT_BUTTON = "currency_select_button";
            private const string CURRENCY_ITEM_BANNER = "currency_banner";
            private const string CURRENCY_ITEM_BANNER_TEXT = "currency_banner_text";

            private const string SALE_ITEM_CONTAINER = "currency_sale_discount";
            private const string SALE_ITEM_COST = "currency_sale_cost_text";
            private const string SALE_ITEM_CROSSED_COST = "currency_sale_slashed_text";
            private const string SALE_ITEM_BADGE_TEXT = "currency_sale_badge_text";
            private const string SALE_ITEM_BADGE_BG = "currency_sale_badge";

            private const string BONUS_ITEM_CONTAINER = "currency_sale_bonus_item";
            private const string BONUS_ITEM_ICON = "currency_sale_bonus_currency_icon";
            private const string BONUS_ITEM_AMOUNT = "currency_sale_bonus_amount_text";
            private const string BONUS_ITEM_AMOUNT_ICON = "currency_sale_bonus_amount_icon";
            private const string BONUS_ITEM_BADGE_TEXT = "currency_sale_bonus_badge_text";
            private const string BONUS_ITEM_BADGE_BG = "currency_sale_bonus_badge";
            private const string BONUS_ITEM_BADGE_ICON = "currency_sale_bonus_icon";
            private const string BONUS_ITEM_CURRENCY_AMOUNT = "currency_sale_bonus_currency_amount";

            private const string CURRENCY_ICON_CONTAINER = "currency_icon_container";

            private const string ENTITY_CONTAINER = "entity_container";
            private const string ENTITY_ICON = "entity_icon";
            private const string ENTITY_CAP_TEXT = "entity_cap_text";

            private const string SOLD_OUT_BANNER = "currency_sold_out";
            private const string BUY_BUTTON = "currency_entity_buy_button";

            private int rewardAmount;
            private string rewardUid;
            private Image rewardIcon;

            /// <summary>
            /// Only the first entry of Rewards is parsed, so an item needs at least one reward.
            /// rewardUid later becomes purchasedCurrencyUid, which picks the HUD button the
            /// purchase flies to.
            /// </summary>
            public UXCurrencyItem(ItemContainer itemContainer, InAppPurchaseItem item, IAPScreen screen) : base (CURRENCY_ITEM_PREFIX + item.Uid, itemContainer, screen) {
                IapItem = item;
                GameData.ScalarOperation operation;
                GameData.ParseReward(IapItem.Rewards[0], out rewardAmount, out rewardUid, out operation);
            }

            public InAppPurchaseItem IapItem { get; private set; }

            public bool HasBonus {
                get { return IapItem != null && !string.IsNullOrEmpty(IapItem.Bonus); }
            }

            /// <summary>
            /// A bonus always wins over a replacement. An item with both Bonus and ReplacesPackage
            /// set counts as a bonus item, shows the regular price and never shows the crossed-out
            /// discount layout.
            /// </summary>
            public bool HasDiscountReplacement {
                get { 
                    if( HasBonus ) {
                        return false;
                    }
                    return !string.IsNullOrEmpty(IapItem.ReplacesPackage); 
                }
            }

            /// <summary>
            /// HasBonus || !HasDiscountReplacement is the same as !HasDiscountReplacement, because
            /// HasDiscountReplacement is false whenever HasBonus is true. So only a replacement
            /// without a bonus takes the discount price path.
            /// </summary>
            protected override void BuildMainElements() {
                if( HasBonus || !HasDiscountReplacement ) {
                    SetPrice();
                }
                else {
                    SetDiscountPrice();
                }

                ToggleDiscountDisplay();
                ToggleBonusDisplay();

                SetTextField(CURRENCY_ITEM_TITLE, IapItem.Title);

                var banner = Container.GetSubElement(elementId, CURRENCY_ITEM_BANNER);
                // An empty description blanks the banner text and hides the banner, so a banner
                // text left in the prefab cannot show.
                if( string.IsNullOrEmpty(IapItem.Description) ) {
                    SetTextField(CURRENCY_ITEM_BANNER_TEXT, string.Empty);
                    banner.SetActive(false);
                }
                else {
                    SetTextField(CURRENCY_ITEM_BANNER_TEXT, IapItem.Description);
                    banner.SetActive(true);
                }

                SetUpRewardContainer();

                Button selectButton;
                // Sold-out items get no click listener and their select and buy elements are
                // hidden. The sold-out banner is shown only for them, so a sold-out tile cannot
                // start a purchase.
                if( Container.TryGetSubElement(elementId, CURRENCY_ITEM_SELECT_BUTTON, out selectButton) && selectButton != null ) {
                    selectButton.gameObject.SetActive(!IapItem.SoldOut);
                    if( !IapItem.SoldOut ) {
                        AddListener(selectButton.onClick, OnSelectButtonClicked);
                    }
                }

                Image buyButton;
                if( Container.TryGetSubElement(elementId, BUY_BUTTON, out buyButton) && buyButton != null ) {
                    buyButton.gameObject.SetActive(!IapItem.SoldOut);
                }

                GameObject soldOutBanner;
                if( Container.TryGetSubElement(elementId, SOLD_OUT_BANNER, out soldOutBanner) && soldOutBanner != null ) {
                    soldOutBanner.SetActive(IapItem.SoldOut);
                }
            }

            #region Reward Container

            /// <summary>
            /// The currency and entity containers are shown mutually exclusively. rewardIcon is the
            /// image whose world position OnSelectButtonClicked passes on as the start of the
            /// purchase animation. It is required for entities, and for currency offers it is the
            /// bonus icon or the plain currency icon, looked up optionally.
            /// </summary>
            private void SetUpRewardContainer() {
                var isEntity = IapItem.Type == InAppPurchaseItem.IAPType.Entity;

                GameObject element;
                if( Container.TryGetSubElement(elementId, CURRENCY_ICON_CONTAINER, out element) && element != null ) {
                    element.SetActive(!isEntity);
                }
                if( Container.TryGetSubElement(elementId, ENTITY_CONTAINER, out element) && element != null ) {
                    element.SetActive(isEntity);
                }

                if( isEntity ) {
                    SetTextField(ENTITY_CAP_TEXT, GetCapText());
                    rewardIcon = Container.GetSubElement<Image>(elementId, ENTITY_ICON);
                }
                else {
                    SetTextField(CURRENCY_ITEM_AMOUNT, rewardAmount.ToString());
                    if( HasBonus ) {
                        Container.TryGetSubElement(elementId, BONUS_ITEM_ICON, out rewardIcon);
                    }
                    else {
                        Container.TryGetSubElement(elementId, CURRENCY_ITEM_ICON, out rewardIcon);
                    }
                }

                if( rewardIcon != null ) {
                    LoadIcon(rewardIcon, "UI/Textures/Icons/" + IapItem.Icon);
                }
            }

            /// <summary>
            /// Shows the owned count against the placement cap, for example 2 owned with a cap of 5
            /// gives "2/5". Without an entity reward the text is empty.
            /// </summary>
            private string GetCapText() {
                if( IapItem.EntityReward == null ) {
                    return string.Empty;
                }
                return string.Format("{0}/{1}", IapItem.EntityReward.TotalAmountOwned, IapItem.EntityReward.PlacementCap);
            }

            #endregion

            #region Currency Item Display

            /// <summary>
            /// The cost text falls back to an empty string when the controller is missing or
            /// returns no price.
            /// </summary>
            private void SetPrice() {
                string price = string.Empty;
                IAPController iapController = Service.Get<IAPController>();
                if( iapController != null ) {
                    string priceResult = iapController.GetProductPrice(IapItem.ProductID);
                    if( !string.IsNullOrEmpty(priceResult) ) {
                        price = priceResult;
                    }
                }
                
                SetTextField(CURRENCY_ITEM_COST, price);
            }

            /// <summary>
            /// This item's price goes in the sale cost field and the replaced package's price in
            /// the crossed-out field. For example, a package replacing "pack_a" shows its own price
            /// beside pack_a's price struck through. Each early return logs an error and leaves the
            /// prefab's texts and badge untouched.
            /// </summary>
            private void SetDiscountPrice() {
                var gameData = Service.Get<GameData>();
                if( gameData == null ) {
                    Log.Error("GameData is null in IAP Screen");
                    return;    
                }
                InAppPurchaseItem replacementItem;
                gameData.TryGetItem(IapItem.ReplacesPackage, out replacementItem);
                if( replacementItem == null ) {
                    Log.Error("Could not find replacement item {0}", IapItem.ReplacesPackage);
                    return;
                }
                var iapController = Service.Get<IAPController>();
                if( iapController == null ) {
                    Log.Error("Could not find IAPController");
                    return;
                }
                var price = iapController.GetProductPrice(IapItem.ProductID);
                var replacementPrice = iapController.GetProductPrice(replacementItem.ProductID);

                SetTextField(SALE_ITEM_COST, price);
                SetTextField(SALE_ITEM_CROSSED_COST, replacementPrice);
                SetBadgeElements();
            }

            #endregion

            #region Sale Badge

            /// <summary>
            /// Two callers reach this method. ToggleBonusDisplay calls it for bonus items, and
            /// SetDiscountPrice for replacement items without a bonus. The two conditions exclude
            /// each other, so each item takes only one of the branches below.
            /// </summary>
            private void SetBadgeElements() {
                GameObject badge;
                Text badgeText;
                // set the sale badge for the bonus only when item has bonus
                if( HasBonus ) {
                    Container.TryGetSubElement(elementId, BONUS_ITEM_BADGE_BG, out badge);
                    Container.TryGetSubElement(elementId, BONUS_ITEM_BADGE_TEXT, out badgeText);
                    
                    Image badgeIcon;
                    if( Container.TryGetSubElement(elementId, BONUS_ITEM_BADGE_ICON, out badgeIcon) && badgeIcon != null ) {
                        LoadIcon(badgeIcon, "UI/Textures/Icons/" + IapItem.BonusIcon);
                    }
                    return;
                }

                Container.TryGetSubElement(elementId, SALE_ITEM_BADGE_BG, out badge);
                Container.TryGetSubElement(elementId, SALE_ITEM_BADGE_TEXT, out badgeText);
                if( badge == null || badgeText == null ) {
                    return;
                }

                var gamePlayer = Service.Get<GamePlayer>();
                if( gamePlayer != null ) {
                    var saleModule = gamePlayer.GetModule<SaleModule>();
                    if( saleModule != null && saleModule.ActiveSale != null && saleModule.ActivePromotion != null ) {
                        // Bonus is checked before Discount. When a promotion has both, the badge
                        // shows BonusBurst. With no qualifying promotion, the code falls through
                        // and hides the badge and its text.
                        if( saleModule.ActivePromotion.Bonus ) {
                            badge.SetActive(true);
                            badgeText.gameObject.SetActive(true);
                            badgeText.text = saleModule.ActivePromotion.BonusBurst;
                            return;
                        }

                        if( saleModule.ActivePromotion.Discount ) {
                            badge.SetActive(true);
                            badgeText.gameObject.SetActive(true);
                            badgeText.text = saleModule.ActivePromotion.DiscountBurst;
                            return;
                        }
                    }
                }

                badgeText.gameObject.SetActive(false);
                badge.SetActive(false);
            }

            /// <summary>
            /// With a bonus, the bonus container is shown and the plain amount text and currency
            /// icon are hidden, so only the bonus layout is visible. Without one the reverse holds,
            /// and the bonus badge and amount are not filled.
            /// </summary>
            private void ToggleBonusDisplay() {
                GameObject bonusContainer;
                if( Container.TryGetSubElement(elementId, BONUS_ITEM_CONTAINER, out bonusContainer) && bonusContainer != null ) {
                    bonusContainer.SetActive(HasBonus);
                    if( HasBonus ) {
                        SetBadgeElements();
                        SetBonusRewardAmountElements();
                    }
                }
                Text amountText;
                if( Container.TryGetSubElement(elementId, CURRENCY_ITEM_AMOUNT, out amountText) && amountText != null ) {
                    amountText.gameObject.SetActive(!HasBonus);
                }
                Image icon;
                if( Container.TryGetSubElement(elementId, CURRENCY_ITEM_ICON, out icon) && icon != null ) {
                    icon.gameObject.SetActive(!HasBonus);
                }
            }

            /// <summary>
            /// The sale container and the plain cost text are shown mutually exclusively, both
            /// keyed on HasDiscountReplacement.
            /// </summary>
            private void ToggleDiscountDisplay() {
                GameObject discountContainer;
                if( Container.TryGetSubElement(elementId, SALE_ITEM_CONTAINER, out discountContainer) && discountContainer != null ) {
                    discountContainer.SetActive(HasDiscountReplacement);
                }

                Text costText;
                if( Container.TryGetSubElement(elementId, CURRENCY_ITEM_COST, out costText) && costText != null ) {
                    costText.gameObject.SetActive(!HasDiscountReplacement);
                }
            }

            /// <summary>
            /// The Bonus string is parsed the same way as the main reward. Its uid must resolve to
            /// a PlayerScalarItem in GameData, whose icon is used for the bonus amount. On a parse
            /// or lookup failure it logs and returns before writing the main reward amount below.
            /// </summary>
            private void SetBonusRewardAmountElements() {
                if( !HasBonus ) {
                    return;
                }

                Text amountText;
                if( Container.TryGetSubElement(elementId, BONUS_ITEM_AMOUNT, out amountText) ) {
                    int bonusAmount;
                    string bonusUid;
                    GameData.ScalarOperation op;
                    GameData.ParseReward(IapItem.Bonus, out bonusAmount, out bonusUid, out op);
                    var gameData = Service.Get<GameData>();
                    if( gameData == null ) {
                        Log.Error("Missing game data");
                        return;
                    }
                    PlayerScalarItem bonusItem;
                    if( !gameData.TryGetItem(bonusUid, out bonusItem) ) {
                        Log.Error(string.Format("Iap item bonus reward uid was not found in game data iapItem:{0} iapItem bonus: {1} bonus uid: {2}", IapItem.Uid, IapItem.Bonus, bonusUid));
                        return;
                    }

                    amountText.text = bonusAmount.ToString();
                    Image bonusIcon;
                    Container.TryGetSubElement(elementId, BONUS_ITEM_AMOUNT_ICON, out bonusIcon);
                    if( bonusIcon != null ) {
                        LoadIcon(bonusIcon, "UI/Textures/Icons/" + bonusItem.Icon);
                    }
                }
                // This runs even when the bonus amount element is absent, so the bonus layout
                // still shows the base reward amount in its own field.
                SetTextField(BONUS_ITEM_CURRENCY_AMOUNT, rewardAmount.ToString());
            }

            #endregion

            #region UI Helpers

            /// <summary>
            /// GetSubElement is used rather than TryGetSubElement, so every field passed here must
            /// exist in the tile prefab.
            /// </summary>
            private void SetTextField(String elementString, String text) {
                Text textfield = Container.GetSubElement<Text>(elementId, elementString);
                textfield.text = text;
            }

            #endregion

            /// <summary>
            /// The purchase details are stored on the screen, and the overlay is shown, before
            /// Purchase is called, so the completion callback finds the icon position, reward uid
            /// and image paths already set. The bonus path stays empty when the item has no
            /// BonusIcon, which later keeps the bonus icon hidden.
            /// </summary>
            private void OnSelectButtonClicked() {
                if( screen.audioManager != null ) {
                    screen.audioManager.PlaySound("UI/Button");
                }
                var result = string.Empty;
                if( !string.IsNullOrEmpty(IapItem.BonusIcon) ) {
                    result = "UI/Textures/Icons/" + IapItem.BonusIcon;
                }

                screen.SetPurchaseItem(this, rewardIcon.transform.position, rewardUid, "UI/Textures/Icons/" + IapItem.Icon, result);
                screen.ShowPurchaseInProgressOverlay();
                Princess.Plugin.IAP.IAPController iapController = Service.Get<Princess.Plugin.IAP.IAPController>();
                if (iapController != null)
                {
                    iapController.Purchase(IapItem.ProductID);
                }
            }

            /// <summary>
            /// An item shows only on its own type's tab, and items marked HideInStore never show,
            /// whatever tab is selected.
            /// </summary>
            public override bool ShouldShow() {
                return IapItem.Type == screen.selectedType && !IapItem.HideInStore;
            }

        }

        #endregion

        #region Purchased Item Animations
        
        /// <summary>
        /// IAP callbacks are unregistered and the purchase overlay is hidden before the base close
        /// runs. The guided-purchase flag set in the constructor is cleared, and the AppPause
        /// handler added in OnIapInitialized is removed after the base close.
        /// </summary>
        public override void Close(object modalResult) {
            UnregisterIAPCallbacks();

            if( purchaseInProgressOverlay != null ) {
                purchaseInProgressOverlay.SetActive(false);
            }

            IAPController iapCon = Utils.Service.Get<IAPController>();
            if( iapCon != null )
            {
                iapCon.GuidedPurchase = false;
            }
            
            base.Close(modalResult);
            
            if (Service.IsSet<ICore>()) {
                Service.Get<ICore>().AppPause -= OnAppPause;
            }
        }

        public void OnAppPause(bool paused) {
        }

        /// <summary>
        /// Called by a grid item right before its purchase starts. For entity offers
        /// shouldShowHudOnClose is turned off, so PurchasedTweenComplete does not bring back the
        /// HUD while the entity is placed.
        /// </summary>
        private void SetPurchaseItem(UXCurrencyItem uxItem, Vector3 sourceImagePosition, string purchasedCurrencyUid,
            string sourceImagePath, string bonusImagePath = "") {

            this.purchasedCurrencyUid = purchasedCurrencyUid;
            this.sourceImagePosition = sourceImagePosition;
            this.sourceImagePath = sourceImagePath;
            this.bonusImagePath = bonusImagePath;
            this.purchasedUXItem = uxItem;

            if (purchasedUXItem != null && purchasedUXItem.IapItem != null && purchasedUXItem.IapItem.Type == InAppPurchaseItem.IAPType.Entity)
            {
                shouldShowHudOnClose = false;
            }
        }

        /// <summary>
        /// The purchase icon starts at the world position of the tile's reward icon and is tweened
        /// to local zero over 0.25 seconds with an ease-out. The grid is hidden and the purchased
        /// container shown so only the reward is visible. Any earlier icon tween is cleared first
        /// so that two tweens never drive the same transform.
        /// </summary>
        private void SuccessfullyPurchasedCurrency() {
            // Hide overlay
            HidePurchaseInProgressOverlay();

            // Set images for item to animate
            if (purchasedIcon != null && !string.IsNullOrEmpty(sourceImagePath))
            {
                LoadIcon(purchasedIcon, sourceImagePath);
                purchasedIcon.transform.position = sourceImagePosition;
            }

            if (bonusPurchasedIcon != null && !string.IsNullOrEmpty(bonusImagePath)) {
                LoadIcon(bonusPurchasedIcon, bonusImagePath);
                bonusPurchasedIcon.gameObject.SetActive(true);
            }

            // Show purchased items
            currencyGrid.gameObject.SetActive(false);
            purchasedContainer.SetActive(true);

            // Animate purchased item to center
            if (purchasedIconTweener != null) {
                purchasedIconTweener.Clear();
            }
            
            purchasedIconTweener = AwesomeTweenVector3.Create(purchasedIcon.gameObject, Vector3.zero, 0.25f, AwesomeTweenVector3.Method.EaseOut, () => { return purchasedIcon.transform.localPosition; }, 
                val => {
                    purchasedIcon.transform.localPosition = val;
                }, 
                () => {
                    PurchasedTweenComplete();
                });
            
            // Play purchase sound
            if( audioManager != null ) {
                audioManager.PlaySound("UI/IAPPurchase");
            }
        }
        
        /// <summary>
        /// The next step is timed from the length of the "purchasedState" clip, so the fly-to-HUD
        /// step starts once that clip has played. The HUD is shown here only for non-entity
        /// purchases, as decided in SetPurchaseItem.
        /// </summary>
        private void PurchasedTweenComplete() {
            // Play the purchased state animation
            purchasedAnimator.Play("purchasedState");

            // Wait until the animation has ended before closing the IAP dialog
            Service.Get<GameEvents>().StartTimedEvent(Utilities.GetAnimationClipLength(purchasedAnimator, "purchasedState"), PurchasedAnimationComplete);

            // reopen the HUD
            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if( hud != null && shouldShowHudOnClose) {
                hud.PlayShowAnimation();
            }
        }

        /// <summary>
        /// Returns false when there is no stored item, no entity reward or no storage module. It
        /// returns true, after logging an error, when the entity is not in storage, and otherwise
        /// whatever BeginPurchasedEntityPlacement returns.
        /// </summary>
        private bool EntityPurchased()
        {
            bool entityPurchased = false;
            if(purchasedUXItem == null)
            {
                return entityPurchased;
            }
            EntityItem entityReward = purchasedUXItem.IapItem.EntityReward;
            if (entityReward == null)
            {
                return entityPurchased;
            }
            StorageModule sm = Service.Get<GamePlayer>().GetModule<StorageModule>();
            if (sm == null)
            {
                return entityPurchased;
            }
            entityPurchased = true;
            if (!sm.IsInStorage(entityReward))
            {
                Log.Error("Purchased entity: {0} not in storage", entityReward.Uid);
                return entityPurchased;
            }

            // Placement always carries PlaceFromIAPStore. CanStore is added only when the entity
            // lacks the "@NOSTORE" tag, so tagged entities are placed without the storage flag.
            var flags = EntityEditFlags.PlaceFromIAPStore;
            if( !entityReward.HasTag("@NOSTORE")) {
                flags |= EntityEditFlags.CanStore;
            }

            return Service.Get<GamePlayer>().BeginPurchasedEntityPlacement(entityReward, flags);
        }

        /// <summary>
        /// Entity placement begins first. The purchased container then flies over 0.4 seconds to
        /// the HUD button for purchasedCurrencyUid, and on arrival the HUD is told the flight
        /// finished and the screen closes with true. Without a HUD or container it closes with true
        /// at once, so the modal handler from Load does not show the HUD again.
        /// </summary>
        private void PurchasedAnimationComplete() {
            EntityPurchased();

            // Tween purchased item to corresponding hud item
            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if( hud != null ) {
                Vector3 destination = hud.GetButtonPosition(purchasedCurrencyUid);
                if (purchasedTweener != null) {
                    purchasedTweener.Clear();
                }
                if (purchasedContainer != null && purchasedContainer.gameObject != null) {
                    purchasedTweener = AwesomeTweenVector3.Create(purchasedContainer.gameObject, destination, 0.4f, AwesomeTweenVector3.Method.EaseOut, () => { return purchasedContainer.transform.position; },
                            val => {
                                purchasedContainer.transform.position = val;
                            },
                            () => {
                                hud.OnDooberFlyComplete(purchasedCurrencyUid);
                                Close(true);
                            });
                } else {
                    Close(true);
                }
            } else {
                Close(true);
            }
        }

        #endregion
    }
}
