/*
 * Lets the player pick the outfit (facade) shown on a placed building, with a side panel for the
 * picked facade and buttons to apply, craft or buy it. When the screen loads it fills a grid with
 * one UXFacadeItem per facade of the entity's state-machine item instance. Selecting a grid item
 * calls back into SelectFacade, which fills the description and production panels and swaps
 * between the owned view and the locked crafting view. Applying a facade can first open a reset
 * warning if the building's current sequence is long, far enough along and still due non-ignored
 * rewards. That warning's countdown is driven by GameEvents.GameTimeUpdate; the handler is added
 * when the warning opens and removed when it closes or finishes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.UX.Elements.Container;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.UX.Screens.ScreenHelpers;
using Princess.Game.World;
using Princess.Game.World.Module;

using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Modal window screen for one building entity; it lives in the WINDOW depth layer and queues
    /// with character task screens.
    /// </summary>
    public class FacadeSelectionScreen : ClosableScreen
    {
        /// <summary>
        /// Resource path handed to the base screen constructor; the element ids below are looked up
        /// in the UI it names.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/Barnraising/ui_barn_raising";

        // Top Panel
        private const string UNLOCKED_CONTAINER = "barn_building_unlocked_container";
        /// <summary>
        /// Despite the field name lockedContainer, this id is the panel shown for facades the
        /// player does not own yet.
        /// </summary>
        private const string REQUEST_GRID = "barn_request_grid_container";

        /// <summary>
        /// Shown for owned facades; its active state is always the opposite of lockedContainer's
        /// after FinishChangeView.
        /// </summary>
        private GameObject unlockedContainer;
        UnityEngine.UI.Image buildingIcon;
        Text buildingDescription;
        Button changeButton;

        private const string BUILDING_DESCRIPTION_TEXT = "barn_building_desc_text";
        private const string BUILDING_ICON = "barn_building_icon";
        private const string CHANGE_BUTTON = "barn_request_change_button";

        // Locked Container
        GameObject lockedContainer;
        private const string BUY_BUTTON = "barn_request_buy_button";
        private const string UNLOCK_BUTTON = "barn_request_unlock_button";

        Button buyButton;
        Button unlockButton;

        /// <summary>
        /// Built last in OnScreenLoaded, after the grid items; it handles the crafting requirements
        /// and calls CraftFacade when completed.
        /// </summary>
        private ResourceDragGrid<FacadeSelectionScreen> resourceDragGrid;

        /// <summary>
        /// Grid of UXFacadeItem entries, one per facade of entityInstance.
        /// </summary>
        private ItemContainer facadeItemGrid;

        // Bottom Panel
        #region tokenIds

        #region Building Info
        private const string BUILDING_NAME = "title_text";
        private const string IP_ICON = "building_ip_icon";
        private const string IP_BACKGROUND_COLOR = "building_name_bg_ip";
        #endregion

        #region Production
        private const string PRODUCTION_ICON_ONE = "barn_building_produces_icon";
        private const string PRODUCTION_ICON_TWO = "barn_building_produces2_icon";
        private const string PRODUCTION_TEXT_ONE = "barn_building_produces_desc_text";
        private const string PRODUCTION_TEXT_TWO = "barn_building_produces2_desc_text";
        #endregion

        #region Unlockable
        private const string VIEW_TITLE_TEXT = "barn_request_text";
        private const string FACADE_ITEM_GRID = "barn_raising_grid";
        #endregion

        #region Animatable
        private const string VIEW_ANIMATOR_OBJECT = "barn_request";
        private const string TAPTIP_VIEW_ANIMATOR_OBJECT = "barn_request_animation_container";
        #endregion

        #region Reset Buy Panel
        private const string RESET_CONTAINER = "reset_container";
        private const string RESET_TIMER_TEXT = "reset_timer_text";
        private const string RESET_BUILDING_ICON = "reset_building_icon";
        private const string RESET_BUY_BUTTON = "reset_buy_button";
        private const string RESET_BUY_BUTTON_CURRENCY_ICON = "busy_item_buy_currency_icon";
        private const string RESET_BUY_BUTTON_CURRENCY_AMOUNT_TEXT = "busy_item_buy_currency_amount_text";
        private const string RESET_DECORATE_BUTTON = "reset_decorate_button";
        private const string RESET_CLOSE_BUTTON = "reset_close";
        private const string RESET_DONE_CONTAINER = "reset_timer_done_container";
        private const string RESET_COLLECT_BUTTON = "reset_collect_button";
        private const string RESET_REWARD_GRID = "task_rewards_grid";
        #endregion

        #region Reset Warning Constants
        /// <summary>
        /// Keys of ConstantItem game-data entries read by ShouldShowResetWarning; if either of the
        /// first two is missing, no warning is shown.
        /// </summary>
        private const string RESET_PROMPT_MIN_TIME = "FACADE_SELECT_RESET_PROMPT_MINIMUM_TIME";
        private const string RESET_PROMPT_PERCENT_THROUGH = "FACADE_SELECT_RESET_PROMPT_PERCENT_THROUGH";
        private const string RESET_PROMPT_IGNORE_LIST = "FACADE_SELECT_RESET_PROMPT_IGNORE_LIST";
        #endregion
        #endregion

        #region MonoBehaviours
        /// <summary>
        /// Cap on how many reward icons LoadRewardGridItems places in the reset warning.
        /// </summary>
        private const int MAX_REWARDS_SHOWN = 2;
        private Text viewTitleText;

        private Animator viewAnimator;
        private Animator taptipViewAnimator;
        private Image productionImageOne;
        private Image productionImageTwo;

        private Text productionTextOne;
        private Text productionTextTwo;

        /// <summary>
        /// Stays null when there is no player or no active world event, so no parsed reward uid
        /// matches it in SetProductionElements.
        /// </summary>
        private string eventCurrencyUid;
        private Entity entity;
        private EntityItem.Instance entityInstance;
        /// <summary>
        /// The facade whose details fill the panels; SelectFacade changes it and deselects the
        /// previous one.
        /// </summary>
        private UXFacadeItem selectedFacade;
        /// <summary>
        /// Facade uid to preselect in the grid; when empty, the building's active facade is
        /// preselected.
        /// </summary>
        private string targetFacadeUid;
        private StringData stringData;

        // reset prompt
        private GameObject resetWarningView;
        /// <summary>
        /// Read when the warning opens and used by CloseResetContainer to play "resetHide".
        /// </summary>
        private Animator resetContainerAnimator;
        private Image speedUpCostImage;
        private Text speedUpCostText;
        private GameObject timerDoneContainer;
        private Button collectButton;
        private Text resetWarningTimerRemaining;
        private ItemContainer rewardGrid;
        /// <summary>
        /// Set by ShouldShowResetWarning and read later by LoadRewardGridItems, so the warning has
        /// to be checked before it is shown.
        /// </summary>
        private List<string> filteredRewards;
        /// <summary>
        /// Makes sure the speed-up currency icon loads only once, not on every timer tick.
        /// </summary>
        private bool speedUpImageSet;

        #endregion



        /// <summary>
        /// Stores the entity and the preselected uid, then gets the item instance from the entity's
        /// state machine.
        /// </summary>
        public FacadeSelectionScreen(Entity entity, string targetFacadeUid = "") : base(PREFAB_PATH, true)
        {
            this.entity = entity;
            this.targetFacadeUid = targetFacadeUid;
            // With no state machine the constructor returns early, leaving entityInstance and
            // stringData null, and the later setup that reads entityInstance does not guard
            // against that.
            EntityStateMachineModule entityStateMachine = entity.GetModule<EntityStateMachineModule>();
            if (entityStateMachine == null)
            {
                Log.Error("Facade Selection Screen opened on an entity without a state machine");
                return;
            }

            entityInstance = entityStateMachine.ItemInstance;
            stringData = Service.Get<StringData>();
        }

        protected override DepthLayer Layer
        {
            get
            {
                return DepthLayer.WINDOW;
            }
        }

        public override string ScreenTypeName
        {
            get
            {
                return "FacadeSelectionScreen";
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get
            {
                return ScreenQueueOrder.CHARACTER_TASK_SCREEN;
            }
        }

        /// <summary>
        /// Hides the HUD while the screen is open and adds a handler to OnModalResult that shows it
        /// again.
        /// </summary>
        public override void Load()
        {
            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if (hud != null)
            {
                hud.PlayHideAnimation();
            }

            // The HUD reference is captured here, so the same HUD instance that was hidden is the
            // one shown again.
            OnModalResult += delegate (object result, object cookie) 
            {
                if (hud != null)
                {
                    hud.PlayShowAnimation();
                }
            };

            base.Load();
        }

        /// <summary>
        /// Builds the UI after the base screen has loaded. The order matters: the containers must
        /// be found first or the screen closes, the element lookups must run before the grid items
        /// select a facade, and the drag grid is built last.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            if(entity != null)
            {
                // The default zoom is replaced by the active facade's UiZoomValue when there is
                // one, so the camera frames the building at its current facade.
                float zoomValue = Cheats.LocationCameraUIBuildingZoomValue;
                if (entityInstance != null && entityInstance.ActiveFacadeItem != null)
                {
                    zoomValue = entityInstance.ActiveFacadeItem.UiZoomValue;
                }
                MoveCameraToInWorldCharacter(entity.EntityCenterWorld, CAMERA_TARGET, zoomValue);
            }

            // Both containers are required; if either is missing the screen closes right away.
            TryGetElement(UNLOCKED_CONTAINER, out unlockedContainer);
            TryGetElement(REQUEST_GRID, out lockedContainer);
            if (unlockedContainer == null || lockedContainer == null)
            {
                Log.Error("Unable to find main UI containers for FacadeSelection Screen - Closing");
                Close(null);
                return;
            }

            // The owned view starts visible; the first selection switches to the locked view if
            // needed.
            unlockedContainer.SetActive(true);
            lockedContainer.SetActive(false);

            GameObject viewContainer;
            // The main animator is optional at lookup time, but ChangeView and FinishChangeView
            // call Play on it when animating.
            if (TryGetElement(VIEW_ANIMATOR_OBJECT, out viewContainer) && viewContainer != null)
            {
                viewAnimator = viewContainer.GetComponent<Animator>();
                if(viewAnimator == null)
                {
                    Log.Error("FacadeSelectionScreen: could not find animator for object {0}", VIEW_ANIMATOR_OBJECT);
                }
            }

            GameObject taptipViewContainer;
            if (TryGetElement(TAPTIP_VIEW_ANIMATOR_OBJECT, out taptipViewContainer) && taptipViewContainer != null)
            {
                taptipViewAnimator = taptipViewContainer.GetComponent<Animator>();
            }

            // Must run before any selection happens, because SetProductionElements compares reward
            // uids with eventCurrencyUid.
            GetEventCurrencyUid();

            SetUpStaticFields();
            GetUnlockedElements();            
            GetLockedElements();
            GetProductionElements();
            LoadFacadeSelectGrid();
            LoadFacadeSelectGridItems();
            // The "barn_" prefix, this screen, a predicate that always returns false, the building
            // item uid and CraftFacade as the completion callback are passed to the drag grid.
            resourceDragGrid = new ResourceDragGrid<FacadeSelectionScreen>("barn_", this, delegate() { return false; }, entityInstance.Item.Uid, CraftFacade);
        }

        /// <summary>
        /// Reads the currency uid of the player's active world event; it returns early and leaves
        /// the field unset when there is no player, no event module or no active event.
        /// </summary>
        private void GetEventCurrencyUid()
        {
            GamePlayer gamePlayer = Service.Get<GamePlayer>();
            if (gamePlayer == null)
            {
                return;
            }

            WorldEventModule worldEventModule = gamePlayer.GetModule<WorldEventModule>();
            if (worldEventModule == null || worldEventModule.ActiveEvent == null)
            {
                return;
            }

            eventCurrencyUid = worldEventModule.ActiveEvent.EventItem.EventCurrency;
        }

        /// <summary>
        /// Fills the parts of the panel that depend only on the building and not on the selected
        /// facade: the title and its font size, the content-group icon and the background color.
        /// </summary>
        private void SetUpStaticFields()
        {
            Text buildingName;
            if (TryGetElement<Text>(BUILDING_NAME, out buildingName) && buildingName != null)
            {
                buildingName.text = entity.Item.Title;

                UXSettings uxSettings = Service.Get<UXSettings>();
                if (uxSettings != null)
                {
                    buildingName.fontSize = uxSettings.GetFontSize(entity.Item.Title);
                }
            }

            Image ipIcon;
            if (TryGetElement<Image>(IP_ICON, out ipIcon) && ipIcon != null)
            {
                // Buildings with a content group load that group's market icon; those without one
                // hide the icon object.
                if (!string.IsNullOrEmpty(entity.Item.ContentGroup))
                {
                    GameData gameData = Service.Get<GameData>();
                    ContentGroupItem ipItem = gameData.GetItem<ContentGroupItem>(entity.Item.ContentGroup);
                    LoadIcon(ipIcon, "UI/Textures/ipTabs/" + ipItem.MarketItemIcon, true);
                }
                else
                {
                    // if not ip item -- turn off
                    ipIcon.gameObject.SetActive(false);
                }
            }

            // The color is applied even when the building has no content group.
            Color backgroundColor = entity.Item.ContentGroupColor;
            Image backgroundColorImage;
            if (TryGetElement<Image>(IP_BACKGROUND_COLOR, out backgroundColorImage) && backgroundColorImage != null)
            {
                backgroundColorImage.color = backgroundColor;
            }
        }

        /// <summary>
        /// Finds the facade grid, closing the screen if it is missing, then starts and clears it so
        /// entries from a previous load are removed.
        /// </summary>
        private void LoadFacadeSelectGrid()
        {
            TryGetElement<ItemContainer>(FACADE_ITEM_GRID, out facadeItemGrid);
            if (facadeItemGrid == null)
            {
                Log.Error("Unable to find facade selection grid in FacadeSelection Screen - Closing");
                Close(null);
                return;
            }

            facadeItemGrid.Start();
            facadeItemGrid.Clear();
        }

        /// <summary>
        /// Adds one entry for each facade of the instance. At most one facade is flagged selected:
        /// the one matching targetFacadeUid when given, or else the active facade. For example,
        /// with targetFacadeUid empty and ActiveFacade "f2", only the entry whose uid is "f2"
        /// starts selected.
        /// </summary>
        private void LoadFacadeSelectGridItems()
        {
            for (int i = 0; i < entityInstance.Facades.Count; ++i)
            {
                bool selected = false;
                if (!string.IsNullOrEmpty(targetFacadeUid))
                {
                    selected = entityInstance.Facades[i].Item.Uid == targetFacadeUid;
                }
                else
                {
                    selected = entityInstance.Facades[i].Item.Uid == entityInstance.ActiveFacade;
                }
                
                // The flag is only stored here; the selection takes effect when the item builds
                // its elements.
                UXFacadeItem newFacadeItem = new UXFacadeItem(entityInstance.Facades[i], facadeItemGrid, this, selected);
                facadeItemGrid.AddItem(newFacadeItem);
            }
            // Run after all entries are added so the grid sizes itself to the full list.
            facadeItemGrid.FitContents();
        }

        /// <summary>
        /// Looks up the owned-view widgets; only the change button gets a listener, which opens the
        /// apply flow in ChangeFacade.
        /// </summary>
        private void GetUnlockedElements()
        {
            TryGetElement<Image>(BUILDING_ICON, out buildingIcon);
            TryGetElement<Text>(BUILDING_DESCRIPTION_TEXT, out buildingDescription);
            TryGetElement<Button>(CHANGE_BUTTON, out changeButton);
            if (changeButton != null)
            {
                // The change button is added once per load, so each click runs ChangeFacade a
                // single time.
                changeButton.onClick.AddListener(ChangeFacade);
            }
        }

        /// <summary>
        /// Looks up the two locked-view buttons; ToggleButtonVisibility decides which one is shown,
        /// and listeners for them are not added here.
        /// </summary>
        private void GetLockedElements()
        {
            TryGetElement<Button>(UNLOCK_BUTTON, out unlockButton);
            TryGetElement<Button>(BUY_BUTTON, out buyButton);
        }

        /// <summary>
        /// Looks up the two production slots and the view title; SetProductionElements fills them
        /// later and checks each for null.
        /// </summary>
        private void GetProductionElements()
        {
            TryGetElement<Image>(PRODUCTION_ICON_ONE, out productionImageOne);
            TryGetElement<Image>(PRODUCTION_ICON_TWO, out productionImageTwo);

            TryGetElement<Text>(PRODUCTION_TEXT_ONE, out productionTextOne);
            TryGetElement<Text>(PRODUCTION_TEXT_TWO, out productionTextTwo);

            TryGetElement<Text>(VIEW_TITLE_TEXT, out viewTitleText);
        }

        /// <summary>
        /// Fills the view title and the production slots from the selected facade. Only the first
        /// step of the facade's sequence is read.
        /// </summary>
        private void SetProductionElements()
        {
            if (stringData != null && viewTitleText != null)
            {
                string ownedStatusText = string.Empty;
                // Unowned facades add the localized "str_ui_deco_requires" text after the title;
                // owned ones get an empty string, leaving a trailing space.
                if (!selectedFacade.FacadeItemInstance.Item.IsOwned)
                {                    
                    ownedStatusText = stringData.GetString("str_ui_deco_requires");
                }
                viewTitleText.text = string.Format("{0} {1}", selectedFacade.FacadeItemInstance.Item.Title, ownedStatusText);
            }

            // production items
            if (selectedFacade.FacadeItemInstance.Item.Sequence != null &&
                selectedFacade.FacadeItemInstance.Item.Sequence.Steps != null &&
                selectedFacade.FacadeItemInstance.Item.Sequence.Steps.Count > 0)
            {
                // The step's action time in seconds is cast to int and formatted to its largest
                // time unit.
                string sequenceTimeString = Utilities.FormatTimeLargestMeasurementOnly((int)selectedFacade.FacadeItemInstance.Item.Sequence.Steps[0].ActionTime);

                for (int i = 0; i < selectedFacade.FacadeItemInstance.Item.Sequence.Steps[0].Rewards.Count; ++i)
                {
                    string uid;
                    int rewardUnits;
                    GameData.ScalarOperation rewardOperation;

                    GameData.ParseReward(selectedFacade.FacadeItemInstance.Item.Sequence.Steps[0].Rewards[i], out rewardUnits, out uid, out rewardOperation);

                    // Soft currency and the event currency share slot one, so if a step gives
                    // both, the one listed later overwrites the slot.
                    if (uid == "soft" || uid == eventCurrencyUid)
                    {
                        SetGeneratorFields(productionTextOne, productionImageOne, sequenceTimeString, rewardUnits, uid);
                    }

                    // Experience always goes to slot two; other reward uids are not shown.
                    if (uid == "xp")
                    {
                        SetGeneratorFields(productionTextTwo, productionImageTwo, sequenceTimeString, rewardUnits, uid);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the rate text when the text field exists, then loads the icon of the scalar item
        /// for that uid. Uids that are not PlayerScalarItems leave the icon unchanged.
        /// </summary>
        private void SetGeneratorFields(Text textField, Image icon, string generationRate, int amount, string uid)
        {
            if(textField != null)
            {
                SetGeneratorText(textField, generationRate, amount);
            }

            GameData gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                Log.Error("GameData null in FacadeSelectionScreen");
                return;
            }

            PlayerScalarItem item;
            // The icon is only loaded when the uid resolves to a PlayerScalarItem and the slot
            // image exists.
            if (gameData.TryGetItem<PlayerScalarItem>(uid, out item) && item != null && icon != null) // player scalar item
            {
                LoadIcon(icon, "UI/Textures/Icons/" + item.Icon, true);
            }
        }

        /// <summary>
        /// Builds text such as "50", the localized "marketplace_every" string and "2h" joined by
        /// single spaces, then shows the field; without StringData the field is left as it is.
        /// </summary>
        private void SetGeneratorText(Text textField, string generationRate, int amount)
        {
            if (stringData == null)
            {
                return;
            }

            string every = stringData.GetString("marketplace_every");

            textField.text = amount.ToString() + " " + every + " " + generationRate;
            textField.gameObject.SetActive(true);
        }

        /// <summary>
        /// Copies the selected facade's description and icon into the owned-view widgets, skipping
        /// any widget that was not found.
        /// </summary>
        private void PopulateUnlockedView()
        {
            if (buildingDescription != null)
            {
                buildingDescription.text = selectedFacade.FacadeItemInstance.Item.Description;
            }
            if (buildingIcon != null)
            {
                LoadIcon(buildingIcon, "UI/Textures/Icons/" + selectedFacade.FacadeItemInstance.Item.Icon, true);
            }
        }

        /// <summary>
        /// Central selection handler called by UXFacadeItem. Clicking the facade that is already
        /// selected does nothing, so panels and animations don't replay.
        /// </summary>
        private void SelectFacade(UXFacadeItem newlySelectedFacade, bool animate = true)
        {
            if (selectedFacade != newlySelectedFacade)
            {
                if (selectedFacade != null)
                {
                    // The previous entry gets its unselected overlay back before the new one takes
                    // over.
                    selectedFacade.DeSelectOutfit();
                }
                selectedFacade = newlySelectedFacade;

                PopulateUnlockedView();
                SetProductionElements();
                // For unowned facades the drag grid's completion check is pointed at the facade's
                // CanCraft before the buttons are toggled, so ToggleButtonVisibility reads the new
                // facade's state.
                if (!newlySelectedFacade.FacadeItemInstance.Item.IsOwned)
                {
                    resourceDragGrid.CanComplete = newlySelectedFacade.FacadeItemInstance.CanCraft;
                }
                // The container swap may finish later, after the hide animation, but
                // ToggleButtonVisibility runs right away.
                ChangeView(newlySelectedFacade.FacadeItemInstance.Item.IsOwned, animate);
                ToggleButtonVisibility();
            }
        }

        /// <summary>
        /// Shows at most one action button for the current selection. Owned: the change button, but
        /// only when the facade is not already the building's active one. Not owned: unlock when
        /// the requirements can be completed, buy otherwise.
        /// </summary>
        private void ToggleButtonVisibility()
        {
            // All three buttons are hidden first, so a button from the previous selection never
            // stays visible.
            ResetButtonsToInactive();

            if (selectedFacade.FacadeItemInstance.Item.IsOwned)
            {
                bool isCurrentlyActiveFacade = selectedFacade.FacadeItemInstance.Item.Uid == entityInstance.ActiveFacade;
                if (changeButton != null)
                {
                    changeButton.gameObject.SetActive(!isCurrentlyActiveFacade);
                }
            }
            else // not owned
            {
                // CanComplete is a delegate, called here to check whether crafting can finish now.
                if (resourceDragGrid.CanComplete())
                {
                    if (unlockButton != null)
                    {
                        unlockButton.gameObject.SetActive(true);
                    }
                }
                else
                {
                    if (buyButton != null)
                    {
                        buyButton.gameObject.SetActive(true);
                    }
                }
            }
        }

        /// <summary>
        /// Hides buy, unlock and change buttons, skipping any that were not found.
        /// </summary>
        private void ResetButtonsToInactive()
        {
            if (buyButton != null)
            {
                buyButton.gameObject.SetActive(false);
            }
            if (unlockButton != null)
            {
                unlockButton.gameObject.SetActive(false);
            }
            if (changeButton != null)
            {
                changeButton.gameObject.SetActive(false);
            }
        }


        /// <summary>
        /// Swaps between the owned and locked views. When animating, it plays "buildingHide" and
        /// uses a GameEvents timed event matching that clip's length to call FinishChangeView.
        /// Without animation or without GameEvents, it finishes at once.
        /// </summary>
        private void ChangeView(bool unlocked, bool animate = true)
        {
            // The tap-tip animator is reset on every view change, animated or not.
            if (taptipViewAnimator != null)
                taptipViewAnimator.Play("normalState");
            GameEvents gameEvents = Service.Get<GameEvents>();
            if (animate && gameEvents != null)
            {                
                viewAnimator.Play("buildingHide");
                gameEvents.StartTimedEvent(Utilities.GetAnimationClipLength(viewAnimator, "buildingHide"),
                delegate ()
                {
                    FinishChangeView(unlocked, animate);
                });
            }
            else
            {
                FinishChangeView(unlocked, animate);
            }
        }

        /// <summary>
        /// Shows the container that matches ownership, plays "buildingShow" when animating, and for
        /// unowned facades reloads the drag grid with that facade's uid and scaled cost.
        /// </summary>
        private void FinishChangeView(bool unlocked, bool animate)
        {
            unlockedContainer.SetActive(unlocked);
            lockedContainer.SetActive(!unlocked);
            if(animate)
                viewAnimator.Play("buildingShow");

            if (!unlocked)
            {
                // Set again here because, on the animated path, the selection may have changed
                // while the hide clip was playing; this uses the facade selected when the clip
                // ends.
                resourceDragGrid.CanComplete = selectedFacade.FacadeItemInstance.CanCraft;
                resourceDragGrid.LoadRequiredItems(selectedFacade.FacadeItemInstance.Item.Uid, selectedFacade.FacadeItemInstance.ScaledCost);
            }
        }

        /// <summary>
        /// Handler for the change button; nothing happens while no facade is selected.
        /// </summary>
        private void ChangeFacade()
        {
            if (selectedFacade == null)
            {
                return;
            }

            // if the building has a sequence, we need to show extra warnings
            if (ShouldShowResetWarning())
            {
                ShowResetWarning();
            }
            else
            {
                FinishChangeFacade();
            }
        }

        /// <summary>
        /// Decides if applying a facade should first warn that the running sequence will be reset.
        /// Each guard that fails returns false, meaning no warning, including missing services or
        /// constants. A true result also leaves filteredRewards holding the rewards to show.
        /// </summary>
        private bool ShouldShowResetWarning()
        {
            GameData gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                return false;
            }

            ConstantItem minTimeConst;
            // Without the minimum-time constant the warning is skipped altogether.
            if (!gameData.TryGetItem(RESET_PROMPT_MIN_TIME, out minTimeConst) || minTimeConst == null)
            {
                return false;
            }

            // Buildings with no active sequence, or one with no steps, have nothing to reset.
            if (entityInstance.ActiveSequence == null ||
                entityInstance.ActiveSequence.Steps == null ||
                entityInstance.ActiveSequence.Steps.Count < 1)
            {
                return false;
            }

            // Only the first step's duration is compared; short sequences below the minimum never
            // warn.
            float time = entityInstance.ActiveSequence.Steps[0].ActionTime;
            if (time < minTimeConst.FloatValue)
            {
                return false;
            }

            ConstantItem percentThroughConst;
            if(!gameData.TryGetItem(RESET_PROMPT_PERCENT_THROUGH, out percentThroughConst) || percentThroughConst == null)
            {
                return false;
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            if(gameEvents == null || entity.StateMachine == null || entity.StateMachine.activeAction == null)
            {
                return false;
            }
            // Remaining time is the active action's end time minus the current game time, both on
            // the GameEvents clock.
            float actionEndTime = entity.StateMachine.activeAction.EndTime;
            float gameTime = gameEvents.GameTime;
            float timeRemainingForActiveSequence = actionEndTime - gameTime;

            // Fraction of the step already done. Example: step time 3600, end time 5000, game time
            // 4100 leaves 900 remaining, so 1 - 900/3600 = 0.75; with a constant of 0.5 the check
            // passes and a constant of 0.8 skips the warning.
            float percentThrough = 1.0f - (timeRemainingForActiveSequence / time);
            if (percentThrough < percentThroughConst.FloatValue)
            {
                return false;
            }

            PlayerData playerData = Service.Get<PlayerData>();
            if (playerData == null)
            {
                return false;
            }

            // Rewards for resources that are inactive for the player are dropped first; if none
            // remain, there is nothing to lose and no warning.
            filteredRewards = playerData.FilterOutInActiveResources(entityInstance.ActiveSequence.Steps[0].Rewards);
            if (filteredRewards.Count < 1)
            {
                return false;
            }

            ConstantItem ignoreRewardsConst;
            if (gameData.TryGetItem(RESET_PROMPT_IGNORE_LIST, out ignoreRewardsConst) && ignoreRewardsConst != null)
            {
                // The ignore list is one space-separated string of reward entries.
                string[] ignoreList = ignoreRewardsConst.Value.Split(' ');
                if(ignoreList != null && ignoreList.Length > 0)
                {
                    // Runs from the end so RemoveAt does not shift entries not yet checked.
                    // Example: ["a","b","c"] with ignore list "b" leaves ["a","c"].
                    for(int i = filteredRewards.Count - 1; i >= 0; --i)
                    {
                        for (int j = 0; j < ignoreList.Length; ++j) {
                            if (filteredRewards[i] == ignoreList[j]) {
                                filteredRewards.RemoveAt(i);
                                break;
                            }
                        }
                    }
                }
            }
            // The warning is only worth showing if at least one reward is left after the ignore
            // list.
            if (filteredRewards.Count < 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Opens the reset warning panel and connects its buttons. It returns early if the panel or
        /// its animator is missing, in which case the panel may already be active without any
        /// buttons connected.
        /// </summary>
        private void ShowResetWarning()
        {
            if(!TryGetElement(RESET_CONTAINER, out resetWarningView) || resetWarningView == null)
            {
                return;
            }

            // The panel is activated before its child elements are looked up.
            resetWarningView.SetActive(true);

            resetContainerAnimator = resetWarningView.GetComponent<Animator>();
            if(resetContainerAnimator == null)
            {
                return;
            }

            Button closeButton;
            if (TryGetElement<Button>(RESET_CLOSE_BUTTON, out closeButton) && closeButton != null) 
            {
                // Listeners are added each time the warning opens, not removed when it closes.
                closeButton.onClick.AddListener(CloseResetContainer);
            }

            Image buildingIcon;
            if(TryGetElement<Image>(RESET_BUILDING_ICON, out buildingIcon) && buildingIcon != null)
            {
                LoadIcon(buildingIcon, "UI/Textures/Icons/" + entityInstance.ActiveFacadeItem.Icon, true);
            }

            Button decorateButton;
            if(TryGetElement<Button>(RESET_DECORATE_BUTTON, out decorateButton) && decorateButton != null)
            {
                // "Decorate" stops the countdown and applies the facade, collecting first if the
                // action has already finished.
                decorateButton.onClick.AddListener(delegate() {
                    RemoveUpdateTimer();
                    FinishChangeFacade();
                });
            }

            Button buyButton;
            if(TryGetElement<Button>(RESET_BUY_BUTTON, out buyButton) && buyButton != null)
            {
                // This local button shadows the buyButton field; it stops the countdown, then pays
                // to finish the action and applies the facade.
                buyButton.onClick.AddListener(delegate() {
                    RemoveUpdateTimer();
                    SpeedUpActiveSequenceAndFinishChangeFacade();
                });
            }

            TryGetElement<Image>(RESET_BUY_BUTTON_CURRENCY_ICON, out speedUpCostImage);
            TryGetElement<Text>(RESET_BUY_BUTTON_CURRENCY_AMOUNT_TEXT, out speedUpCostText);

            TryGetElement(RESET_DONE_CONTAINER, out timerDoneContainer);
            TryGetElement<Button>(RESET_COLLECT_BUTTON, out collectButton);
            TryGetElement<Text>(RESET_TIMER_TEXT, out resetWarningTimerRemaining);
            // The countdown runs only if all five of its widgets exist, because UpdateTimer uses
            // them without null checks.
            if(speedUpCostImage != null &&
                speedUpCostText != null &&
                timerDoneContainer != null &&
                collectButton != null &&
                resetWarningTimerRemaining != null)
            {
                AddUpdateTimer();
            }

            // Uses filteredRewards from the earlier ShouldShowResetWarning call.
            LoadRewardGrid();
            LoadRewardGridItems();            
        }

        /// <summary>
        /// Subscribes UpdateTimer to game-time ticks and calls it once at once, so the cost and
        /// time text are filled before the first tick.
        /// </summary>
        private void AddUpdateTimer()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            if(gameEvents != null)
            {
                gameEvents.GameTimeUpdate += UpdateTimer;
                UpdateTimer(gameEvents.GameTime);
            }
        }

        /// <summary>
        /// Starts and clears the warning's reward grid; if it is not found, rewardGrid stays null
        /// and LoadRewardGridItems does nothing.
        /// </summary>
        private void LoadRewardGrid()
        {
            if (TryGetElement<ItemContainer>(RESET_REWARD_GRID, out rewardGrid) && rewardGrid != null)
            {
                rewardGrid.Start();
                rewardGrid.Clear();
            }
        }

        /// <summary>
        /// Adds reward entries for the warning, skipping when the grid or the active sequence's
        /// steps are missing.
        /// </summary>
        private void LoadRewardGridItems()
        {
            if (rewardGrid == null)
            {
                return;
            }  

            if(entityInstance.ActiveSequence == null ||
                entityInstance.ActiveSequence.Steps == null ||
                entityInstance.ActiveSequence.Steps.Count < 1)
            {
                return;
            }

            // Both counters go up together, so this shows the first min(filteredRewards.Count,
            // MAX_REWARDS_SHOWN) rewards; with five filtered rewards, only the first two appear.
            for (int shownRewards = 0, rewardIndex = 0; rewardIndex < filteredRewards.Count && shownRewards < MAX_REWARDS_SHOWN; ++shownRewards, ++rewardIndex)
            {
                UXSequenceRewardItem newReward = new UXSequenceRewardItem(rewardGrid, this, filteredRewards[rewardIndex]);
                rewardGrid.AddItem(newReward);
            }

            rewardGrid.FitContents();
        }

        /// <summary>
        /// Unsubscribes the countdown; each path that closes or completes the warning calls this
        /// before moving on.
        /// </summary>
        private void RemoveUpdateTimer()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            if(gameEvents != null)
            {
                gameEvents.GameTimeUpdate -= UpdateTimer;
            }
        }

        /// <summary>
         /// Refreshes the Timer display.
         /// </summary>
        public void UpdateTimer(float gameTime)
        {
            // Remaining time defaults to zero when there is no entity or state machine, which
            // takes the finished branch.
            float timeToComplete = 0f;
            if(entity != null && entity.StateMachine != null)
            {
                timeToComplete = entity.StateMachine.TimeToCompleteCurrentAction;
            }                       

            // Once the action finishes, the timer area is hidden, a collect button that applies
            // the facade is shown and the handler unsubscribes itself, so this branch runs once
            // per subscription.
            if (timeToComplete <= 0f)
            {               
                timerDoneContainer.SetActive(false);
                collectButton.gameObject.SetActive(true);
                collectButton.onClick.AddListener(delegate () 
                {
                    FinishChangeFacade();
                });
                this.RemoveUpdateTimer();               
            }
            else
            {
                // The speed-up cost for the remaining seconds is looked up every tick and parsed
                // into an amount and a currency uid; only the amount is shown.
                string cost = SpeedUpCostTable.GetSpeedUpCost((int)timeToComplete);

                string uid;
                int costUnits;
                GameData.ScalarOperation costOperation;
                GameData.ParseReward(cost, out costUnits, out uid, out costOperation);

                speedUpCostText.text = costUnits.ToString();

                // The currency icon is loaded on the first tick whose uid resolves to a GameItem,
                // then never again.
                if (!speedUpImageSet)
                {
                    BaseItem item;
                    GameData gameData = Service.Get<GameData>();
                    if (gameData.TryGetItem(uid, out item) && item != null)
                    {
                        GameItem gItem = item as GameItem;
                        if (gItem != null)
                        {
                            LoadIcon(speedUpCostImage, "UI/Textures/Icons/" + gItem.Icon, true);
                            speedUpImageSet = true;
                        }
                    }                   
                }

                if(stringData != null)
                {
                    resetWarningTimerRemaining.text = string.Concat(Utilities.FormatTimeShort((int)timeToComplete), " ", stringData.GetString("str_ui_speed_up_remaining"));
                }
            }
        }
        
        /// <summary>
        /// Stops the countdown and hides the warning. With GameEvents and a "resetHide" clip longer
        /// than zero, the panel is deactivated after the clip plays; otherwise it is deactivated at
        /// once.
        /// </summary>
        private void CloseResetContainer()
        {
            RemoveUpdateTimer();
            GameEvents gameEvents = Service.Get<GameEvents>();
            if(gameEvents != null)
            {
                float closeAnimLength = Utilities.GetAnimationClipLength(resetContainerAnimator, "resetHide");
                if(closeAnimLength > 0f)
                {
                    resetContainerAnimator.Play("resetHide");
                    gameEvents.StartTimedEvent(closeAnimLength, delegate () {
                        resetWarningView.SetActive(false);
                    });
                    return;
                }
            }
            resetWarningView.SetActive(false);
        }

        /// <summary>
        /// Buy path of the reset warning: it pays to finish the running action and then applies the
        /// facade.
        /// </summary>
        private void SpeedUpActiveSequenceAndFinishChangeFacade()
        {
            if(entity == null || entity.StateMachine == null)
            {
                return;
            }

            // If the action finished in the meantime, no payment is needed; the facade is applied
            // with a collect.
            if (entity.StateMachine.TimeToCompleteCurrentAction <= 0f)
            {
                FinishChangeFacade();
                return;
            }

            // When the player can't pay, the not-enough screen lists the speed-up cost and this
            // screen closes without changing the facade.
            if (!entity.StateMachine.CanPaySpeedUpCost)
            {
                List<string> rewards = new List<string>();
                rewards.Add(entity.StateMachine.SpeedUpCost);
                UXUtils.ShowNotEnoughScreen(rewards.AsReadOnly(), entity.Item.Sequence.Uid, true);
                Close(null);
                return;
            }

            // Collection is skipped after paying, because false is passed as tryToCollect.
            entity.StateMachine.PayToFinishAction();
            FinishChangeFacade(false);
        }

        /// <summary>
        /// Applies the selected facade to the building and closes the screen; it returns without
        /// closing if the entity has no building module.
        /// </summary>
        private void FinishChangeFacade(bool tryToCollect = true)
        {
            EntityBuildingModule buildingModule = entity.GetModule<EntityBuildingModule>();
            if(buildingModule == null)
            {
                return;
            }

            // A finished action is collected first by simulating a click at the entity's center,
            // before the facade change.
            if(tryToCollect && entity != null && entity.StateMachine != null && entity.StateMachine.TimeToCompleteCurrentAction <= 0f)
            {
                entity.StateMachine.UserClicked(entity.EntityCenterWorld);
            }

            // The change is keyed by the selected facade's item uid.
            buildingModule.ChangeFacade(selectedFacade.FacadeItemInstance.Item.Uid);
            Close(null);
        }
        
        /// <summary>
        /// Completion callback given to the drag grid; it crafts the selected facade and closes,
        /// and does nothing if no facade is selected.
        /// </summary>
        private void CraftFacade()
        {
            if (selectedFacade != null)
            {
                selectedFacade.FacadeItemInstance.CraftFacade();
                Close(null);
            }
        }

        /// <summary>
        /// One grid entry per facade, keyed by the element id "facade_item_" plus the facade uid.
        /// It shows the icon, a lock for unowned facades and an unselected overlay, and sends
        /// clicks to the screen's SelectFacade.
        /// </summary>
        private class UXFacadeItem : ContainerItem<FacadeSelectionScreen> 
        {
            #region Ids
            private const string FACADE_ITEM_ICON = "barn_raising_item_icon";
            private const string FACADE_ITEM_UNSELECTED = "barn_raising_item_unselected";
            private const string FACADE_ITEM_BUTTON = "barn_raising_item_button";
            private const string FACADE_ITEM_LOCK_ICON = "barn_raising_lock_icon";
            #endregion

            private Image unselected;
            /// <summary>
            /// Set at construction and acted on in BuildMainElements, where a preselected entry
            /// selects itself without animation.
            /// </summary>
            private bool initiallySelected;

            public UXFacadeItem(FacadeItem.Instance itemInstance, ItemContainer itemContainer, FacadeSelectionScreen currentSelectionScreen, bool selected) 
                : base("facade_item_" + itemInstance.Item.Uid, itemContainer, currentSelectionScreen) 
            {
                FacadeItemInstance = itemInstance;
                Item = itemInstance.Item;
                initiallySelected = selected;
            }


            /// <summary>
            /// The facade instance this entry stands for; the screen reads ownership, cost and
            /// crafting state through it.
            /// </summary>
            public FacadeItem.Instance FacadeItemInstance { get; private set; }

            /// <summary>
            /// The unselected overlay starts visible and is hidden only by SelectOutfit, so the
            /// initial selection at the end is what hides it for the preselected entry.
            /// </summary>
            protected override void BuildMainElements()
            {
                Image facadeItemIcon;
                if (Container.TryGetSubElement<Image>(elementId, FACADE_ITEM_ICON, out facadeItemIcon) && facadeItemIcon != null)
                {
                    LoadIcon(facadeItemIcon, "UI/Textures/Icons/" + Item.Icon);
                }

                if (Container.TryGetSubElement<Image>(elementId, FACADE_ITEM_UNSELECTED, out unselected) && unselected != null)
                {
                    unselected.gameObject.SetActive(true);
                }

                Button button;
                if (Container.TryGetSubElement<Button>(elementId, FACADE_ITEM_BUTTON, out button) && button != null)
                {
                    button.onClick.AddListener(delegate () 
                    {
                        SelectOutfit(true);
                    });
                }

                Image lockIcon;
                if (Container.TryGetSubElement<Image>(elementId, FACADE_ITEM_LOCK_ICON, out lockIcon) && lockIcon != null)
                {
                    lockIcon.gameObject.SetActive(!FacadeItemInstance.Item.IsOwned);
                }

                // This comes last so the preselected entry has its overlay and button in place
                // before it triggers the screen's selection.
                if (initiallySelected)
                {
                    SelectOutfit(false);
                }
            }

            /// <summary>
            /// Plays the button sound, asks the screen to select this entry and hides this entry's
            /// overlay; the sound plays even when the entry is already selected.
            /// </summary>
            public void SelectOutfit(bool animate)
            {
                AudioUtils.PlaySound("UI/Button", string.Empty);
                screen.SelectFacade(this, animate);
                if (unselected != null)
                {
                    unselected.gameObject.SetActive(false);
                }
            }

            /// <summary>
            /// Called by the screen on the previous selection; only the overlay is restored.
            /// </summary>
            public void DeSelectOutfit()
            {
                if (unselected != null)
                {
                    unselected.gameObject.SetActive(true);
                }
            }

            /// <summary>
            /// Unowned facades from an expired event are hidden; otherwise an entry shows only when
            /// its facade has unlock requirements.
            /// </summary>
            public override bool ShouldShow()
            {
                if (FacadeItemInstance.Item.NotOwnedAndForExpiredEvent)
                {
                    return false;
                }

                return FacadeItemInstance.Item.HasUnlockRequirements;
            }

            /// <summary>
            /// Returns 0 for every pair, so no entry is ordered before another.
            /// </summary>
            public override int CompareTo(IContainerItem other)
            {
                return 0;
            }
        }

        /// <summary>
        /// Icon entry for one reward in the reset warning, built from the reward uid; it shows the
        /// resource icon and the rarity marker.
        /// </summary>
        private class UXSequenceRewardItem : ContainerItem<FacadeSelectionScreen>
        {
            private const string REWARD_ICON = "task_item_reward_icon";
            private const string REWARD_RARITY_PREFIX = "task_item_reward_rarity_";

            /// <summary>
            /// The reward uid is used both in the element id and as the item passed to the base
            /// entry.
            /// </summary>
            public UXSequenceRewardItem(ItemContainer itemGrid, FacadeSelectionScreen screen, string rewardUid) : base("sequence_reward_" + rewardUid, rewardUid, itemGrid, screen)
            {
            }

            /// <summary>
            /// Does nothing when GameData is missing or the item is not a ResourceItem, for example
            /// a uid that names something else.
            /// </summary>
            protected override void BuildMainElements()
            {
                GameData gameData = Service.Get<GameData>();
                if(gameData == null)
                {
                    return;
                }

                ResourceItem reward = Item as ResourceItem;
                if(reward == null)
                {
                    return;
                }

                Image rewardIcon;
                if (Container.TryGetSubElement<Image>(elementId, REWARD_ICON, out rewardIcon) && rewardIcon != null && !string.IsNullOrEmpty(reward.Icon))
                {
                    LoadIcon(rewardIcon, "UI/Textures/Icons/" + reward.Icon);                   
                }

                Image rarityIcon;
                // The rarity marker is found by appending the reward's rarity to the prefix, and
                // only that one marker is turned on.
                if(Container.TryGetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + reward.GetRarity(), out rarityIcon) && rarityIcon != null)
                {
                    rarityIcon.gameObject.SetActive(true);
                }
            }

            /// <summary>
            /// Turns off the five rarity markers by full id, since BuildMainElements only ever
            /// turns one on and never turns any off.
            /// </summary>
            protected override void OnUnload()
            {
                Image rarityIcon;
                if (Container.TryGetSubElement<Image>(elementId, "task_item_reward_rarity_guaranteed", out rarityIcon) && rarityIcon != null)
                {
                    rarityIcon.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement<Image>(elementId, "task_item_reward_rarity_common", out rarityIcon) && rarityIcon != null)
                {
                    rarityIcon.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement<Image>(elementId, "task_item_reward_rarity_uncommon", out rarityIcon) && rarityIcon != null)
                {
                    rarityIcon.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement<Image>(elementId, "task_item_reward_rarity_rare", out rarityIcon) && rarityIcon != null)
                {
                    rarityIcon.gameObject.SetActive(false);
                }

                if (Container.TryGetSubElement<Image>(elementId, "task_item_reward_rarity_epic", out rarityIcon) && rarityIcon != null)
                {
                    rarityIcon.gameObject.SetActive(false);
                }
            }
        }
    }       
}
