/*
 * Builds and runs the marketplace window: a grid of market cards, a row of content-group tabs, a
 * set of category toggle buttons and a small currency and level HUD. CreateOrShowMarketplaceScreen
 * either reuses the instance the ScreenManager holds (adjusting scroll target and filters, then
 * Reinitialize) or constructs and loads a new one, whose OnScreenLoaded sets up animators, HUD,
 * tabs, grid and toggles in that order. Two string fields, filter (content group) and entityFilter
 * (category), are shared state that every nested UXMarketItem reads in ShouldShow; tabs and
 * toggles change them and then refit the grid after a hide animation. A successful purchase sets
 * PurchasedSomething and closes with true, which keeps the main HUD hidden and skips
 * DismissScreen; other closes pass false and bring the HUD back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Princess.Game.UX.Elements.Container;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.Module.Market;
using Princess.Utils;
using Princess.Game.Module;
using Princess.Utils.Diagnostics;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX.Elements;
using Princess.Game.Player.Module;
using Princess.Game.Player.Inventory;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Closable window on the WINDOW depth layer. CreateOrShowMarketplaceScreen reuses a live
    /// instance, so fields such as the filters, the tap handler id and the tabs-loaded flag carry
    /// over between openings unless a method here resets them.
    /// </summary>
    public class MarketplaceScreen : ClosableScreen
    {
        #region Variables

        /// <summary>
        /// Resource path of the screen prefab, handed to the base constructor together with true.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/Marketplace/ui_marketplace_screen";

        // UI Element names
        private const string MARKET_ITEM_GRID = "grid";
        private const string MARKET_ITEM_GRID_TEMPLATE = "grid_item_template";

        private const string CONTENT_GROUP_ITEM_GRID = "ip_grid";
        private const string CONTENT_GROUP_ITEM_GRID_TEMPLATE = "ip_grid_item_template";

        /// <summary>
        /// Object whose Animator plays the tab hide and show states (marketFilterHideIp,
        /// marketFilterToIp) when the content-group filter changes.
        /// </summary>
        private const string TAB_ANIMATOR_GAME_OBJECT = "main_panel";
        private const string FILTER_ANIMATOR_GAME_OBJECT = "filter_bg";
        /// <summary>
        /// States for the filter background Animator: the event state is chosen only when an event
        /// is available to the player and the animator is initialized; otherwise the no-event state
        /// is used.
        /// </summary>
        private const string FILTER_ANIMATOR_NO_EVENT_STATE = "noEventFilterState";
        private const string FILTER_ANIMATOR_ACTIVE_EVENT_STATE = "eventFilterState";

        /// <summary>
        /// Names of the category toggle buttons; each one found on the prefab becomes a
        /// UXEntityToggleButton with a fixed filter type (event, building, decor, character,
        /// storage).
        /// </summary>
        const string TOGGLE_EVENT_BUTTON = "event_button";
        const string TOGGLE_BUILDING_BUTTON = "building_button";
        const string TOGGLE_DECO_BUTTON = "deco_button";
        const string TOGGLE_CHARACTER_BUTTON = "character_button";
        const string TOGGLE_STORAGE_BUTTON = "storage_button";
        const string STORAGE_BUTTON_CAP_TEXT = "storage_market_cap_text";

        const string BACKGROUND_SOFT_CURRENCY = "soft_bg";
        const string SOFT_CURRENCY_ICON = "soft_currency_icon";
        const string SOFT_CURRENCY_TEXT = "soft_currency_text";

        const string BACKGROUND_HARD_CURRENCY = "hard_bg";
        const string HARD_CURRENCY_ICON = "hard_currency_icon";
        const string HARD_CURRENCY_TEXT = "hard_currency_text";

        const string TERTIARY_CONTAINER = "tertiary";
        const string TERTIARY_CURRENCY_ICON = "tertiary_currency_icon";
        const string TERTIARY_CURRENCY_TEXT = "tertiary_currency_text";

        const string LEVEL_TEXT = "level_text";

        /// <summary>
        /// Handler id returned by GameEvents for the tap-on-game listener. A value of 0 means
        /// nothing is registered; SetupInputTapEvent and Close use that value to avoid registering
        /// twice.
        /// </summary>
        int inputTapEvent = 0;

        private ItemContainer marketItemGrid = null;

        private ItemContainer contentGroupItemGrid = null;

        /// <summary>
        /// Timers that rotate weighted-reward icons, keyed by market item Uid. LoadGridItems
        /// replaces it with an empty dictionary on every rebuild, and Close clears each timer still
        /// held in it.
        /// </summary>
        private Dictionary<string, TimedEvent> rotatingRewardEvents = null;

        // Filter buttons
        List<UXEntityToggleButton> toggleButtons = new List<UXEntityToggleButton>();

        /// <summary>
        /// Individual references to the toggle buttons that were found; a button whose element is
        /// missing stays null and is not added to toggleButtons.
        /// </summary>
        UXEntityToggleButton eventToggleButton;
        UXEntityToggleButton buildingToggleButton;
        UXEntityToggleButton decorToggleButton;
        UXEntityToggleButton characterToggleButton;
        UXEntityToggleButton storageToggleButton;

        /// <summary>
        /// Content-group filter: either "all" or a content group Uid, compared against each item's
        /// ContentGroup.
        /// </summary>
        string filter = "all";
        /// <summary>
        /// Category filter: either "all" or one of event, building, decor, character, storage,
        /// matched in UXMarketItem.ShouldShow.
        /// </summary>
        string entityFilter = "all";
        /// <summary>
        /// Market entry to highlight and scroll to on the next grid build; LoadGridItems clears it
        /// once the matching card is created, so later rebuilds don't jump back to it.
        /// </summary>
        public EntityItem ScrollToTarget = null;

        Text textHardCurrency;
        Text textSoftCurrency;
        Text textTertiaryCurrency;
        Text levelText;

        Image iconHardCurrency;
        Image hardBackgroundImage;

        GameObject tertiaryContainer = null;
        /// <summary>
        /// Currency of the player's active world event, shown as a third HUD value and used by
        /// cards to recognise event-currency generators. Stays null when there is no active event.
        /// </summary>
        PlayerScalarItem tertiaryCurrency = null;

        Text storageCapText;

        Animator filterSelectionAnimator = null;
        /// <summary>
        /// State chosen in SetupFilterAnimator and replayed by ReinitializeAnimators when a reused
        /// screen is shown again.
        /// </summary>
        string filterSelectionAnimationState = null;

        Animator tabSelectionAnimator = null;
        /// <summary>
        /// Set the first time LoadContentGroupGridItems runs and never reset here, so the tab row
        /// is built once per screen instance.
        /// </summary>
        bool areContentGroupsLoaded = false;

        private AudioManager audioManager;
        private TimedEvent updateFilterTimedEvent;
        private StorageModule storageModule;

        /// <summary>
        /// Captured once in the constructor from the global active event; it decides both the
        /// filter background state and whether the event toggle button is created.
        /// </summary>
        private bool availableActiveEvent = false;

        /// <summary>
        /// Set when a card starts a purchase. While true, further buy clicks are ignored and Close
        /// skips DismissScreen; Reinitialize clears it when the screen is shown again.
        /// </summary>
        public bool PurchasedSomething { get; set; }

        #endregion

        protected override DepthLayer Layer
        {
            get
            {
                return DepthLayer.WINDOW;
            }
        }

        /// <summary>
        /// Passes the prefab path to the base class and sets DoDestroyScreen to false. It also
        /// caches the player's StorageModule and records whether a global event is available;
        /// without a GamePlayer these stay null and false.
        /// </summary>
        public MarketplaceScreen()
                : base(PREFAB_PATH, true)
        {
            DoDestroyScreen = false;
            PurchasedSomething = false;


            var player = Service.Get<GamePlayer>();
            if (player != null)
            {
                storageModule = player.GetModule<StorageModule>();
                if (WorldEventModule.GlobalActiveEvent != null && WorldEventModule.GlobalActiveEvent.IsAvailableToPlayer)
                {
                    availableActiveEvent = true;
                }
            }


        }

        /// <summary>
        /// Prepares a reused screen for showing: replays the filter background state, clears the
        /// purchase flag, rewrites HUD numbers and the storage cap, and starts the main HUD's hide
        /// animation. The grid is not rebuilt here; RefreshView rebuilds it once Close has cleared
        /// the skip flag.
        /// </summary>
        void Reinitialize()
        {
            ReinitializeAnimators();
            PurchasedSomething = false;
            SetHudValues();
            UpdateStorageCapText();

            var hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if (hud != null)
            {
                hud.PlayHideAnimation();
            }
        }

        private void ReinitializeAnimators()
        {
            // Each of the three checks guards Play: the animator may not have been found, may not
            // be initialized yet, or no state may have been chosen.
            if (filterSelectionAnimator != null &&
                filterSelectionAnimator.isInitialized &&
                !string.IsNullOrEmpty(filterSelectionAnimationState))
            {
                filterSelectionAnimator.Play(filterSelectionAnimationState);
            }
        }

        public override string ScreenTypeName { get { return "MarketplaceScreen"; } }
        public override ScreenQueueOrder ScreenQueueOrder { get { return ScreenQueueOrder.MARKETPLACE_SCREEN; } }

        /// <summary>
        /// Registers the modal-result handler before the base load. When the screen closes with
        /// null or false the main HUD is shown again; Close(true), used after a successful
        /// purchase, leaves it hidden.
        /// </summary>
        public override void Load()
        {
            OnModalResult += (object result, object cookie) =>
            {
                var hud = Service.Get<ScreenManager>().GetScreen<HUD>();
                if (hud != null)
                {
                    if (result == null || (bool)result == false)
                    {
                        hud.PlayShowAnimation();
                    }
                }
            };
            base.Load();

        }

        /// <summary>
        /// The skip flag is raised first so RefreshView won't rebuild the grid that LoadGridItems
        /// creates here. Animators are fetched before the HUD and buttons use them, tabs are built
        /// before the grid, and toggle buttons come last; hiding the main HUD is pushed to the next
        /// frame through RunNextFrame.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            recentlyLoadedSkipRefreshingGrid = true;

            SetupInputTapEvent();

            base.OnScreenLoaded();

            SetupTabAnimator();
            SetupFilterAnimator();
            SetupMarketHud();
            SetupContentGroupGrid();
            LoadGrid();
            LoadGridItems();
            SetupEntityFilterButtons();

            Service.Get<GameEvents>().RunNextFrame(() =>
            {
                var hud = Service.Get<ScreenManager>().GetScreen<HUD>();
                if (hud != null)
                {
                    hud.HideHud();
                }
            });

            // Fetched last; every sound call elsewhere checks it for null, so those calls play
            // nothing until this point.
            audioManager = Service.Get<AudioManager>();
        }

        #region Shared API [[[[

        /// <summary>
        /// Shows the marketplace. For a reused screen, a scroll target resets both filters to all;
        /// otherwise a non-empty entityFilter sets the category and resets the content group; with
        /// neither, the previous filters remain. A new screen receives the target and the optional
        /// category, then Load.
        /// </summary>
        public static void CreateOrShowMarketplaceScreen(EntityItem scrollTarget = null, string entityFilter = "")
        {
            MarketplaceScreen screen = Service.Get<ScreenManager>().GetScreen<MarketplaceScreen>();
            if (screen != null)
            {
                if (scrollTarget != null)
                {
                    screen.ScrollToTarget = scrollTarget;
                    screen.entityFilter = "all";
                    screen.filter = "all";
                }
                else if (!string.IsNullOrEmpty(entityFilter))
                {
                    screen.entityFilter = entityFilter;
                    screen.filter = "all";
                }

                screen.Visible = true;
                screen.Reinitialize();
            }
            else
            {
                screen = new MarketplaceScreen();
                screen.ScrollToTarget = scrollTarget;
                if (!string.IsNullOrEmpty(entityFilter))
                {
                    screen.entityFilter = entityFilter;
                }
                screen.Load();
            }
        }

        /// <summary>
        /// Re-registers the tap handler, shows the close buttons, builds the tab row if it isn't
        /// built yet, and rebuilds the grid unless the screen has just loaded. It then syncs the
        /// toggle buttons with entityFilter, which also applies a category set by
        /// CreateOrShowMarketplaceScreen.
        /// </summary>
        public override void RefreshView()
        {
            GetTutorialObjective();

            SetupInputTapEvent();

            ShowCloseButtons();

            LoadContentGroupGridItems();

            if (!recentlyLoadedSkipRefreshingGrid)
            {
                LoadGridItems();
            }

            SetFilterButtonsByFilterType(entityFilter);
            base.RefreshView();
        }

        #endregion // ]]]]

        /// <summary>
        /// Registers the tap-on-game handler at most once, using inputTapEvent as the guard. A tap
        /// closes the screen with false, but only after the tutorial is complete; during the
        /// tutorial taps on the world leave it open.
        /// </summary>
        void SetupInputTapEvent()
        {
            if (inputTapEvent != 0)
                return;

            inputTapEvent = Service.Get<GameEvents>().AddEventHandler(GameEventType.INPUT_TAP_GAME, (args) =>
            {
                if (PlayerData.IsTutorialComplete)
                {
                    Close(false);
                }
            });
        }

        void LoadShroud()
        {
            var shroudButton = GetElement<Button>("shroud_bg");
            shroudButton.onClick.AddListener(OnShroudClicked);
            shroudButton.gameObject.SetActive(true);
        }

        void OnShroudClicked()
        {
            Close(false);
        }

        /// <summary>
        /// When main_panel is missing, tabSelectionAnimator stays null and ToggleContentGroupFilter
        /// changes the filter without scheduling a refit.
        /// </summary>
        private void SetupTabAnimator()
        {
            GameObject tabAnimGameObject = GetElement(TAB_ANIMATOR_GAME_OBJECT);
            if (tabAnimGameObject != null)
            {
                tabSelectionAnimator = tabAnimGameObject.GetComponent<Animator>();
            }
        }

        /// <summary>
        /// Chooses the filter background state from availableActiveEvent and plays it at once; the
        /// choice is kept for ReinitializeAnimators.
        /// </summary>
        private void SetupFilterAnimator()
        {
            GameObject filterAnimGameObject;

            if (TryGetElement(FILTER_ANIMATOR_GAME_OBJECT, out filterAnimGameObject) && filterAnimGameObject != null)
            {
                filterSelectionAnimator = filterAnimGameObject.GetComponent<Animator>();
                if (filterSelectionAnimator != null &&
                    filterSelectionAnimator.isInitialized &&
                    availableActiveEvent)
                {
                    filterSelectionAnimationState = FILTER_ANIMATOR_ACTIVE_EVENT_STATE;
                }
                else
                {
                    filterSelectionAnimationState = FILTER_ANIMATOR_NO_EVENT_STATE;
                }

                filterSelectionAnimator.Play(filterSelectionAnimationState);
            }
        }

        /// <summary>
        /// Looks up the HUD elements once and caches them in fields, so SetHudValues can refresh
        /// the numbers later without searching again. Both GameData and PlayerData are required;
        /// with either missing nothing is cached and SetHudValues skips every part whose field is
        /// null.
        /// </summary>
        private void SetupMarketHud()
        {

            GameData gameData = Service.Get<GameData>();
            PlayerData playerData = Service.Get<PlayerData>();

            if (gameData == null || playerData == null)
            {
                return;
            }

            // Hard currency
            if (TryGetElement<Image>(HARD_CURRENCY_ICON, out iconHardCurrency))
            {
                PlayerScalarItem currencyItem = (PlayerScalarItem)gameData.GetItem("hard");
                // The third argument is whether the scalar hud_btn_hard_disabled equals 0, the
                // same test SetHudValues uses to show or hide the hard currency.
                LoadIcon(iconHardCurrency, "UI/Textures/Icons/" + currencyItem.Icon, playerData.GetScalar("hud_btn_hard_disabled") == 0);
            }
            TryGetElement<Image>(BACKGROUND_HARD_CURRENCY, out hardBackgroundImage);

            // Soft currency
            Image iconSoftCurrency;

            if (TryGetElement<Image>(SOFT_CURRENCY_ICON, out iconSoftCurrency))
            {
                PlayerScalarItem currencyItem = (PlayerScalarItem)gameData.GetItem("soft");
                LoadIcon(iconSoftCurrency, "UI/Textures/Icons/" + currencyItem.Icon);
            }

            TryGetElement<Text>(SOFT_CURRENCY_TEXT, out textSoftCurrency);
            TryGetElement<Text>(HARD_CURRENCY_TEXT, out textHardCurrency);

            // Level
            TryGetElement<Text>(LEVEL_TEXT, out levelText);

            // SetEventHud runs before SetHudValues so tertiaryCurrency and its text field exist
            // when the values are written.
            SetEventHud();
            SetHudValues();

        }
        /// <summary>
        /// Prepares the third currency slot for the player's active world event. tertiaryCurrency
        /// is assigned before the availability check, so for an event that isn't available to the
        /// player it is still set, while the container is not activated and no text field is
        /// cached.
        /// </summary>
        void SetEventHud()
        {
            GamePlayer player = Service.Get<GamePlayer>();

            if (player == null)
            {
                return;
            }

            WorldEventModule worldEventModule = player.GetModule<WorldEventModule>();
            if (worldEventModule == null || worldEventModule.ActiveEvent == null)
            {
                return;
            }

            PlayerData playerData = Service.Get<PlayerData>();

            if (playerData == null)
            {
                return;
            }

            tertiaryCurrency = worldEventModule.ActiveEvent.EventItem.EventCurrencyItem;

            if (!worldEventModule.ActiveEvent.IsAvailableToPlayer || tertiaryCurrency == null)
            {
                return;
            }

            //Event tertiary currency
            if (TryGetElement(TERTIARY_CONTAINER, out tertiaryContainer) && tertiaryContainer != null)
            {
                tertiaryContainer.SetActive(true);
            }
            
            Image tertiaryCurrencyIcon;

            if (TryGetElement(TERTIARY_CURRENCY_ICON, out tertiaryCurrencyIcon) && tertiaryCurrencyIcon != null)
            {
                LoadIcon(tertiaryCurrencyIcon, "UI/Textures/Icons/" + tertiaryCurrency.Icon);
            }

            TryGetElement<Text>(TERTIARY_CURRENCY_TEXT, out textTertiaryCurrency);
        }


        /// <summary>
        /// Writes current values into the cached HUD fields, skipping any that SetupMarketHud
        /// didn't find. Hard currency visibility follows hud_btn_hard_disabled: 0 shows the
        /// background, icon and text, and any other value hides all three, both the GameObject and
        /// the component.
        /// </summary>
        void SetHudValues()
        {
            PlayerData playerData = Service.Get<PlayerData>();

            // Level
            if (levelText != null)
            {
                int currXp;
                int xpLevelStart;
                int xpLevelEnd;

                // Of the three values CurrentLevelXp returns, only currXp is displayed.
                Service.Get<LevelUpData>().CurrentLevelXp(out currXp, out xpLevelStart, out xpLevelEnd);

                levelText.text = currXp.ToString();
            }

            // Soft
            if (textSoftCurrency != null)
            {
                textSoftCurrency.text = playerData.GetScalar("soft").ToString();
            }

            // Hard
            if (textHardCurrency != null)
            {
                textHardCurrency.text = playerData.GetScalar("hard").ToString();
            }
            bool isHardCurrencyEnabled = playerData.GetScalar("hud_btn_hard_disabled") == 0;
            if (hardBackgroundImage != null)
            {
                hardBackgroundImage.gameObject.SetActive(isHardCurrencyEnabled);
                hardBackgroundImage.enabled = isHardCurrencyEnabled;
            }

            if (iconHardCurrency != null)
            {
                iconHardCurrency.gameObject.SetActive(isHardCurrencyEnabled);
                iconHardCurrency.enabled = isHardCurrencyEnabled;
            }

            if (textHardCurrency != null)
            {
                textHardCurrency.gameObject.SetActive(isHardCurrencyEnabled);
                textHardCurrency.enabled = isHardCurrencyEnabled;
            }

            //event secondary currency
            if (textTertiaryCurrency != null && tertiaryCurrency != null)
            {
                textTertiaryCurrency.text = playerData.GetScalar(tertiaryCurrency.Uid).ToString();
            }

        }

        /// <summary>
        /// Wraps the named button in a UXEntityToggleButton with the given filter type, starting
        /// unselected. Its click callback re-applies the current content-group filter, which plays
        /// the tab hide animation and then refits the grid under the new category. Returns false
        /// and a null button when the element is missing.
        /// </summary>
        bool InitializeFilterButton(string elementId, out UXEntityToggleButton toggleButton, string filterType)
        {
            Button button;

            if (TryGetElement(elementId, out button))
            {
                toggleButton = new UXEntityToggleButton(this, button, filterType, false);
                toggleButton.Initialize(() =>
                {
                    ToggleContentGroupFilter(filter, true);
                });
                return true;
            }
            toggleButton = null;
            return false;
        }

        /// <summary>
        /// Every button is optional; only those found join toggleButtons. The event button is tried
        /// only when an event was available at construction, and the storage button also fills its
        /// cap label when that label exists.
        /// </summary>
        void SetupEntityFilterButtons()
        {
            if (availableActiveEvent && InitializeFilterButton(TOGGLE_EVENT_BUTTON, out eventToggleButton, "event"))
            {
                toggleButtons.Add(eventToggleButton);
            }
            if (InitializeFilterButton(TOGGLE_BUILDING_BUTTON, out buildingToggleButton, "building"))
            {
                toggleButtons.Add(buildingToggleButton);
            }
            if (InitializeFilterButton(TOGGLE_DECO_BUTTON, out decorToggleButton, "decor"))
            {
                toggleButtons.Add(decorToggleButton);
            }
            if (InitializeFilterButton(TOGGLE_CHARACTER_BUTTON, out characterToggleButton, "character"))
            {
                toggleButtons.Add(characterToggleButton);
            }
            if (InitializeFilterButton(TOGGLE_STORAGE_BUTTON, out storageToggleButton, "storage"))
            {
                if (TryGetElement(STORAGE_BUTTON_CAP_TEXT, out storageCapText))
                {
                    UpdateStorageCapText();
                }

                toggleButtons.Add(storageToggleButton);
            }
        }

        /// <summary>
        /// Shows the stored count over the capacity; for example, 12 stored with a cap of 50 gives
        /// "12/50". Without a StorageModule the label is hidden instead; without a label nothing
        /// happens.
        /// </summary>
        void UpdateStorageCapText()
        {
            if (storageCapText == null)
            {
                return;
            }

            if (storageModule != null)
            {
                storageCapText.text = string.Format("{0}/{1}", storageModule.GetTotalStored(), storageModule.StorageCap);
            }
            else
            {
                storageCapText.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Stores the category, then selects the matching button and resets the others. The button
        /// sync runs only when more than one toggle exists; with one or none only entityFilter
        /// changes. A value with no matching button, such as "all", leaves every button reset.
        /// </summary>
        void SetFilterButtonsByFilterType(string filter)
        {
            entityFilter = filter;
            if (toggleButtons != null && toggleButtons.Count > 1)
            {
                foreach (var toggleButton in toggleButtons)
                {
                    if (toggleButton.FilterType == filter)
                    {
                        toggleButton.Toggled = true;
                    }
                    else
                    {
                        toggleButton.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the tab container when it is found, then fills it; LoadContentGroupGridItems
        /// repeats the lookup itself if this one failed.
        /// </summary>
        void SetupContentGroupGrid()
        {
            if (TryGetElement(CONTENT_GROUP_ITEM_GRID, out contentGroupItemGrid))
            {
                contentGroupItemGrid.Start();
            }

            LoadContentGroupGridItems();
        }

        /// <summary>
        /// Builds the tab row once: the all tab first, then one tab per viewable content group from
        /// ContentGroupTable. The loaded flag is set before the container check, so a failed lookup
        /// is logged once and not retried on later refreshes.
        /// </summary>
        void LoadContentGroupGridItems()
        {
            if (areContentGroupsLoaded)
            {
                return;
            }
            areContentGroupsLoaded = true;

            if (contentGroupItemGrid == null)
            {
                if (TryGetElement(CONTENT_GROUP_ITEM_GRID, out contentGroupItemGrid))
                {
                    contentGroupItemGrid.Start();
                }
                else
                {
                    Log.Error("MarketplaceScreen::LoadContentGroupGridItems - Unable to initialize ItemContainer {0}", CONTENT_GROUP_ITEM_GRID);
                    return;
                }
            }

            contentGroupItemGrid.Clear();

            int index = 0;

            UXAllContentGroupsItem allTabsItem = new UXAllContentGroupsItem(contentGroupItemGrid, this);
            contentGroupItemGrid.AddItem(allTabsItem, true);
            allTabsItem.Load(0); // The all tab is first
            allTabsItem.Visible = true;

            IEnumerable<ContentGroupItem> contentGroups = ContentGroupTable.GetAllViewableItems();
            if (contentGroups != null)
            {
                foreach (var contentGroup in contentGroups)
                {
                    var uxContentGroupItem = new UXContentGroupItem(contentGroupItemGrid, this, contentGroup.Uid);
                    contentGroupItemGrid.AddItem(uxContentGroupItem, true);
                    uxContentGroupItem.Load(index++);
                    uxContentGroupItem.Visible = true;
                }
            }
        }

        /// <summary>
        /// Fetches, starts and empties the market grid; this lookup uses GetElement, while
        /// LoadGridItems has its own TryGetElement fallback.
        /// </summary>
        void LoadGrid()
        {
            marketItemGrid = GetElement<ItemContainer>(MARKET_ITEM_GRID);
            marketItemGrid.Start();
            marketItemGrid.Clear();
        }

        void Scroll(int index)
        {
            if (index <= 1)
                return;

            marketItemGrid.Scroll(index);
        }

        private bool recentlyLoadedSkipRefreshingGrid = false;

        /// <summary>
        /// Rebuilds the market grid from scratch: one UXMarketItem for each entry MarketData
        /// enumerates, in that order, then FitContents(true). Every entry gets a card; the filter
        /// rules are in each card's ShouldShow.
        /// </summary>
        void LoadGridItems()
        {
            if (marketItemGrid == null)
            {
                if (TryGetElement(MARKET_ITEM_GRID, out marketItemGrid))
                {
                    marketItemGrid.Start();
                }
                else
                {
                    Log.Error("MarketplaceScreen::LoadContentGroupGridItems - Unable to initialize ItemContainer {0}", MARKET_ITEM_GRID);
                    return;
                }
            }

            marketItemGrid.Clear();

            // Grab marketables and process them

            MarketData marketData = Service.Get<MarketData>();
            if (marketData == null)
            {
                return;
            }

            int index = 0;
            foreach (IMarketItem item in marketData)
            {
                // The last argument marks the card that matches ScrollToTarget, which turns on its
                // show-active indicator.
                UXMarketItem uxMarketItem = new UXMarketItem(item, marketItemGrid, item.Uid, this, ScrollToTarget == item);
                marketItemGrid.AddItem(uxMarketItem, false);

                // Clearing ScrollToTarget at the first match means a later rebuild won't scroll
                // again; the grid layout takes this card as its scroll target.
                if (ScrollToTarget == item && ScrollToTarget != null)
                {
                    ScrollToTarget = null;
                    marketItemGrid.Layout.ScrollTarget = uxMarketItem;
                }

                index++;
            }

            marketItemGrid.FitContents(true);
            // A fresh, empty timer dictionary for each rebuild.
            rotatingRewardEvents = new Dictionary<string, TimedEvent>();
        }

        /// <summary>
        /// The tap handler is removed before the IsClosed guard, so even a repeated Close
        /// unregisters it, and the skip flag is cleared so the next RefreshView rebuilds the grid.
        /// Without GameEvents it returns before marking the screen closed. After the guards it
        /// stops a pending filter refit, empties the grid, clears reward timers, updates the
        /// tutorial and transitions out. DismissScreen is skipped when a purchase has started.
        /// </summary>
        public override void Close(object modalResult)
        {
            AudioUtils.PlaySound("UI/Button", string.Empty);

            recentlyLoadedSkipRefreshingGrid = false;

            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents == null)
                return;

            gameEvents.RemoveEventHandler(GameEventType.INPUT_TAP_GAME, inputTapEvent);
            inputTapEvent = 0;

            if (IsClosed)
                return;
            IsClosed = true;

            if (!IsLoaded) // If there was an error, don't do anything
                return;

            if (updateFilterTimedEvent != null)
            {
                gameEvents.StopTimedEvent(updateFilterTimedEvent);
                updateFilterTimedEvent = null;
            }

            if (marketItemGrid != null)
            {
                marketItemGrid.Clear();
            }

            if (rotatingRewardEvents != null)
            {
                foreach (TimedEvent events in rotatingRewardEvents.Values)
                {
                    events.Clear();
                }

                rotatingRewardEvents.Clear();
            }

            UpdateTutorial();

            this.modalResult = modalResult;
            TransitionOut();

            if (!PurchasedSomething)
            {
                DismissScreen();
            }
        }

        /// <summary>
        /// Called by tab toggles with their on/off value and by category buttons with true. The tab
        /// sound plays for both values, but a false value changes nothing else. On true it sets
        /// filter, plays the hide state and schedules OnUpdateFilterContents after the length of
        /// the controller's clip at index 2, so the grid refits while the tabs are hidden.
        /// </summary>
        void ToggleContentGroupFilter(string toggledFilter, bool value)
        {
            if (audioManager != null)
            {
                audioManager.PlaySound("UI/MarketPlaceSwitchTab", string.Empty);
            }

            if (!value)
            {
                return;
            }

            filter = toggledFilter;
            if (tabSelectionAnimator == null)
            {
                return;
            }

            tabSelectionAnimator.Play("marketFilterHideIp");
            AnimationClip hideTabs = tabSelectionAnimator.runtimeAnimatorController.animationClips[2];
            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                updateFilterTimedEvent = gameEvents.StartTimedEvent(Utilities.GetAnimationClipLength(hideTabs), OnUpdateFilterContents);
            }
        }

        /// <summary>
        /// Runs after the hide delay: refits the grid to the current filters, scrolls to the start
        /// when the grid has items, then plays the state that brings the tabs back. Returns early
        /// if the screen has closed in the meantime.
        /// </summary>
        void OnUpdateFilterContents()
        {
            if (IsClosed)
            {
                return;
            }

            if (marketItemGrid == null)
            {
				return;
            }

            marketItemGrid.FitContents(false);

            if (marketItemGrid.Count > 0)
            {
                marketItemGrid.Scroll(0);
            }

            if (tabSelectionAnimator == null || !tabSelectionAnimator.isInitialized)
            {
                return;
            }

            tabSelectionAnimator.Play("marketFilterToIp");
        }

        #region Nested type: UXMarketItem

        /// <summary>
        /// One market card, built from an IMarketItem. It reads the screen's filter fields in
        /// ShouldShow, the screen's tertiary currency and storage module for its labels, and keeps
        /// its reward-rotation timer in the screen's rotatingRewardEvents under its Uid. Two
        /// buttons enter and leave a tap-tip state.
        /// </summary>
        private class UXMarketItem : ContainerItem<MarketplaceScreen>
        {
            /// <summary>
            /// The card's element id is this prefix followed by the item Uid.
            /// </summary>
            const string MARKET_ITEM_PREFIX = "market_item_";

            const string MARKET_ITEM_TITLE = "market_item_title";
            const string MARKET_ITEM_ICON = "market_item_icon";
            const string MARKET_ITEM_CHARACTER_ICON = "market_character_icon";
            const string MARKET_ITEM_COST = "market_item_cost";
            const string MARKET_ITEM_CURRENCY_ICON = "market_item_currency_icon";
            const string MARKET_ITEM_DRAG_DROP_ITEM = "market_item_icon_container";
            const string MARKET_ITEM_BG = "market_item_bg";
            const string MARKET_ITEM_TAPTIP_BG = "market_item_taptip_bg";
            const string MARKET_ITEM_VEIL = "market_item_veil";
            const string MARKET_ITEM_TAPTIP_VEIL = "market_item_taptip_veil";
            const string MARKET_ITEM_TAP_TIP_BUTTON = "market_item_taptip_button";
            const string MARKET_ITEM_LEVEL_UNLOCK_TEXT = "market_item_unlock";
            const string MARKET_ITEM_PHASE_UNLOCK_CONTAINER = "market_item_event_container";
            const string MARKET_ITEM_PHASE_UNLOCK_TEXT = "market_item_event_text";
            const string MARKET_ITEM_PHASE_UNLOCK_ICON = "market_item_event_icon";
            const string MARKET_ITEM_LOCK_ICON = "market_item_lock_icon";
            const string MARKET_ITEM_CAP_TEXT = "market_item_cap_text";
            const string MARKET_ITEM_BUY_BUTTON = "market_item_button";
            const string MARKET_ITEM_IP_ICON = "market_item_ip_icon";
            const string MARKET_ITEM_SHOW_ACTIVE = "market_item_topbar_show_active";
            const string MARKET_ITEM_STORAGE_CONTAINER = "market_item_storage_container";
            const string MARKET_ITEM_STORAGE_TEXT = "market_item_storage_amount_text";
            const string MARKET_ITEM_FILTER_ICON = "market_item_filter_icon";

            const string MARKET_ITEM_ICON_BUILDINGS = "filterBuilding";
            const string MARKET_ITEM_ICON_DECORATIONS = "filterDecoration";
            const string MARKET_ITEM_ICON_CHARACTERS = "filterCharacter";
            const string MARKET_ITEM_ICON_STORAGE = "filterStorage";
            const string MARKET_ITEM_ICON_EVENT = "filter_event";

            /// <summary>
            /// N0 format: no decimals, with the current culture's group separator, so 1500 shows as
            /// 1,500 in an English culture.
            /// </summary>
            const string MARKET_ITEM_COST_FORMAT = "{0:N0}";

            const string MARKET_ITEM_BANNER_PREMIUM = "market_premium_banner";
            const string MARKET_ITEM_BANNER_EVENT = "market_event_banner";
            const string MARKET_ITEM_BANNER_STORAGE = "market_item_storage_banner";

            const string MARKET_ITEM_RETURN_BUTTON = "market_item_return_button";
            const string MARKET_ITEM_DESCRIPTION = "market_item_desc";

            const string MARKET_ITEM_SOFT_TIMER_TEXT = "market_item_soft_timer_text";
            const string MARKET_ITEM_SOFT_TIMER_ICON = "market_item_soft_currency_icon";
            const string MARKET_ITEM_XP_TIMER_TEXT = "market_item_xp_timer_text";
            const string MARKET_ITEM_XP_TIMER_ICON = "market_item_xp_currency_icon";
            const string MARKET_ITEM_GENERATOR_TEXT_CONTAINER = "market_resource_container";

            const string IDLE_ANIMATION = "idle";
            const string BREATHING_ANIMATION = "breathing";
            const string TAP_ANIMATION = "tap";
            /// <summary>
            /// Icon animator state played while weighted rewards rotate; its clip length sets the
            /// rotation interval.
            /// </summary>
            const string WEIGHTED_REWARDS_ANIMATION = "mysteryBoxSwitch";

            IMarketItem item;
            object uxItemExtraData;

            Animator iconAnimator;

            Button buyButton = null;
            Text levelUnlockText = null;

            GameObject phaseUnlockContainer = null;
            Text phaseUnlockText = null;
            Image phaseUnlockIcon = null;

            /// <summary>
            /// Position in the weighted reward list of the icon currently shown during rotation.
            /// </summary>
            int weightedRewardIconIndex = 0;

            float mysteryBoxAnimationLength = 0.0f;

            /// <summary>
            /// Ends the rotation chain: the next queued callback sees it, resets it to false and
            /// does not reschedule.
            /// </summary>
            bool stopIncrementingMysteryBoxReward = false;
            /// <summary>
            /// Whether this card is the scroll target; drives the show-active indicator.
            /// </summary>
            bool showMe = false;

            public UXMarketItem(IMarketItem item, ItemContainer uxItemGrid, string itemUid, MarketplaceScreen screen, bool showMe = false)
                    : base(MARKET_ITEM_PREFIX + itemUid, itemUid, uxItemGrid, screen)
            {
                this.item = item;
                this.showMe = showMe;
            }

            public object UXItemExtraData
            {
                get
                {
                    return uxItemExtraData;
                }
            }

            /// <summary>
            /// Builds the card in a fixed order: backgrounds and veils, icon animator, tap-tip
            /// animator, filter icon, banners, scroll-target indicator, then text, cost and
            /// buttons. The stop flag is raised first so a rotation timer left from an earlier
            /// build ends at its next tick.
            /// </summary>
            protected override void BuildMainElements()
            {
                mysteryBoxAnimationLength = 0.0f;
                stopIncrementingMysteryBoxReward = true;
                uxItemExtraData = item; // extra data isn't actually set by an adapter, just here for consistency

                SetupBackgroundImages();

                // iconAnimator stays null when the icon has no Animator;
                // StartWeightedRewardsAnimation then returns without rotating.
                GameObject icon = Container.GetSubElement(elementId, MARKET_ITEM_ICON);
                iconAnimator = icon.GetComponent<Animator>();

                SetupTapTipAnimator();
                SetupFilterIcon();
                SetupBanners();

                ToggleShowMeIndication(showMe);

                BuildAvailableComponents(item.IsLocked);
            }

            /// <summary>
            /// Only entity items get banners. Each banner found is switched by its own flag
            /// (PremiumItem, IsEventItem, InStorage), so several can show at once.
            /// </summary>
            private void SetupBanners()
            {
                EntityItem entityItem = item as EntityItem;

                if (entityItem == null)
                {
                    return;
                }

                GameObject premiumBanner, eventBanner, storageBanner;

                // Premium banner
                if (Container.TryGetSubElement(elementId, MARKET_ITEM_BANNER_PREMIUM, out premiumBanner) && premiumBanner != null)
                {
                    premiumBanner.SetActive(entityItem.PremiumItem);
                }

                // Event banner
                if (Container.TryGetSubElement(elementId, MARKET_ITEM_BANNER_EVENT, out eventBanner) && eventBanner != null)
                {
                    eventBanner.SetActive(entityItem.IsEventItem);
                }

                // storage banner
                if (Container.TryGetSubElement(elementId, MARKET_ITEM_BANNER_STORAGE, out storageBanner) && storageBanner != null)
                {
                    storageBanner.SetActive(entityItem.InStorage);
                }
            }

            /// <summary>
            /// Chooses a category badge in priority order: storage, then event; for items with a
            /// final state, character when that state grants a character, otherwise building when
            /// the item is buildable or a landmark; then buildable or landmark; then decor. An item
            /// with a final state matching neither case, or of another type, gets no badge loaded
            /// here.
            /// </summary>
            private void SetupFilterIcon()
            {
                Image icon;
                if (Container.TryGetSubElement(elementId, MARKET_ITEM_FILTER_ICON, out icon))
                {
                    GameData gameData = Service.Get<GameData>();
                    EntityItem item = gameData.GetItemAs<EntityItem>(this.item.Uid);

                    if (item != null)
                    {
                        if (item.InStorage)
                        {
                            LoadIcon(icon, "UI/Textures/Icons/" + MARKET_ITEM_ICON_STORAGE);
                        }
                        else if (item.IsEventItem)
                        {
                            LoadIcon(icon, "UI/Textures/Icons/" + MARKET_ITEM_ICON_EVENT);
                        }
                        else if (!string.IsNullOrEmpty(item.FinalStateUid))
                        {
                            EntityItem finalState = gameData.GetItem<EntityItem>(item.FinalStateUid);
                            if (finalState != null)
                            {
                                if (!string.IsNullOrEmpty(finalState.CharacterReward))
                                {
                                    LoadIcon(icon, "UI/Textures/Icons/" + MARKET_ITEM_ICON_CHARACTERS);
                                }
                                else if (item.EntityType == "et_buildable" || item.EntityType == "et_landmark")
                                {
                                    LoadIcon(icon, "UI/Textures/Icons/" + MARKET_ITEM_ICON_BUILDINGS);
                                }
                            }
                        }
                        else if (item.EntityType == "et_buildable" || item.EntityType == "et_landmark")
                        {
                            LoadIcon(icon, "UI/Textures/Icons/" + MARKET_ITEM_ICON_BUILDINGS);
                        }
                        else if (item.EntityType == "et_decor")
                        {
                            LoadIcon(icon, "UI/Textures/Icons/" + MARKET_ITEM_ICON_DECORATIONS);
                        }
                    }
                }
                else
                {
                    Log.Error("MarketplaceScreen::SetupFilterIcon - Unable to find element {0}", MARKET_ITEM_FILTER_ICON);
                }
            }

            /// <summary>
            /// All four images are required; if any is missing the backgrounds keep the prefab's
            /// state. Locked items show the veils and hide the normal backgrounds, unlocked items
            /// the reverse; entity items then get premium or standard textures on whichever pair is
            /// visible.
            /// </summary>
            private void SetupBackgroundImages()
            {
                Image veilObject;

                if (!Container.TryGetSubElement(elementId, MARKET_ITEM_VEIL, out veilObject))
                {
                    return;
                }

                Image taptipVeilObject;

                if (!Container.TryGetSubElement(elementId, MARKET_ITEM_TAPTIP_VEIL, out taptipVeilObject))
                {
                    return;
                }

                Image background;

                if (!Container.TryGetSubElement(elementId, MARKET_ITEM_BG, out background))
                {
                    return;
                }

                Image tapTipBackground;

                if (!Container.TryGetSubElement(elementId, MARKET_ITEM_TAPTIP_BG, out tapTipBackground))
                {
                    return;
                }

                veilObject.gameObject.SetActive(item.IsLocked);
                taptipVeilObject.gameObject.SetActive(item.IsLocked);
                background.gameObject.SetActive(!item.IsLocked);
                tapTipBackground.gameObject.SetActive(!item.IsLocked);

                EntityItem entityItem = item as EntityItem;
                if (entityItem == null)
                {
                    return;
                }

                if (item.IsLocked)
                {
                    if (entityItem.PremiumItem)
                    {
                        LoadIcon(veilObject, "UI/Textures/visualStyle/marketPremiumCardLockedBg");
                        LoadIcon(taptipVeilObject, "UI/Textures/visualStyle/marketPremiumCardLockedBg");
                    }
                    else
                    {
                        LoadIcon(veilObject, "UI/Textures/visualStyle/marketLockedBg");
                        LoadIcon(taptipVeilObject, "UI/Textures/visualStyle/marketLockedBg");
                    }
                }
                else if (entityItem.PremiumItem)
                {
                    LoadIcon(background, "UI/Textures/visualStyle/marketPremiumCardBg");
                    LoadIcon(tapTipBackground, "UI/Textures/visualStyle/marketPremiumCardBg");
                }
                else
                {
                    LoadIcon(background, "UI/Textures/visualStyle/marketCardBg");
                    LoadIcon(tapTipBackground, "UI/Textures/visualStyle/marketCardBg");
                }
            }

            /// <summary>
            /// Resets the card to a default first (cost, level text and phase container hidden,
            /// rotation stopped), then branches on levelLocked. A locked card shows unlock text,
            /// the idle animation and no storage count; an unlocked card shows its cost unless
            /// stored, plus the storage count, cap text and breathing animation. The lock icon, buy
            /// button and both tap-tip buttons are wired for every card.
            /// </summary>
            void BuildAvailableComponents(bool levelLocked)
            {
                SetTitle(MARKET_ITEM_TITLE);
                SetIcon(MARKET_ITEM_ICON, "UI/Textures/Icons/");
                SetContentGroupIcon(MARKET_ITEM_IP_ICON);
                SetDescription(MARKET_ITEM_DESCRIPTION);
                SetCharacterIcon(MARKET_ITEM_CHARACTER_ICON);
                SetTimerGenerationTexts();
                // The unlock elements are cached in fields because ShowUnlockText checks all four
                // before writing anything.
                Container.TryGetSubElement(elementId, MARKET_ITEM_LEVEL_UNLOCK_TEXT, out levelUnlockText);

                Container.TryGetSubElement(elementId, MARKET_ITEM_PHASE_UNLOCK_CONTAINER, out phaseUnlockContainer);
                Container.TryGetSubElement(elementId, MARKET_ITEM_PHASE_UNLOCK_TEXT, out phaseUnlockText);
                Container.TryGetSubElement(elementId, MARKET_ITEM_PHASE_UNLOCK_ICON, out phaseUnlockIcon);

                HideCost(MARKET_ITEM_COST, MARKET_ITEM_CURRENCY_ICON); // default state

                if (levelUnlockText != null)
                {
                    levelUnlockText.gameObject.SetActive(false);
                }

                if (phaseUnlockContainer != null)
                {
                    phaseUnlockContainer.SetActive(false);
                }

                // Clears any rotation from an earlier build before the locked or unlocked
                // animation is chosen.
                StopWeightedRewardsAnimation();

                if (levelLocked)
                {
                    HideCost(MARKET_ITEM_COST, MARKET_ITEM_CURRENCY_ICON);
                    ShowUnlockText();
                    SetupAnimation(IDLE_ANIMATION);
                    ToggleStorageText(false);
                }
                else
                {
                    if (item.InStorage)
                    {
                        HideCost(MARKET_ITEM_COST, MARKET_ITEM_CURRENCY_ICON);
                    }
                    else
                    {
                        SetCost(MARKET_ITEM_COST, MARKET_ITEM_CURRENCY_ICON);
                    }
                    ToggleStorageText(item.InStorage);
                    SetCapText();
                    SetupAnimation(BREATHING_ANIMATION);
                }

                ToggleLockIcon(levelLocked);

                SetupBuyButton();

                // Entering the tap-tip state starts the reward rotation and leaving it stops the
                // rotation, so the rotation runs only while the tap tip is open.
                taptipFlipButton = Container.GetSubElement<Button>(elementId, MARKET_ITEM_TAP_TIP_BUTTON);
                AddListener(taptipFlipButton.onClick, () =>
                {
                    if (screen.audioManager != null)
                    {
                        screen.audioManager.PlaySound("UI/MarketPlaceLearnMore", string.Empty);
                    }

                    AnimateToTapTipState();

                    StartWeightedRewardsAnimation();
                });

                taptipReturnButton = Container.GetSubElement<Button>(elementId, MARKET_ITEM_RETURN_BUTTON);
                AddListener(taptipReturnButton.onClick, () =>
                {
                    if (screen.audioManager != null)
                    {
                        screen.audioManager.PlaySound("UI/MarketPlaceLearnMore", string.Empty);
                    }

                    AnimateFromTapTipState();

                    StopWeightedRewardsAnimation();
                });
            }

            /// <summary>
            /// Starts cycling the card icon through the item's weighted rewards. It needs an entity
            /// item with a weighted reward, GameEvents, an icon animator and a non-zero clip
            /// length; otherwise it returns before the timer starts. The first switch fires at 95%
            /// of the clip, e.g. 1.9 s for a 2 s clip, and later ones every full clip length from
            /// IncrementWeightedRewardIcon.
            /// </summary>
            private void StartWeightedRewardsAnimation()
            {
                EntityItem entityItem = item as EntityItem;

                if (entityItem == null)
                {
                    return;
                }

                if (!entityItem.HasWeightedReward)
                {
                    return;
                }

                GameEvents gameEvent = Service.Get<GameEvents>();

                if (gameEvent == null)
                {
                    return;
                }

                if (iconAnimator == null)
                {
                    return;
                }

                weightedRewardIconIndex = 0;
                SetWeightedRewardIcon(weightedRewardIconIndex);
                mysteryBoxAnimationLength = Utilities.GetAnimationClipLength(iconAnimator, WEIGHTED_REWARDS_ANIMATION);

                if (mysteryBoxAnimationLength == 0.0f)
                {
                    Log.Error("Animation length not found: {0}", WEIGHTED_REWARDS_ANIMATION);
                    return;
                }

                stopIncrementingMysteryBoxReward = false;

                TimedEvent timedEvent = gameEvent.StartTimedEvent(mysteryBoxAnimationLength * 0.95f, () =>
                {
                    IncrementWeightedRewardIcon(entityItem);
                });

                // Replaces any timer already stored for this Uid; the dictionary keeps only the
                // latest one, which StopWeightedRewardsAnimation and Close clear.
                if (screen.rotatingRewardEvents.ContainsKey(item.Uid))
                {
                    screen.rotatingRewardEvents[item.Uid] = timedEvent;
                }
                else
                {
                    screen.rotatingRewardEvents.Add(item.Uid, timedEvent);
                }

                SetupAnimation(WEIGHTED_REWARDS_ANIMATION);
            }


			/// <summary>
			/// One tick of the rotation chain. If the stop flag is set or the screen is hidden, it
			/// resets the flag and ends the chain. Otherwise the index advances modulo the reward
			/// count (with 3 rewards: 0, 1, 2, 0), the icon updates, and the next tick is scheduled
			/// only while this Uid still has an entry, so removing the entry also ends the chain.
			/// </summary>
			private void IncrementWeightedRewardIcon(EntityItem entityItem)
            {
                if (stopIncrementingMysteryBoxReward || !screen.Visible)
                {
                    stopIncrementingMysteryBoxReward = false;
                    return;
                }

                weightedRewardIconIndex++;
                weightedRewardIconIndex %= entityItem.WeightedRewardItem.WeightedRewards.Count;

                SetWeightedRewardIcon(weightedRewardIconIndex);

                GameEvents gameEvent = Service.Get<GameEvents>();

                if (gameEvent != null && screen.rotatingRewardEvents.ContainsKey(item.Uid))
                {
					screen.rotatingRewardEvents[item.Uid] = gameEvent.StartTimedEvent(mysteryBoxAnimationLength, () =>
					{
						IncrementWeightedRewardIcon(entityItem);
					});
                }
            }

            /// <summary>
            /// Loads the icon of the reward at the given position. The entry's key is parsed with
            /// GameData.ParseReward to get a Uid, which must resolve to a GameItem with a non-empty
            /// Icon; any failed step returns and leaves the current icon in place.
            /// </summary>
            protected void SetWeightedRewardIcon(int index)
            {
                Image iconImage;

                if (!Container.TryGetSubElement(elementId, MARKET_ITEM_ICON, out iconImage))
                {
                    return;
                }

                EntityItem entityItem = item as EntityItem;

                if (entityItem == null)
                {
                    return;
                }

                GameData gameData = Service.Get<GameData>();

                if (gameData == null)
                {
                    return;
                }

                if (!entityItem.HasWeightedReward || entityItem.WeightedRewardItem.WeightedRewards.Count == 0)
                {
                    return;
                }

                index = Mathf.Clamp(index, 0, entityItem.WeightedRewardItem.WeightedRewards.Count);

                int quantity;
                string uid;
                GameData.ScalarOperation op;
                GameData.ParseReward(entityItem.WeightedRewardItem.WeightedRewards[index].Key, out quantity, out uid, out op);

                BaseItem rewardItem;

                if (!gameData.TryGetItem(uid, out rewardItem))
                {
                    Log.Error("Unable to find base item for rewardUid: ", uid);
                    return;
                }

                GameItem gameItem = rewardItem as GameItem;

                if (gameItem == null)
                {
                    Log.Error("Unable to convert to game item for rewardUid: ", uid);
                    return;
                }

                if (string.IsNullOrEmpty(gameItem.Icon))
                {
                    Log.Error("{0} does not have an icon specified", gameItem.Icon);
                    return;
                }

                LoadIcon(iconImage, "UI/Textures/Icons/" + gameItem.Icon);
            }

            /// <summary>
            /// Returns the card to its idle animation and normal icon, raises the stop flag for a
            /// callback already queued, and clears and removes this Uid's timer.
            /// BuildAvailableComponents also calls it, so a freshly built card starts without
            /// rotation.
            /// </summary>
            private void StopWeightedRewardsAnimation()
            {
                SetupAnimation(IDLE_ANIMATION);
                SetIcon(MARKET_ITEM_ICON, "UI/Textures/Icons/");

                stopIncrementingMysteryBoxReward = true;

                if (screen.rotatingRewardEvents.ContainsKey(item.Uid))
                {
                    screen.rotatingRewardEvents[item.Uid].Clear();
                    screen.rotatingRewardEvents.Remove(item.Uid);
                }
            }

            void ToggleShowMeIndication(bool show)
            {
                GameObject showActiveIndicator = Container.GetSubElement(elementId, MARKET_ITEM_SHOW_ACTIVE);
                showActiveIndicator.SetActive(show);
            }

            /// <summary>
            /// Plays the state only when the animator is active, enabled and initialized; otherwise
            /// it queues the same call for the next frame and checks again, repeating until those
            /// conditions hold.
            /// </summary>
            void SetupAnimation(string animationName)
            {
                if (iconAnimator != null && iconAnimator.isActiveAndEnabled && iconAnimator.isInitialized)
                {
                    iconAnimator.Play(animationName);
                }
                else
                {
                    GameEvents gameEvent = Service.Get<GameEvents>();
                    if (gameEvent != null)
                    {
                        gameEvent.RunNextFrame(() =>
                        {
                            SetupAnimation(animationName);
                        });
                    }
                }
            }

            void SetTitle(string subElementName)
            {
                Text titleText = Container.GetSubElement<Text>(elementId, subElementName);
                titleText.text = item.Title;
            }

            void SetDescription(string subElementName)
            {
                Text descriptionText = Container.GetSubElement<Text>(elementId, subElementName);
                descriptionText.text = item.Description;
            }

            /// <summary>
            /// Shows the price with its currency. The text starts at 0, then each Cost entry whose
            /// operation is ADD sets the currency icon (when its Uid is a PlayerScalarItem) and the
            /// amount; other entries are skipped, so with several ADD entries the last one shows.
            /// Example: a single ADD entry of 1500 displays 1,500.
            /// </summary>
            void SetCost(string costLabel, string costIcon)
            {
                Text costText = Container.GetSubElement<Text>(elementId, costLabel);
                costText.text = string.Format(MARKET_ITEM_COST_FORMAT, 0);
                costText.gameObject.SetActive(true);

                foreach (string costValue in item.Cost)
                {
                    int qty;
                    string uid;
                    GameData.ScalarOperation op;
                    GameData.ParseReward(costValue, out qty, out uid, out op);

                    if (op != GameData.ScalarOperation.ADD)
                        continue;

                    PlayerScalarItem scalarItem = Service.Get<GameData>().GetItem<PlayerScalarItem>(uid);
                    if (scalarItem != null)
                    {
                        Image iconImage = Container.GetSubElement<Image>(elementId, costIcon);
                        if (iconImage != null)
                            LoadIcon(iconImage, "UI/Textures/Icons/" + scalarItem.Icon);
                    }

                    costText.text = string.Format(MARKET_ITEM_COST_FORMAT, qty);
                }
            }

            /// <summary>
            /// The image component is disabled first; storage items, items without a character
            /// reward, and lookups that fail all return with it disabled. Otherwise the default
            /// outfit of the rewarded character supplies the portrait.
            /// </summary>
            void SetCharacterIcon(string subElementName)
            {
                Image characterIconImage = Container.GetSubElement<Image>(elementId, MARKET_ITEM_CHARACTER_ICON);
                characterIconImage.enabled = false;

                EntityItem entityItem = item as EntityItem;
                if (entityItem == null)
                {
                    return;
                }

                if (item.InStorage)
                {
                    characterIconImage.enabled = false;
                    return;
                }

                GameData gameData = Service.Get<GameData>();

                // Staged items take their character reward from their final state.
                if (!string.IsNullOrEmpty(entityItem.FinalStateUid) && entityItem.Uid != entityItem.FinalStateUid)
                {
                    entityItem = gameData.GetItem<EntityItem>(entityItem.FinalStateUid);
                }

                if (entityItem == null || string.IsNullOrEmpty(entityItem.CharacterReward))
                {
                    return;
                }

                CharacterItem characterItem = gameData.GetItem<CharacterItem>(entityItem.CharacterReward);

                if (characterItem == null)
                {
                    return;
                }

                OutfitItem defaultOutfit = gameData.GetItem<OutfitItem>(characterItem.DefaultOutfit);
                if (defaultOutfit != null && !string.IsNullOrEmpty(defaultOutfit.FullPortrait))
                    LoadIcon(characterIconImage, "UI/Textures/ui_character/" + defaultOutfit.LowResPortrait);
            }

            /// <summary>
            /// Fills the generator line for entity items whose final state has sequence steps: the
            /// first step's action time, formatted to its largest unit, and that step's rewards.
            /// Soft currency and the event currency go to the soft slot, xp to the xp slot, and
            /// other rewards are ignored. Weighted-reward items and items without steps hide the
            /// line; non-entity items leave it unchanged.
            /// </summary>
            void SetTimerGenerationTexts()
            {
                GameData gameData = Service.Get<GameData>();
                if (gameData == null)
                {
                    Log.Error("GameData null in MarketPlaceScreen");
                    return;
                }

                EntityItem item = this.item as EntityItem;
                if (item != null)
                {
                    if (!string.IsNullOrEmpty(item.FinalStateUid) && item.Uid != item.FinalStateUid)
                    {
                        item = gameData.GetItem<EntityItem>(item.FinalStateUid);
                    }

                    if (item != null && item.Sequence != null && item.Sequence.Steps != null && item.Sequence.Steps.Count > 0 && !item.HasWeightedReward)
                    {
                        ToggleGeneratorText(true);

                        string generationRate = Utilities.FormatTimeLargestMeasurementOnly((int)item.Sequence.Steps[0].ActionTime);

                        for (int i = 0; i < item.Sequence.Steps[0].Rewards.Count; i++)
                        {
                            string uid;
                            int quantity;
                            GameData.ScalarOperation op;
                            GameData.ParseReward(item.Sequence.Steps[0].Rewards[i], out quantity, out uid, out op);
                            
                            if (uid == "soft" || IsUidEventCurrency(uid))
                            {
                                SetGeneratorFields(MARKET_ITEM_SOFT_TIMER_TEXT, MARKET_ITEM_SOFT_TIMER_ICON, generationRate, quantity, uid);
                            }
                            if (uid == "xp")
                            {
                                SetGeneratorFields(MARKET_ITEM_XP_TIMER_TEXT, MARKET_ITEM_XP_TIMER_ICON, generationRate, quantity, uid);
                            }
                        }
                    }
                    else
                    {
                        ToggleGeneratorText(false);
                    }
                }
            }

            /// <summary>
            /// Writes the text, then the icon: the event currency uses the screen's tertiary
            /// currency icon, anything else the icon of its PlayerScalarItem.
            /// </summary>
            void SetGeneratorFields(string textField, string iconField, string generationRate, int amount, string uid)
            {
                SetGeneratorText(textField, generationRate, amount);

                if (IsUidEventCurrency(uid))
                {
                    SetGeneratorIcon(iconField, "UI/Textures/Icons/" + screen.tertiaryCurrency.Icon);
                    return;
                }

                GameData gameData = Service.Get<GameData>();

                if (gameData == null)
                {
                    Log.Error("GameData null in MarketPlaceScreen");
                    return;
                }

                PlayerScalarItem playerScalar;
                if (gameData.TryGetItem<PlayerScalarItem>(uid, out playerScalar) && playerScalar != null)
                {
                    SetGeneratorIcon(iconField, "UI/Textures/Icons/" + playerScalar.Icon);
                }
            }

            /// <summary>
            /// Joins the amount, the localized marketplace_every string and the rate with single
            /// spaces, so an amount of 25 starts the line with "25 ".
            /// </summary>
            void SetGeneratorText(string subElementName, string generationRate, int amount)
            {
                Text generatorText = Container.GetSubElement<Text>(elementId, subElementName);

                string every = Service.Get<StringData>().GetString("marketplace_every");

                generatorText.text = amount.ToString() + " " + every + " " + generationRate;

                generatorText.gameObject.SetActive(true);
            }

            void SetGeneratorIcon(string subElementName, string iconPath)
            {
                Image iconImage;

                if (Container.TryGetSubElement(elementId, subElementName, out iconImage) && iconImage != null)
                {
                    LoadIcon(iconImage, iconPath);
                }
            }

            /// <summary>
            /// Matches only the screen's current tertiary currency; false when there is none.
            /// </summary>
            bool IsUidEventCurrency(string uid)
            {
                if (screen.tertiaryCurrency == null)
                {
                    return false;
                }

                return screen.tertiaryCurrency.Uid == uid;
            }

            void ToggleGeneratorText(bool visible)
            {
                GameObject genContainer = Container.GetSubElement(elementId, MARKET_ITEM_GENERATOR_TEXT_CONTAINER);
                genContainer.SetActive(visible);
            }

            void HideCost(string costLabel, string costIcon)
            {
                Text costText = Container.GetSubElement<Text>(elementId, costLabel);
                costText.gameObject.SetActive(false);
                Image currencyIcon = Container.GetSubElement<Image>(elementId, costIcon);
                currencyIcon.gameObject.SetActive(false);
            }

            /// <summary>
            /// Shows or hides the storage indicator; when shown, the text is the count of this
            /// entity in storage, or empty without a StorageModule.
            /// </summary>
            void ToggleStorageText(bool on)
            {
                GameObject storageIndicator;
                if (Container.TryGetSubElement(elementId, MARKET_ITEM_STORAGE_CONTAINER, out storageIndicator) && storageIndicator != null)
                {
                    storageIndicator.SetActive(on);
                }

                Text storageText;
                if (on && Container.TryGetSubElement(elementId, MARKET_ITEM_STORAGE_TEXT, out storageText) && storageText != null)
                {
                    storageText.text = screen.storageModule == null ? string.Empty : screen.storageModule.CountInStorage(item as EntityItem).ToString();
                }
            }

            /// <summary>
            /// Shows why a card is locked; all four unlock elements are required. When the required
            /// event phase is unlocked it shows a level message: the absolute UnlockLevel if the
            /// item has no content group, RelativeUnlockLevel if that is above 0, else the content
            /// group's title. Otherwise it shows the phase title and the active event's icon.
            /// </summary>
            void ShowUnlockText()
            {
                if (levelUnlockText == null || phaseUnlockIcon == null || phaseUnlockContainer == null || phaseUnlockText == null)
                {
                    return;
                }

                if (item.IsRequiredEventPhaseUnlocked)
                {
                    string levelRequiredMessage = Service.Get<StringData>().GetString("marketplace_level_unlock_text");
                    int levelRequired = item.UnlockLevel;

                    if (string.IsNullOrEmpty(item.ContentGroup))
                    {
                        levelUnlockText.text = levelRequiredMessage + " " + levelRequired;
                    }
                    else if (item.RelativeUnlockLevel > 0)
                    {
                        levelUnlockText.text = levelRequiredMessage + " " + item.RelativeUnlockLevel;
                    }
                    else
                    {
                        ContentGroupItem contentGroup = Service.Get<GameData>().GetItem<ContentGroupItem>(item.ContentGroup);
                        levelUnlockText.text = contentGroup.Title;
                    }

                    levelUnlockText.gameObject.SetActive(true);
                    phaseUnlockContainer.SetActive(false);
                }
                else
                {
                    GameData gameData = Service.Get<GameData>();
                    if (gameData == null)
                    {
                        return;
                    }

                    WorldEventPhaseItem phase;
                    if (gameData.TryGetItem<WorldEventPhaseItem>(item.EventPhaseUid, out phase) && phase != null)
                    {
                        phaseUnlockText.text = phase.Title;
                    }

                    GamePlayer player = Service.Get<GamePlayer>();
                    if (player != null)
                    {
                        WorldEventModule worldEventModule = player.GetModule<WorldEventModule>();
                        if (worldEventModule != null && worldEventModule.ActiveEvent != null)
                        {
                            LoadIcon(phaseUnlockIcon, "UI/Textures/Icons/" + worldEventModule.ActiveEvent.EventItem.EventIcon);
                        }
                    }
                    levelUnlockText.gameObject.SetActive(false);
                    phaseUnlockContainer.SetActive(true);
                }
            }

            void ToggleLockIcon(bool show)
            {
                Image lockIcon = Container.GetSubElement<Image>(elementId, MARKET_ITEM_LOCK_ICON);
                lockIcon.gameObject.SetActive(show);
            }

            /// <summary>
            /// Only for entities with PlacementCap above 0: shows the placed count over the cap (2
            /// placed of 5 gives "2/5"), or an empty string for stored items, in the text.valid
            /// color.
            /// </summary>
            void SetCapText()
            {
                EntityItem buildable = item as EntityItem;

                if (buildable != null && buildable.PlacementCap > 0)
                {
                    Text capText = Container.GetSubElement<Text>(elementId, MARKET_ITEM_CAP_TEXT);
                    if (capText != null)
                    {
                        capText.text = string.Empty;
                        if (!buildable.InStorage)
                        {
                            capText.text = string.Format("{0}/{1}", buildable.AmountInWorld, buildable.PlacementCap);
                        }

                        capText.color = Service.Get<UXSettings>().GetColor("text.valid");

                        capText.gameObject.SetActive(true);
                    }
                }
            }

            void SetupBuyButton()
            {
                buyButton = Container.GetSubElement<Button>(elementId, MARKET_ITEM_BUY_BUTTON);
                AddListener(buyButton.onClick, OnBuyButtonClicked);
            }

            /// <summary>
            /// Ignores clicks after close and after a purchase has started, so repeated taps start
            /// one purchase. When CanBuy passes it marks the purchase, plays the tap animation and
            /// sound, and asks the player to begin placing the entity; on success the tutorial
            /// segment is completed and the screen closes with true. If placement returns false the
            /// flag stays set and the screen stays open. When CanBuy fails for an unlocked item,
            /// the not-enough screen opens and this one closes with false.
            /// </summary>
            private void OnBuyButtonClicked()
            {
                if (screen.IsClosed)
                {
                    return;
                }

                if (screen.PurchasedSomething)
                    return;

                if (item.CanBuy())
                {
                    screen.PurchasedSomething = true;

                    if (iconAnimator != null)
                    {
                        iconAnimator.Play(TAP_ANIMATION);
						if (screen.audioManager != null)
						{
							screen.audioManager.PlaySound("UI/MarketPlaceSelectPurchase", string.Empty);
						}
                    }

                    if (Service.Get<GamePlayer>().BeginPurchasedEntityPlacement(item as EntityItem))
                    {
                        screen.tutorialSegmentCompleted = true;
                        screen.Close(true);
                    }
                }
                else if (!item.IsLocked)
                {
                    UXUtils.ShowNotEnoughScreen(item.Cost, item.Uid);
                    screen.Close(false);
                }
            }

            /// <summary>
            /// Points the tutorial arrow at the card's main icon in place of the target passed in.
            /// </summary>
            public override void ShowTutorialArrow(GameObject shroudTarget = null)
            {
                base.ShowTutorialArrow(mainIcon.gameObject);
            }

            /// <summary>
            /// Scroll-view tutorials bypass all filters and show only their target Uid. Items not
            /// in storage are hidden when capped, part of the active sale promotion, event items
            /// whose event isn't active, or hidden; stored items skip those checks. Then both
            /// filters must pass: content group "all" or equal to ContentGroup, and category "all"
            /// or matching. Example: category decor with content group all shows an et_clearable
            /// entity.
            /// </summary>
            public override bool ShouldShow()
            {
                if (item == null)
                    return false;

                // Don't check filters on scrollview tutorials, because it will cause you to remove the target
                if (screen.IsScrollViewTutorialTarget(Container.name))
                {
                    if (!screen.IsScrollViewTutorialUid(item.Uid))
                        return false;

                    return true;
                }

                if (!item.InStorage)
                {
                    if (item.IsCapped)
                    {
                        return false;
                    }

                    GamePlayer player = Service.Get<GamePlayer>();
                    if (player != null)
                    {
                        SaleModule saleModule = player.GetModule<SaleModule>();
                        if (saleModule != null && saleModule.ActivePromotion != null)
                        {
                            //hide item if its in the current promotion
                            if (saleModule.ActivePromotion.ContainsEntityInPromotion(item.Uid))
                            {
                                return false;
                            }
                        }
                    }

                    //dont show this item in marketplace if its an event item and the event is not active
                    if (item.IsEventItem && !item.IsAssociatedEventActive)
                    {
                        return false;
                    }
                    else if (item.IsHidden)
                    {
                        return false;
                    }
                }

                // Stays false when entityFilter names no known category or the item isn't an
                // EntityItem, so such items are hidden under any category other than all.
                bool entityFilterMatches = false;

                if (screen.entityFilter != "all")
                {
                    GameData gameData = Service.Get<GameData>();
                    if (gameData != null)
                    {
                        EntityItem entityItem = gameData.GetItemAs<EntityItem>(item.Uid);

                        if (entityItem != null)
                        {
                            switch (screen.entityFilter)
                            {
                                case "event":
                                    entityFilterMatches = entityItem.IsActiveEventItem;
                                    break;
                                case "building":
                                    // Buildings exclude entities that grant a character; those
                                    // match the character category instead.
                                    entityFilterMatches = !entityItem.HasCharacterReward() && (entityItem.EntityType == "et_buildable" || entityItem.EntityType == "et_landmark");
                                    break;
                                case "decor":
                                    entityFilterMatches = (entityItem.EntityType == "et_decor" || entityItem.EntityType == "et_clearable");
                                    break;
                                case "character":
                                    entityFilterMatches = entityItem.HasCharacterReward();
                                    break;
                                case "storage":
                                    entityFilterMatches = entityItem.InStorage;
                                    break;
                            }
                        }
                        else
                        {
                            Log.Error("MarketplaceScreen::ShouldShow - Market Item is null {0}", item.Uid);
                        }

                    }
                }

                //Only show market items that fall into the content group filter's filter and the entity filter's filter
                return ((screen.filter == "all" || screen.filter == item.ContentGroup) &&
                (screen.entityFilter == "all" || entityFilterMatches));

            }

            public override bool ShouldShowTutorialArrow()
            {
                return screen.IsScrollViewTutorialUid(item.Uid);
            }

            /// <summary>
            /// Non-market items compare as -1; market items use the item's own ordering.
            /// </summary>
            public override int CompareTo(IContainerItem other)
            {
                UXMarketItem uxItem = other as UXMarketItem;
                if (uxItem == null)
                    return -1;

                return item.CompareTo(uxItem.item);
            }
        }
        #endregion

        #region Nested type: UXContentGroupItem

        /// <summary>
        /// Tab for one content group. Its Toggle starts on when the screen's filter equals the
        /// group Uid and passes every change to ToggleContentGroupFilter; both tab images get the
        /// group's MarketTabIcon, or are disabled with an error when it is empty.
        /// </summary>
        private class UXContentGroupItem : ContainerItem<MarketplaceScreen>
        {
            protected const string ITEM_IMAGE = "ip_tab_image";
            protected const string ITEM_ICON = "ip_tab_icon";

            protected const string ALL_TAB_ICON_PATH = "ip_tab_all_icon";

            protected Image icon1;
            protected Image icon2;

            /// <summary>
            /// Name-only constructor, used by UXAllContentGroupsItem, which has no content group
            /// Uid.
            /// </summary>
            public UXContentGroupItem(string name, ItemContainer uxItemGrid, MarketplaceScreen screen)
                : base(name, uxItemGrid, screen)
            {

            }

            public UXContentGroupItem(ItemContainer uxItemGrid, MarketplaceScreen screen, string uid)
                : base("content_grid_item_" + uid, uid, uxItemGrid, screen)
            {

            }

            protected override void BuildMainElements()
            {
                ContentGroupItem cg = (ContentGroupItem)Item;

                Toggle contentGroupToggle = Container.GetSubElement<Toggle>(elementId, ITEM_ICON);
                if (screen.filter == cg.Uid)
                {
                    contentGroupToggle.isOn = true;
                }
                else
                {
                    contentGroupToggle.isOn = false;
                }

                AddListener(contentGroupToggle.onValueChanged, (val) =>
                {
                    screen.ToggleContentGroupFilter(cg.Uid, val);
                });

                icon1 = Container.GetSubElement<Image>(elementId, ITEM_IMAGE);
                icon2 = Container.GetSubElement<Image>(elementId, ITEM_ICON);

                if (!string.IsNullOrEmpty(cg.MarketTabIcon))
                {
                    LoadIcon(icon1, "UI/Textures/ipTabs/" + cg.MarketTabIcon);
                    LoadIcon(icon2, "UI/Textures/ipTabs/" + cg.MarketTabIcon);
                }
                else
                {
                    Log.Error("Marketplace screen ip tab is missing icon: " + cg.Uid);
                    icon1.enabled = false;
                    icon2.enabled = false;
                }
            }

            /// <summary>
            /// Drops the image references when the tab unloads.
            /// </summary>
            protected override void OnUnload()
            {
                icon1 = null;
                icon2 = null;
            }
        }

        /// <summary>
        /// The all tab: same layout as a group tab, but bound to the "all" filter and a fixed icon,
        /// without reading a content group item.
        /// </summary>
        private class UXAllContentGroupsItem : UXContentGroupItem
        {
            public UXAllContentGroupsItem(ItemContainer uxItemGrid, MarketplaceScreen screen)
                : base("content_grid_item_all", uxItemGrid, screen)
            {
            }

            protected override void BuildMainElements()
            {
                Toggle contentGroupToggle = Container.GetSubElement<Toggle>(elementId, ITEM_ICON);
                if (screen.filter == "all")
                {
                    contentGroupToggle.isOn = true;
                }
                else
                {
                    contentGroupToggle.isOn = false;
                }

                AddListener(contentGroupToggle.onValueChanged, (val) =>
                {
                    screen.ToggleContentGroupFilter("all", val);
                });

                icon1 = Container.GetSubElement<Image>(elementId, ITEM_IMAGE);
                icon2 = Container.GetSubElement<Image>(elementId, ITEM_ICON);

                LoadIcon(icon1, "UI/Textures/ipTabs/" + ALL_TAB_ICON_PATH);
                LoadIcon(icon2, "UI/Textures/ipTabs/" + ALL_TAB_ICON_PATH);
            }
        }

        /// <summary>
        /// Category toggle animated by an Animator on its button. Selection is held in
        /// buttonToggled; the Toggled setter plays transition states, Initialize snaps to a static
        /// state, and Reset deselects only when selected.
        /// </summary>
        private class UXEntityToggleButton
        {
            const string ANIM_SELECTED = "filterSelected";
            const string ANIM_UNSELECTED = "filterUnselected";
            const string ANIM_SELECTED_STATE = "filterSelectedState";
            const string ANIM_UNSELECTED_STATE = "filterUnselectedState";


            Button button;
            Animator animator;
            bool buttonToggled = false;
            MarketplaceScreen screenOwner = null;

            string filterType = string.Empty;

            public string FilterType
            {
                get
                {
                    return filterType;
                }
            }

            /// <summary>
            /// Setting the value plays filterSelected or filterUnselected even when it doesn't
            /// change.
            /// </summary>
            public bool Toggled
            {
                get
                {
                    return buttonToggled;
                }
                set
                {
                    buttonToggled = value;

                    if (buttonToggled)
                    {
                        SetAnimState(ANIM_SELECTED);
                    }
                    else
                    {
                        SetAnimState(ANIM_UNSELECTED);
                    }
                }
            }

            /// <summary>
            /// Does nothing when already unselected; doAnimate false snaps to the unselected state
            /// instead of playing the transition.
            /// </summary>
            public void Reset(bool doAnimate = true)
            {
                if (buttonToggled)
                {
                    if (doAnimate)
                    {
                        SetAnimState(ANIM_UNSELECTED);
                    }
                    else
                    {
                        SetAnimState(ANIM_UNSELECTED_STATE);
                    }
                    buttonToggled = false;
                }
            }

            void SetAnimState(string anim)
            {
                if (animator != null)
                {
                    animator.Play(anim);
                }
            }

            public UXEntityToggleButton(MarketplaceScreen screen, Button button, string filterType, bool on = false)
            {
                this.screenOwner = screen;
                this.button = button;
                this.filterType = filterType;
                this.buttonToggled = on;
            }

            /// <summary>
            /// Finds the Animator (logging when absent, after which animation calls do nothing),
            /// snaps to the start state and adds the click handler. A click on a selected button
            /// sets the category back to all; on an unselected one it sets its own type and syncs
            /// every button. The caller's callback runs after either branch.
            /// </summary>
            public void Initialize(System.Action onClick)
            {
                animator = button.gameObject.GetComponent<Animator>();

                if (animator == null)
                {
                    Log.Error("MarketplaceScreen::UXEntityToggleButton - Unable to find animator for {0}", button.gameObject.name);
                }

                if (buttonToggled)
                {
                    SetAnimState(ANIM_SELECTED_STATE);
                }
                else
                {
                    SetAnimState(ANIM_UNSELECTED_STATE);
                }

                button.onClick.AddListener(() =>
                {
                    Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
                    // Clicking the active category again turns the category filter off.
                    if (this.Toggled)
                    {
                        screenOwner.entityFilter = "all";
                        Toggled = false;
                    }
                    else
                    {
                        screenOwner.entityFilter = filterType;
                        screenOwner.SetFilterButtonsByFilterType(screenOwner.entityFilter);
                    }

                    onClick.Invoke();
                });
            }
        }
        #endregion
    }
}
