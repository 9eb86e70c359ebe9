/*
 * Shows a window over one entity that lists its running work as a radial menu of buttons, with the
 * selected entry's title, rewards, remaining time, speed-up cost and an optional rewarded-video
 * button. OnScreenLoaded builds everything in a fixed order: element lookup, currency mini HUD,
 * reward grid, radial items, then the video button. The radial items are nested classes that share
 * the screen's selectedTaskIndex with it. They call back into the screen to select an entry, to
 * pay or watch a video to finish it, and to close it. A GameTimeUpdate subscription re-runs
 * UpdateTimer each tick until Close removes it. Close plays an exit animation, collects any other
 * finished entries when the result is true, and undoes the camera zoom started on load.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Princess.Utils;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Data;
using Princess.Game.Data.Tables;
using Princess.Game.World;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.UX.Elements.Container;
using Princess.Game.UX.Elements.Adapter;
using Princess.Utils.Diagnostics;
using Princess.Plugin.MoPub;
using Princess.Game.UglyArt;
using Princess.Game.World.Module;
using Princess.Game.BILogging;

namespace Princess.Game.UX.Screens
{
    public class SpeedUpScreen : BaseVideoAdScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/Entity/ui_entity_status";
        private const string TASK_TITLE_TEXT = "task_entity_title";
        private const string TASK_TIMER_TEXT = "task_entity_time_text";
        private const string TASK_CHARACTER_IMAGE = "task_entity_icon";
        private const string REWARD_GRID = "task_rewards_grid";
        private const string CONTAINER_ANIMATOR = "task_entity_animator";
        private const string CONTAINER_FLIP_ANIMATION_NAME = "entitySelected";
        private const string EPIC_MOMENT_MOVIE_ICON = "movie_gold_icon";
        private const string INTERIOR_MOMENT_MOVIE_ICON = "movie_grey_icon";
        private const string TASK_SPEED_UP_CONTAINER = "task_item_buy_container";
        private const string TASK_SPEED_UP_BUTTON = "task_entity_buy_button";
        private const string TASK_SPEED_UP_ICON = "task_item_buy_currency_icon";
        private const string TASK_SPEED_UP_TEXT = "task_item_buy_currency_amount_text";
        private const string TASK_SPEED_UP_COMPLETE_TEXT = "task_item_buy_complete_text";
        private const string EPIC_MOMENT_INDICATOR = "epic_moment_indicator";
        private const string EPIC_MOMENT_PARTICLES = "epic_particle_ready";
        private const string EPIC_MOMENT_PARTICLE_ARC = "epic_moment_particle";
        private const string VIDEO_AD_BUTTON = "task_entity_mopub_button";
        private const string ROTATION_ANIMATOR_OBJECT = "task_entity_indicator_rotation_animator";
        private const float MAX_ROTATION = -90f;
        private const float ROTATIONAL_INCREMENT = 15f;
        private const string LEVEL_TEXT = "level_text";
        private const string HARD_ICON = "hard_currency_icon";
        private const string HARD_TEXT = "hard_currency_text";
        private const string HARD_CONTAINER = "hard";
        private const string SOFT_ICON = "soft_currency_icon";
        private const string SOFT_TEXT = "soft_currency_text";
        private const string TERTIARY_CONTAINER = "tertiary";
        private const string TERTIARY_CURRENCY_ICON = "tertiary_currency_icon";
        private const string TERTIARY_CURRENCY_TEXT = "tertiary_currency_text";
        private const string SKIP_HUD_ANIMATION_COOKIE = "skip_hud_anim";

        private const string FACADE_SELECTION_BUTTON = "barnRaisingButton";
        private const string FACADE_BADGE = "barnRaisingBadge";

		// References
		private Entity owner;
        /// <summary>
        /// Entity whose task should start selected; the first built task whose Characters contain
        /// it becomes selectedTaskIndex.
        /// </summary>
        private Entity initialEntitySelection;
        private GameObject rotationObject;
		private Animator rotationMenuAnimator;
        private UIAnimationHelper animationHelper;
		/// <summary>
		/// Radial entries in button order; entry i has order i + 1, and its UI element ids end with
		/// that order number.
		/// </summary>
		private List<RadialMenuItem> activeTaskItems;
		/// <summary>
		/// Index into activeTaskItems of the entry whose details are shown; -1 when no entries
		/// exist. Radial items also write it in SpeedUp so that TryCollect can skip the selected
		/// entry.
		/// </summary>
		private int selectedTaskIndex;

		// Rewards
		private ItemContainer rewardsContainer;

		// UI Elements
		private Animator containerAnimator;

		// Data
		private Text titleText;
		private Text timerText;
		private Text hardText;
		private Text softText;
		private Image activeImage;
		private GameObject speedUpContainer;
		private Text speedUpText;
		private Image speedUpIcon;
        /// <summary>
        /// Buy button; SpeedUpSelectedTask disables it on click, and Close removes its listener
        /// only on the animated path.
        /// </summary>
        private Button speedUpButton;
        private Text speedUpCompleteText;

		// Data, Ad
		protected Button watchVideoButton;
		/// <summary>
		/// Optional animator on the video button; when present, show and hide go through its
		/// mopubShow and mopubHide states instead of SetActive.
		/// </summary>
		private Animator watchVideoAnimator;

        // Audio
        private AudioManager audioManager;

        // Ad
        public bool videoButtonShown = false;

        // Speed up icon assigned
        private string currentSpeedUpCostUid = string.Empty;

        /// <summary>
        /// Centers the camera on the owner at construction, before any UI is loaded; a null owner
        /// skips this.
        /// </summary>
        public SpeedUpScreen(Entity owner, Entity initialSelection, string adUnit)
            : base (adUnit, PREFAB_PATH)
        {
            this.owner = owner;

            if (owner != null)
                owner.CenterCamera();

            this.initialEntitySelection = initialSelection;
        }

        #region Screen Inherits

        /// <summary>
        /// Places the screen on the WINDOW depth layer.
        /// </summary>
        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        public override string ScreenTypeName
        {
            get { return "SpeedUpScreen"; }
        }

        /// <summary>
        /// Queue position used by the screen manager to order this screen among others.
        /// </summary>
        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return ScreenQueueOrder.SPEEDUP_SCREEN; }
        }

        /// <summary>
        /// Hides the HUD before the base load and registers a modal-result handler that shows it
        /// again when this screen finishes.
        /// </summary>
        public override void Load()
        {
            HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
            if (hud != null)
                hud.PlayHideAnimation();
            
            // The HUD comes back for every result unless the cookie equals
            // SKIP_HUD_ANIMATION_COOKIE, which the facade button sets because it opens another
            // screen straight away.
            OnModalResult += delegate(object result, object cookie)
            {
                if (hud != null)
                {
                    if(cookie != null)
                    {
                        // This cast assumes any non-null cookie is a string; SpeedUpSelectedTask
                        // stores a task item Uid here, which still leads to the HUD being shown.
                        string cookieString = (string)cookie;
                        if(!string.IsNullOrEmpty(cookieString) && cookieString == SKIP_HUD_ANIMATION_COOKIE)
                        {
                            return;
                        }
                    }
                    hud.PlayShowAnimation();
                }
            };
            
            // Called last so the handler is registered before the base load starts.
            base.Load();
        }

        /// <summary>
        /// Setup order matters: RotationalMenuSetup fills activeTaskItems and selectedTaskIndex,
        /// which SetupVideoAdButton reads afterwards.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            SetupElements();
            SetupMiniHud();
            LoadRewardGrid();
            // setup radial menu items and populate with current data
            RotationalMenuSetup();
            // Needed even though SetTimer has already run UpdateTimer, because watchVideoButton
            // was still null then and the eligibility check returned early.
            SetupVideoAdButton();
            // Starts the exterior moment zoom toward the owner with 0f; Close reverses it with a
            // null target and 1.0f. Characters use their active task, and buildings use their one
            // exterior task if they have one.
            if(owner != null)
            {
                if(owner.IsCharacter)
                {
                    owner.CharacterActiveTask.Item.StartExteriorMomentZoom(owner, 0f);
                }
                else if(owner.IsBuilding)
                {
                    var exteriorTask = GetExteriorTask();
                    if(exteriorTask != null)
                    {
                        exteriorTask.Item.StartExteriorMomentZoom(owner, 0f);
                    }
                }
            }

            base.OnScreenLoaded();

            // Fetched after setup, so sounds in SelectTask and SpeedUpSelectedTask are skipped
            // only while it is null.
            audioManager = Service.Get<AudioManager>();
        }

        #endregion

        /// <summary>
        /// Get exterior task, if any. 
        /// Only one exterior allowd per entity.
        /// </summary>
        /// <returns>The exterior task.</returns>
        private TaskItem.Instance GetExteriorTask()
        {
            // Returns the first exterior task found in the owner's ActiveTasks, or null when none
            // is exterior.
            foreach(var task in owner.ActiveTasks.Values)
            {
                if(task.Item.IsExterior)
                {
                    return task;
                }
            }
            return null;
        }

		/// <summary>
		/// Caches the fixed detail-panel elements; GetElement is used for required ones and
		/// TryGetElement elsewhere for optional ones.
		/// </summary>
		private void SetupElements()
		{
			titleText = GetElement<Text>(TASK_TITLE_TEXT);
			timerText = GetElement<Text>(TASK_TIMER_TEXT);
			activeImage = GetElement<Image>(TASK_CHARACTER_IMAGE);
            speedUpContainer = GetElement(TASK_SPEED_UP_CONTAINER);
            speedUpText = GetElement<Text>(TASK_SPEED_UP_TEXT);
			speedUpIcon = GetElement<Image>(TASK_SPEED_UP_ICON);
			speedUpButton = GetElement<Button>(TASK_SPEED_UP_BUTTON);

            // For a character, the timer and buy button start hidden; UpdateTimer shows them once
            // the character's active task is in the Running state.
            if(owner != null && owner.IsCharacter)
            {
                timerText.gameObject.SetActive(false);
                speedUpButton.gameObject.SetActive(false);
            }

			speedUpCompleteText = GetElement<Text>(TASK_SPEED_UP_COMPLETE_TEXT);

			// The buy button always speeds up whichever entry selectedTaskIndex points to at click
			// time.
			speedUpButton.onClick.AddListener(SpeedUpSelectedTask);

			GameObject animatorObject = GetElement(CONTAINER_ANIMATOR);
			containerAnimator = animatorObject.GetComponent<Animator>();

			// Tutorial
			GetTutorialObjective();

			// Sets the gold movie indicator for a character whose active task is exterior.
			SetupExteriorMomentIndicator();
		}

		/// <summary>
		/// All three indicator objects must exist, or it logs a warning and changes nothing.
		/// </summary>
		private void SetupExteriorMomentIndicator()
		{
			GameObject exteriorMomentIcon;
			TryGetElement(EPIC_MOMENT_INDICATOR, out exteriorMomentIcon);

			GameObject exteriorMomentParticles;
			TryGetElement(EPIC_MOMENT_PARTICLES, out exteriorMomentParticles);

			GameObject exteriorMomentArc;
			TryGetElement(EPIC_MOMENT_PARTICLE_ARC, out exteriorMomentArc);

			if(exteriorMomentIcon == null || exteriorMomentParticles == null || exteriorMomentArc == null)
			{
				Log.Warning("Unable to find exterior moment game objects");
				return;
			}

			// Only character owners are handled; for buildings and a null owner the indicator
			// objects keep their prefab state.
			Image exteriorMomentImage = exteriorMomentIcon.GetComponent<Image>();

            if (owner != null)
            {
                if (owner.IsCharacter)
                {
                    if (owner.CharacterActiveTask.Item.IsExterior)
                    {
                        exteriorMomentIcon.SetActive(true);
                        exteriorMomentParticles.SetActive(true);
                        exteriorMomentArc.SetActive(true);
                        LoadIcon(exteriorMomentImage, "UI/Textures/Icons/" + EPIC_MOMENT_MOVIE_ICON, true);
                    }
					else
					{
						exteriorMomentIcon.SetActive(false);
						exteriorMomentParticles.SetActive(false);
						exteriorMomentArc.SetActive(false);
					}
				}
			}
		}

		/// <summary>
		/// Fills the currency and level bar at the top of the screen; it returns silently if
		/// GameData or PlayerData is missing.
		/// </summary>
		private void SetupMiniHud()
		{
			GameData gameData = Service.Get<GameData>();
			PlayerData playerData = Service.Get<PlayerData>();
			if(gameData == null || playerData == null)
				return;

			// Any non-zero value of this player scalar hides the hard currency container. For
			// example, 1 gives hardEnabled false.
			int hardDisabled = Service.Get<PlayerData>().GetScalar("hud_btn_hard_disabled");
			bool hardEnabled = hardDisabled == 0;

			if(hardEnabled)
			{
				// The constant "hard" is used both as the item Uid and as the container element
				// name; if no such item exists, the hard fields are left as they are.
				PlayerScalarItem hardCurrency = (PlayerScalarItem)gameData.GetItem(HARD_CONTAINER);
				if(hardCurrency != null)
				{
					Image hardTexture = GetElement<Image>(HARD_ICON);
					LoadIcon(hardTexture, "UI/Textures/Icons/" + hardCurrency.Icon, true);
					hardText = GetElement<Text>(HARD_TEXT);
					hardText.text = playerData.GetScalar(HARD_CONTAINER).ToString();
				}
			}
			else
			{
				GameObject hardContainer = GetElement(HARD_CONTAINER);
				hardContainer.SetActive(false);
			}

			// The soft icon and amount are filled only if the "soft" item exists; the level text
			// is always set.
			PlayerScalarItem softCurrency = (PlayerScalarItem)gameData.GetItem("soft");
			if(softCurrency != null)
			{
				Image softTexture = GetElement<Image>(SOFT_ICON);
				LoadIcon(softTexture, "UI/Textures/Icons/" + softCurrency.Icon, true);
				softText = GetElement<Text>(SOFT_TEXT);
				softText.text = playerData.GetScalar("soft").ToString();
			}

			// The level element is required; GetElement is used here rather than TryGetElement.
			Text levelText = GetElement<Text>(LEVEL_TEXT);
			levelText.text = playerData.GetScalar("level").ToString();

			SetupEventHud();
		}

		/// <summary>
		/// Shows a third currency only while the world event module has an active event that is
		/// available to the player and has a currency item; each tertiary element is optional.
		/// </summary>
		private void SetupEventHud()
		{
			GamePlayer player = Service.Get<GamePlayer>();
			if(player == null)
				return;

			WorldEventModule worldEventModule = player.GetModule<WorldEventModule>();
			if(worldEventModule == null || worldEventModule.ActiveEvent == null)
				return;

			PlayerData playerData = Service.Get<PlayerData>();
			if(playerData == null)
				return;

			// The amount shown is the player scalar keyed by the event currency item's Uid.
			var eventCurrencyItem = worldEventModule.ActiveEvent.EventItem.EventCurrencyItem;
			if(!worldEventModule.ActiveEvent.IsAvailableToPlayer || eventCurrencyItem == null)
				return;

			GameObject tertiaryContainer;
			if(TryGetElement(TERTIARY_CONTAINER, out tertiaryContainer) && tertiaryContainer != null)
			{
				tertiaryContainer.SetActive(true);
			}

			Image eventCurrencyIcon;
			if(TryGetElement<Image>(TERTIARY_CURRENCY_ICON, out eventCurrencyIcon) && eventCurrencyIcon != null)
			{
				LoadIcon(eventCurrencyIcon, "UI/Textures/Icons/" + eventCurrencyItem.Icon, true);
			}

			Text eventCurrencyText;
			if(TryGetElement<Text>(TERTIARY_CURRENCY_TEXT, out eventCurrencyText) && eventCurrencyText != null)
			{
				eventCurrencyText.text = playerData.GetScalar(eventCurrencyItem.Uid).ToString();
			}
		}

		/// <summary>
		/// Wires the optional video button to OnPlayButtonClicked with the "speed_up" context, then
		/// offers it if the selected entry still has time left.
		/// </summary>
		private void SetupVideoAdButton()
		{
			TryGetElement(VIDEO_AD_BUTTON, out watchVideoButton);
			
			// Set callback for button
			if(watchVideoButton != null)
			{
				watchVideoButton.onClick.AddListener(() => OnPlayButtonClicked("speed_up"));
				watchVideoAnimator = watchVideoButton.gameObject.GetComponent<Animator>();
			}

			GameEvents gameEvents = Service.Get<GameEvents>();
			float remainingTime = 0.0f;

			// The bounds check covers the -1 index set when no entries were built. Remaining time
			// is end time minus current game time; for example, 1000 - 940 gives 60, which is
			// offered. Zero or negative time skips the offer.
			if(selectedTaskIndex <= activeTaskItems.Count - 1 && selectedTaskIndex >= 0)
			{
				remainingTime = activeTaskItems[selectedTaskIndex].GetEndTime() - gameEvents.GameTime;
			}

			if(remainingTime > 0)
			{
				CheckVideoAdEligibilityAndShowButton((int)remainingTime);
			}
		}

		/// <summary>
		/// Shows the video button only after every AdManager condition passes for this remaining
		/// time and ad unit; any failed condition hides the button. UpdateTimer calls this on each
		/// tick while videoButtonShown is false, so a hidden button can still appear later.
		/// </summary>
		protected void CheckVideoAdEligibilityAndShowButton(int remainingTime)
		{
			// Returning while the button is already shown keeps the two SendMoPubAdAction calls
			// below from repeating each tick.
			if(watchVideoButton == null || videoButtonShown)
				return;

			AdManager adManager = Service.Get<AdManager>();
			if(adManager == null || !adManager.EligibleForVideoAds || !adManager.EligibleForSpeedUp(remainingTime) || !adManager.HasVideoAdViewsRemaining || !adManager.AdTypeActive("MOPUB_SHOW_SPEEDUP_ADS") || !adManager.IsVideoAdUnitActive(adUnitName))
			{
				// Disable
				watchVideoButton.gameObject.SetActive(false);
				return;
			}

			// Needed in the event that external ad triggers are added
			if(adManager != null && !adManager.HasVideoAdUnitBeenRequested(adUnitName))
			{
				// When the unit has not been requested yet, this call only requests it and keeps
				// the button hidden; a later tick shows the button once the unit counts as
				// requested.
				adManager.RequestVideoAd(adUnitName);
                watchVideoButton.gameObject.SetActive(false);
				return;
			}
            
			// BI and analytics
			string adName = "speed_up";
			// Two actions are reported on BI, trigger_achieved then offer_extended, just before
			// the button becomes visible.
			Service.Get<BI>().SendMoPubAdAction("rewarded_video", adName, "trigger_achieved");

			// Registering offer
			Service.Get<BI>().SendMoPubAdAction("rewarded_video", adName, "offer_extended");

			// Show button
			watchVideoButton.gameObject.SetActive(true);

			if(watchVideoAnimator != null)
			{
				// videoButtonShown is set only when an animator is present.
				watchVideoAnimator.Play("mopubShow");
				videoButtonShown = true;
			}
            
		}

		/// <summary>
		/// Does nothing unless the button exists and is marked shown.
		/// </summary>
		protected void HideVideoAdButton()
		{
			if(watchVideoButton == null || !videoButtonShown)
				return;

			// With an animator, the hide animation runs and the flag is cleared; without one, the
			// button is deactivated and the flag stays as it was.
			if(watchVideoAnimator != null)
			{
				watchVideoAnimator.Play("mopubHide");
				videoButtonShown = false;
			}
			else
			{
				watchVideoButton.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// The button stays non-interactive from the click until VideoAdDisappeared or
		/// AdClosedCallback restores it, which blocks a second request while an ad is starting.
		/// </summary>
		protected override void OnPlayButtonClicked(string context)
		{
			base.OnPlayButtonClicked(context);

			if(watchVideoButton!=null)
			{
				watchVideoButton.interactable = false;
			}
		}

		/// <summary>
		/// Also blocks the button when playback starts by another route than a click.
		/// </summary>
		protected override void PlayVideoAd(string adUnitId)
		{
			base.PlayVideoAd(adUnitId);
			if(watchVideoButton!=null)
			{
				watchVideoButton.interactable = false;
			}
		}

		/// <summary>
		/// Re-enables the button and asks for the next ad, so another offer can follow on this
		/// screen.
		/// </summary>
		protected override void VideoAdDisappeared(string adUnitId)
		{
			base.VideoAdDisappeared(adUnitId);

			if(watchVideoButton!=null)
			{
				watchVideoButton.interactable = true;
			}

			// request a new ad while this one is still in use
			RequestVideoAd();
		}

		/// <summary>
		/// Same restore as VideoAdDisappeared, for the path where the ad is closed instead.
		/// </summary>
		protected override void AdClosedCallback(string adUnitId) 
		{
			base.AdClosedCallback(adUnitId);

			if(watchVideoButton!=null)
			{
				watchVideoButton.interactable = true;
			}

			// request a new ad while this one is still in use
			RequestVideoAd();
		}

		/// <summary>
		/// The reward goes to whichever entry is selected when the callback arrives, not
		/// necessarily the one selected when the ad was launched.
		/// </summary>
		protected override void VideoAdRewardSuccessCallback(string adUnitId)
		{
			base.VideoAdRewardSuccessCallback(adUnitId);

			//Reward & Speed up selected task, if currently selected
			if(selectedTaskIndex <= activeTaskItems.Count - 1 && selectedTaskIndex >= 0)
			{
				// The entry's VideoAdSpeedUp sets the index, finishes or collects its work, and
				// closes the screen.
				activeTaskItems[selectedTaskIndex].VideoAdSpeedUp();
			}

			// request a new ad while this one is still in use
			RequestVideoAd();
		}

		/// <summary>
		/// Starts the reward grid once and empties it; LoadRewardGridItems refills it for each
		/// selection.
		/// </summary>
		private void LoadRewardGrid()
		{
			rewardsContainer = GetElement<ItemContainer>(REWARD_GRID);
			rewardsContainer.Start();
			rewardsContainer.Clear();
		}

        /// <summary>
        /// Rebuilds the grid from reward strings. Each string is split by GameData.ParseReward into
        /// an amount and a base item Uid, and rewards whose Uid is unknown are logged and skipped.
        /// </summary>
        private void LoadRewardGridItems(IEnumerable<string> rewards, bool hasMystery = false)
		{
			rewardsContainer.Clear();

			foreach (var item in rewards)
			{
                int amountRewarded;
                string baseUid;
                GameData.ScalarOperation operation;
                GameData.ParseReward(item, out amountRewarded, out baseUid, out operation);
                
				BaseItem rewardItem;
                if (Service.Get<GameData>().TryGetItem(baseUid, out rewardItem))
                {
                    // owner.IsChest is passed as the mystery flag, so for chest owners every
                    // reward shows the mystery icon and no amount.
                    UXSpeedUpRewardItem rewardListItem = new UXSpeedUpRewardItem(rewardsContainer, this, rewardItem as GameItem, amountRewarded, owner.IsChest);
                    rewardsContainer.AddItem(rewardListItem, false);
                }
                else
                {
                    Log.Error("Failed to load reward grid item {0} for speed up screen {1}", baseUid, owner.UID);
                }
			}

			// Called once after all items are added, to lay out the grid to the new item count.
			rewardsContainer.FitContents(true);
		}
		
		/// <summary>
		/// Builds the radial entries, then rotates them, then fills the details; the rotation and
		/// details both depend on the entry count and the selected index that CreateRadialMenuItems
		/// sets.
		/// </summary>
		private void RotationalMenuSetup()
		{
			rotationObject = GetElement(ROTATION_ANIMATOR_OBJECT);
			rotationMenuAnimator = rotationObject.GetComponent<Animator>();
            animationHelper = rotationObject.GetComponent<UIAnimationHelper>();
			CreateRadialMenuItems();
			RotateRadialMenu();
			PopulateTaskInfo();
			if(owner != null)
			{
				SetTimer ();
			}
            
            // The intro trigger is set on a later frame, once the animator can take it.
            PlayIntroAnimation();
		}

		#region FACADE LOGIC
		/// <summary>
		/// Shows the facade button only when the owner's state machine item has at least two
		/// visible facades; the badge is active only while an unowned facade exists.
		/// </summary>
		private void SetUpFacadeSelectionButton()
		{
			EntityStateMachineModule stateMachineModule = owner.GetModule<EntityStateMachineModule>();
			if(stateMachineModule == null)
				return;

			if(stateMachineModule.ItemInstance == null || 
			   stateMachineModule.ItemInstance.VisibleFacadeCount < 2)
			{
				return;
			}

			Button facadeButton;
			if(TryGetElement(FACADE_SELECTION_BUTTON, out facadeButton) &&
			   facadeButton != null)
			{
				facadeButton.onClick.AddListener(OnFacadeSelectButton);
				facadeButton.gameObject.SetActive(true);
			}

			Image facadeSelectionBadge;
			if(TryGetElement(FACADE_BADGE, out facadeSelectionBadge) &&
			   facadeSelectionBadge != null)
			{
				facadeSelectionBadge.gameObject.SetActive(stateMachineModule.ItemInstance.HasUnOwnedFacade);
			}
		}

		/// <summary>
		/// Opens the facade screen first, then closes this one with the skip cookie so the HUD does
		/// not reappear between the two screens.
		/// </summary>
		private void OnFacadeSelectButton()
		{
			FacadeSelectionScreen facadeSelectionScreen = new FacadeSelectionScreen(owner, string.Empty);
			facadeSelectionScreen.Load();

			ModalResultCookie = SKIP_HUD_ANIMATION_COOKIE;
			// A null result takes the plain exit animation (trigger 2) and collects nothing.
			Close(null);
		}
		#endregion

		#region Rotational Menu Logic

        /// <summary>
        /// Polls once per frame through RunNextFrame until the animator is active and initialized,
        /// then sets introTrigger to 1; a destroyed or missing animator ends the polling.
        /// </summary>
        private void PlayIntroAnimation()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                gameEvents.RunNextFrame(() =>
                {
                    if (rotationMenuAnimator == null)
                        return;

                    if (rotationMenuAnimator.isActiveAndEnabled &&
                        rotationMenuAnimator.isInitialized)
                    {
                        rotationMenuAnimator.SetInteger("introTrigger", 1);
                    }
                    else
                    {
                        PlayIntroAnimation();
                    }
                });
            }
        }

		/// <summary>
		/// Order numbers start at 1 and follow insertion. A character with an active task gets that
		/// task as a moment entry; otherwise an entity with a sequence gets an entity entry and the
		/// facade button. All active tasks whose delay-out has not started are added after that.
		/// </summary>
		private void CreateRadialMenuItems()
		{
			activeTaskItems = new List<RadialMenuItem>();
			int counter = 1;
			selectedTaskIndex = 0;
			if(owner != null)
			{
                if(owner.IsCharacter && owner.CharacterActiveTask != null)
                {
                    activeTaskItems.Add(new MomentRadialMenuItem(this, counter, owner.CharacterActiveTask));
                    counter++;
                }
                else if(owner.StateMachine.HasSequence)
                {
                    activeTaskItems.Add(new EntityRadialMenuItem(this, counter, owner));
                    counter++;
					SetUpFacadeSelectionButton();
                }
                // For example, a building with a sequence and tasks A and B, with the initial
                // selection in B, gets entity order 1, A order 2, B order 3, so selectedTaskIndex
                // becomes 2. If several tasks match, the last one wins.
                foreach (var task in owner.ActiveTasks.Values)
                {
                    if(task.HasDelayOutStarted)
                        continue;

                    activeTaskItems.Add(new MomentRadialMenuItem(this, counter, task));
                    if (initialEntitySelection != null && task.Characters.Contains(initialEntitySelection))
                    {
                        selectedTaskIndex = counter - 1;
                    }
                    counter++;
                }
            }

            // With no entries, the index is set to -1, which PopulateTaskInfo, UpdateTimer and
            // SetupVideoAdButton check for, and no entry is flipped.
            if(activeTaskItems.Count <= 0)
            {
                Log.Error("No task items for radial speed up {0}", owner != null ? owner.UID : "NULL");
                selectedTaskIndex = -1;
                return;
            }

            // Index 0 is the fallback when the computed index is out of range.
            if(selectedTaskIndex < 0 || selectedTaskIndex >= activeTaskItems.Count)
            {
                Log.Error("Bad selected task index {0} out of {1} for {2}!", selectedTaskIndex, activeTaskItems.Count, owner.UID);
                selectedTaskIndex = 0;
            }

			// The selected entry's flip to state 2 is deferred until its animator is ready.
			activeTaskItems[selectedTaskIndex].SetInitialSelected ();
		}

		private void SelectFirstExteriorMoment()
		{
			foreach(MomentRadialMenuItem item in activeTaskItems)
			{
				if(item.Task.Item.IsExterior)
				{
					item.SetInitialSelected();
					break;
				}
			}
		}

		/// <summary>
		/// Rotates the whole menu by -90 plus 15 degrees per extra entry, then rotates each button
		/// back by the same amount so the icons stay upright. For example, 3 entries give -90 + 2 *
		/// 15 = -60, and each button turns by +60.
		/// </summary>
		private void RotateRadialMenu()
		{
			float rotationAmount = MAX_ROTATION + (activeTaskItems.Count - 1) * ROTATIONAL_INCREMENT;
			rotationObject.transform.Rotate(0.0f, 0.0f, rotationAmount);

			for (int i = 0; i < activeTaskItems.Count; i++) 
			{
				activeTaskItems [i].Rotate (-1.0f * rotationAmount);
			}		
		}

		#endregion

		#region Task Detail UI

		/// <summary>
		/// Fills the reward grid, the large image and the title from the selected entry; for an
		/// out-of-range index it leaves the panel unchanged.
		/// </summary>
		private void PopulateTaskInfo()
		{
            // Tasks that are door delays will not be in the indicators list
            // and we do not want to show their rewards
            if (selectedTaskIndex < 0 || selectedTaskIndex >= activeTaskItems.Count)
                return;

            LoadRewardGridItems(activeTaskItems[selectedTaskIndex].GetRewards());
			
			activeTaskItems[selectedTaskIndex].GetImage(activeImage);
			titleText.text = activeTaskItems[selectedTaskIndex].GetTitle();
		}

		/// <summary>
		/// Subscribes UpdateTimer to game-time ticks and runs it once so the panel is filled
		/// immediately; Close removes the subscription.
		/// </summary>
		private void SetTimer()
		{
			GameEvents gameEvents = Service.Get<GameEvents>();
			gameEvents.GameTimeUpdate += UpdateTimer;

			// Call update once
			UpdateTimer(gameEvents.GameTime);
		}

		/// <summary>
		/// Recomputes remaining time for the selected entry on each tick and updates the timer
		/// text, the cost, the complete state, the video offer and the cost icon.
		/// </summary>
		public void UpdateTimer(float gameTime)
		{
			if (selectedTaskIndex < 0 || selectedTaskIndex >= activeTaskItems.Count)
				return;

			float time = activeTaskItems[selectedTaskIndex].GetEndTime() - gameTime;

            // This is what first shows the timer and buy button that SetupElements hid for
            // characters.
            if (owner != null && owner.IsCharacter && owner.CharacterActiveTask != null && owner.CharacterActiveTask.State == TaskItem.TaskState.Running)
            {
                timerText.gameObject.SetActive(true);
                speedUpButton.gameObject.SetActive(true);
            }

			// Calculate how much to speed up
			string speedUpReward = SpeedUpCostTable.GetSpeedUpCost((int)time);

			string speedUpCurrency = string.Empty;
			int speedUpAmount;
            GameData.ScalarOperation operation;
            // The cost string for the truncated remaining seconds is split into an amount and a
            // currency Uid. For example, 59.8 seconds is looked up as 59.
            GameData.ParseReward(speedUpReward, out speedUpAmount, out speedUpCurrency, out operation);
			StringData stringData = Service.Get<StringData>();

			// Timer UI
			if(time <= 0)
			{
				// At zero or less, the cost shows 0, the buy container is replaced by the complete
				// text, and any shown video offer is hidden.
				if(timerText != null && stringData != null)
				{
					timerText.text = stringData.GetString("ui_entity_status_timer_complete");
				}
				if(speedUpText != null)
				{
					speedUpText.text = "0";
				}
				if( speedUpContainer != null )
				{
					speedUpContainer.SetActive(false);
				}
				if( speedUpCompleteText != null )
				{
					speedUpCompleteText.gameObject.SetActive(true);
				}

				if(videoButtonShown)
				{
					HideVideoAdButton();
				}
			}
			else
			{
				// The time text is the short formatted time with the localized "remaining" string
				// appended.
				if(timerText != null)
				{
					timerText.text = Utilities.FormatTimeShort((int)time);
					if(stringData != null)
					{
						timerText.text += stringData.GetString("str_ui_speed_up_remaining");
					}
				}
				if(speedUpText != null)
				{
					speedUpText.text = speedUpAmount.ToString();
				}
				if( speedUpContainer != null )
				{
					speedUpContainer.SetActive(true);
				}
				if( speedUpCompleteText != null )
				{
					speedUpCompleteText.gameObject.SetActive(false);
				}

				// Request an Ad if needed
				if(!videoButtonShown)
				{
					// Re-checks the video offer on every tick while no button is shown.
					CheckVideoAdEligibilityAndShowButton((int)time);
				}
			}

			// Speed up UI, FX
			if(speedUpCurrency != currentSpeedUpCostUid)
			{
				// The currency icon is reloaded only when the parsed currency differs from the one
				// last shown; a Uid with no GameItem leaves the old icon in place.
				GameData gameData = Service.Get<GameData>();
				if(gameData != null)
				{
					BaseItem baseItem;
					gameData.TryGetItem(speedUpCurrency, out baseItem);
					if(baseItem != null)
					{
						var gameItem = baseItem as GameItem;

                        if (gameItem != null)
                            LoadIcon(speedUpIcon, "UI/Textures/Icons/" + gameItem.Icon, true);
					}
				}
			}
			// Stored even when the icon failed to load, so the same currency is not retried on
			// every tick.
			currentSpeedUpCostUid = speedUpCurrency;
		}

		/// <summary>
		/// Called by a radial item's Select with its zero-based index.
		/// </summary>
		public void SelectTask(int index)
		{
			containerAnimator.Play (CONTAINER_FLIP_ANIMATION_NAME);
			// Resets the old entry's flip state before the index changes; selecting the current
			// entry again resets it and then flips it back.
			activeTaskItems [selectedTaskIndex].DeSelect ();
			selectedTaskIndex = index;
			PopulateTaskInfo ();

			// Tutorial
			tutorialSegmentCompleted = true;
			UpdateTutorial();
			GetTutorialObjective();

            // Clearing the flag lets the UpdateTimer call below re-check the video offer against
            // the new entry's remaining time.
            videoButtonShown = false;

            UpdateTimer(Service.Get<GameEvents>().GameTime);

            if (audioManager != null)
                audioManager.PlaySound("UI/Button");
        }

		/// <summary>
		/// Disabling the button at the start blocks repeat purchases from fast clicks.
		/// </summary>
		public void SpeedUpSelectedTask()
		{
            // Register not sending duplicate messages
            speedUpButton.interactable = false;

            // Tutorial
            tutorialSegmentCompleted = true;
            UpdateTutorial();

			activeTaskItems[selectedTaskIndex].SpeedUp();

            // For moment entries the task item's Uid becomes the modal cookie; it is not the skip
            // cookie, so the HUD is still shown on close.
            var momentTask = activeTaskItems[selectedTaskIndex] as MomentRadialMenuItem;
            if(momentTask != null)
            {
                ModalResultCookie = momentTask.Task.Item.Uid;
            }

            if (audioManager != null)
                audioManager.PlaySound("UI/Button");
        }

		/// <summary>
		/// Asks every entry to collect itself; each entry's TryCollect skips the one selected by
		/// its own SpeedUp.
		/// </summary>
		private void CollectAllFinishedTasks()
		{
			for (int i = 0; i < activeTaskItems.Count; i++)
			{
				activeTaskItems[i].TryCollect();
			}
		}
        
		/// <summary>
		/// Destroys every entry, which removes its button listeners and game-event handlers, before
		/// choosing how to close.
		/// </summary>
		public override void Close(object modalResult)
		{
            AudioUtils.PlaySound("UI/Button");

			for (int i = 0; i < activeTaskItems.Count; i++) 
			{
				activeTaskItems [i].Destroy ();
			}

            // With animations skipped, the buy-button listener is not removed here.
            if (skipIntroAndOutroAnimations)
            {
                // Without animations, the base close runs at once with the given result.
                Service.Get<GameEvents>().GameTimeUpdate -= UpdateTimer;
                base.Close(modalResult);
            }
            else
            {
                speedUpButton.onClick.RemoveListener(SpeedUpSelectedTask);
                Service.Get<GameEvents>().GameTimeUpdate -= UpdateTimer;

                // A non-null result is cast to bool. True plays the collect exit (trigger 3) and
                // rewards the other finished entries; false and null play the plain exit (trigger
                // 2).
                if (modalResult != null && (bool)modalResult)
                {
                    rotationMenuAnimator.SetInteger("introTrigger", 3);
                    CollectAllFinishedTasks();
                }
                else
                {
                    rotationMenuAnimator.SetInteger("introTrigger", 2);
                }

                // The base close waits for the exit animation's callback and then one more frame,
                // and then passes null instead of modalResult.
                animationHelper.exitAnimationCallback = delegate ()
                {
                    Service.Get<GameEvents>().RunNextFrame(delegate ()
                    {
                        base.Close(null);
                    });
                };
            }

            // Moment stuff
            if (owner != null)
            {
                // Reverses the zoom that OnScreenLoaded started, using the same character or
                // exterior-task choice.
                if (owner.IsCharacter && owner.CharacterActiveTask != null)
                {
                    owner.CharacterActiveTask.Item.StartExteriorMomentZoom(null, 1.0f);
                }
                if (owner.IsBuilding)
                {
                    var exteriorTask = GetExteriorTask();
                    if (exteriorTask != null)
                    {
                        exteriorTask.Item.StartExteriorMomentZoom(null, 1.0f);
                    }
                }
            }
		}

		#endregion

		#region UXSpeedUpRewardItem
		/// <summary>
		/// One reward cell in the grid; its element id is the prefix plus the reward item's Uid.
		/// </summary>
		public class UXSpeedUpRewardItem : ContainerItem<SpeedUpScreen>
		{
			private const string SPEED_UP_ITEM_PREFIX = "speed_up_reward_item_";

			private const string REWARD_ICON = "task_item_reward_icon";
			private const string REWARD_TEXT = "task_entity_reward_amount_text";
			private const string REWARD_RARITY_PREFIX = "task_item_reward_rarity_";
			
			private const string MYSTERY_ICON = "mysteryIcon";

			private GameItem rewardItem;
			private int amountRewarded;

			private bool isMysteryItem;

            /// <summary>
            /// The element id is built from rewardItem.Uid in the base call, so rewardItem must not
            /// be null.
            /// </summary>
            public UXSpeedUpRewardItem(ItemContainer itemGrid, SpeedUpScreen screen, GameItem rewardItem, int amountRewarded, bool isMystery = false) 
				: base(SPEED_UP_ITEM_PREFIX + rewardItem.Uid, itemGrid, screen)
			{
				this.rewardItem = rewardItem;
				this.amountRewarded = amountRewarded;
				isMysteryItem = isMystery;
			}

			#region Item Inherits
			/// <summary>
			/// Without an icon, the image is hidden and no rarity frame is shown. Resource items
			/// enable the rarity image named by their rarity, and the amount text is shown only for
			/// items that are neither resources nor mystery.
			/// </summary>
			protected override void BuildMainElements()
			{
				ResourceItem resourceItem = rewardItem as ResourceItem;
				Image image = Container.GetSubElement<Image>(elementId, REWARD_ICON);

				if (string.IsNullOrEmpty (rewardItem.Icon)) {
					image.gameObject.SetActive (false);
				} else {
                    if(isMysteryItem)
                    {
                        LoadIcon(image, "UI/Textures/Icons/" + MYSTERY_ICON);
                    }
                    else
                    {
                        LoadIcon(image, "UI/Textures/Icons/" + rewardItem.Icon);
                    }

					if(resourceItem != null)
					{
						Image itemRarityImage = Container.GetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + resourceItem.GetRarity());		
						itemRarityImage.gameObject.SetActive(true);
					}	
				}

				Text itemText = Container.GetSubElement<Text>(elementId, REWARD_TEXT);
				if(resourceItem != null || isMysteryItem)
				{
					itemText.gameObject.SetActive(false);
				}
				else
				{
					itemText.text = amountRewarded.ToString();
					itemText.gameObject.SetActive(true);
				}
			}

            /// <summary>
            /// Resource rewards are shown only while they are an active drop; other rewards only
            /// when they have an icon.
            /// </summary>
            public override bool ShouldShow()
            {
                ResourceItem resource = rewardItem as ResourceItem;
                if (resource != null)
                {
                    return resource.IsActiveDrop();
                }
                if(string.IsNullOrEmpty(rewardItem.Icon))
                {
                    return false;
                }
                return true;
            }

			/// <summary>
			/// Hides all five rarity frames so a cell does not keep a frame turned on by
			/// BuildMainElements for an earlier item.
			/// </summary>
			protected override void OnUnload()
			{
				//Disable all rarity images
				Image rarityImage = null;
				rarityImage = Container.GetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + "guaranteed");				
				rarityImage.gameObject.SetActive(false);

				rarityImage = Container.GetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + "common");						
				rarityImage.gameObject.SetActive(false);				

				rarityImage = Container.GetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + "uncommon");					
				rarityImage.gameObject.SetActive(false);

				rarityImage = Container.GetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + "rare");						
				rarityImage.gameObject.SetActive(false);

				rarityImage = Container.GetSubElement<Image>(elementId, REWARD_RARITY_PREFIX + "epic");					
				rarityImage.gameObject.SetActive(false);
			}
			#endregion
		}
		#endregion
		
		#region RadialMenuItem

		// Abstract Radial Menu Item
		public abstract class RadialMenuItem
		{
			/// <summary>
			/// One-based position; it picks the numbered prefab elements and maps to the screen
			/// index order - 1.
			/// </summary>
			protected int order;
			protected SpeedUpScreen screen;

			/// <summary>
			/// Handler id for the ready-to-collect event, which DisableEventListeners removes.
			/// </summary>
			protected int eventListenerId;
			/// <summary>
			/// Set by EnableCheckmark; afterwards SpeedUp and VideoAdSpeedUp collect instead of
			/// paying, and TryCollect becomes possible.
			/// </summary>
			protected bool timerComplete;

			protected Button selectButton;
			protected Image icon;
			protected Animator animator;
			protected GameObject checkmark;

			private const string ICON = "task_entity_indicator_icon";
			private const string BUTTON = "task_entity_indicator_container";
			private const string ANIMATOR = "task_entity_indicator_animator_container";
			private const string CHECKMARK = "task_entity_indicator_check_container";

			public RadialMenuItem(SpeedUpScreen screen, int order)
			{
				this.screen = screen;
				this.order = order;
			}

			// Elements setup
			protected virtual void Setup()
			{
				// Element ids end with the order number; for example, order 2 reads the ICON
				// constant followed by "2".
				icon = screen.GetElement<Image>(ICON + order);
				
				selectButton = screen.GetElement<Button>(BUTTON + order);
				selectButton.onClick.AddListener(Select);
				selectButton.gameObject.SetActive(true);

				GameObject animatorObject = screen.GetElement(ANIMATOR + order);
				animator = animatorObject.GetComponent<Animator>();

				checkmark = screen.GetElement (CHECKMARK + order);
			}

			public abstract string GetTitle();

			public abstract float GetEndTime();

			public abstract void GetImage(Image icon);

            public abstract IEnumerable<string> GetRewards();

			/// <summary>
			/// The screen passes the negative of the menu rotation, keeping each button upright.
			/// </summary>
			public void Rotate(float rotationAmount)
			{
				selectButton.gameObject.transform.Rotate(0.0f, 0.0f, rotationAmount);
			}

			/// <summary>
			/// The screen deselects the previous entry first, then this entry flips to state 1.
			/// </summary>
			public void Select()
			{
				screen.SelectTask(order - 1);
				animator.SetInteger("flip", 1);
			}

			public void DeSelect()
			{
				animator.SetInteger("flip", 0);
			}

			/// <summary>
			/// Same deferred pattern as PlayIntroAnimation: it retries each frame until the
			/// animator is active and initialized, then sets flip to 2.
			/// </summary>
			public void SetInitialSelected()
			{
                GameEvents gameEvents = Service.Get<GameEvents>();
                if (gameEvents != null)
                {
                    gameEvents.RunNextFrame(() =>
                    {
                        if (animator == null)
                            return;

                        if (animator.isActiveAndEnabled && animator.isInitialized)
                        {
                            animator.SetInteger("flip", 2);
                        }
                        else
                        {
                            SetInitialSelected();
                        }
                    });
                }
			}

			public void Hide()
			{
				if(selectButton != null && selectButton.gameObject != null)
				{
					selectButton.gameObject.SetActive(false);
				}
			}

			public void Show()
			{
				if(selectButton != null && selectButton.gameObject != null)
				{
					selectButton.gameObject.SetActive(true);
				}
			}

			/// <summary>
			/// Once the timer is complete, the check mark appears, event handlers are dropped, and
			/// the button switches from selecting to SpeedUp, which collects.
			/// </summary>
			protected void EnableCheckmark()
			{
				checkmark.SetActive(true);
				timerComplete = true;
				DisableEventListeners();

				selectButton.onClick.RemoveListener(Select);
				selectButton.onClick.AddListener(SpeedUp);
			}

			/// <summary>
			/// Removes every click listener on the button, including Select or SpeedUp.
			/// </summary>
			public virtual void Destroy()
			{
				selectButton.onClick.RemoveAllListeners();
				DisableEventListeners();
			}

			public abstract void TryCollect();
			public abstract void DisableEventListeners();

			/// <summary>
			/// Recording this entry as selected lets TryCollect skip it when the screen closes with
			/// true.
			/// </summary>
			public virtual void SpeedUp()
			{
				screen.selectedTaskIndex = order - 1;
			}

			public virtual void VideoAdSpeedUp()
			{
				screen.selectedTaskIndex = order - 1;
			}


		}

		// Moment Specific Radial Menu Item
		public class MomentRadialMenuItem : RadialMenuItem 
		{
			/// <summary>
			/// The running task this entry shows; icons, rewards, end time and payment all come
			/// from it.
			/// </summary>
			private TaskItem.Instance task;
            public TaskItem.Instance Task { get { return task; } }

			/// <summary>
			/// Handler id for the TASK_RUNNING wait; it is removed when the task starts or when
			/// listeners are disabled.
			/// </summary>
			private int momentStartedEventId;

			public MomentRadialMenuItem(SpeedUpScreen screen, int order, TaskItem.Instance task) : base(screen, order)
			{
				this.task = task;
				Setup ();
			}

			protected override void Setup()
			{
				base.Setup ();

				// Check if the task requires characters to move
				if(task.CharactersMoving)
				{
					// Tasks whose characters are still moving stay hidden until TASK_RUNNING
					// arrives with the first character's id; then the entry is shown, selected if
					// exterior, and the handler unregisters itself.
					Hide();
					momentStartedEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.TASK_RUNNING, delegate(object[] args)
					{
						if(args[0].ToString() == task.Item.Characters[0])
						{
							Show();
							if(task.Item.IsExterior)
							{
								// Select 
								SetInitialSelected();
							}
							Service.Get<GameEvents>().RemoveEventHandler (GameEventType.TASK_RUNNING, momentStartedEventId);
						}
					});
				}

                // The button shows the first character's current outfit icon if one is found, or
                // nothing; tasks without characters use the task item icon.
                if (task.Characters != null && task.Characters.Count > 0)
                {
                    string iconString = string.Empty;
                    var characterModule = task.Characters[0].GetModule<EntityCharacterModule>();
                    if(characterModule != null)
                    {
                        iconString = characterModule.GetCurrentOutfitIcon();
                    }
                    if(!string.IsNullOrEmpty(iconString))
					    screen.LoadIcon (icon, "UI/Textures/character_icons/" + iconString, true);
                }
                else
                {
                    screen.LoadIcon(icon, "UI/Textures/Icons/" + task.Item.Icon, true);
                }
				// Matched on the task item's first character, the same key as the running event.
				eventListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.TASK_READY_TO_COLLECT, delegate(object[] args) 
				{
					if(args[0].ToString() == task.Item.Characters[0])
					{
						EnableCheckmark();
					}
				});
			}

			public override string GetTitle()
			{
				return task.Item.Title;
			}

			/// <summary>
			/// Absolute game time at which the task ends; the screen subtracts the current game
			/// time from it.
			/// </summary>
			public override float GetEndTime()
			{
				return task.TaskEndTime;
			}

			public override void GetImage(Image icon)
			{
				screen.LoadIcon (icon, "UI/Textures/Icons/" + task.Item.Icon, true);
			}

            public override IEnumerable<string> GetRewards()
            {
                return task.Item.Rewards;
            }

			/// <summary>
			/// Clears the notification permission flag on the task before paying or collecting.
			/// </summary>
			public override void SpeedUp()
			{
                base.SpeedUp();
                task.CheckNotificationPermissionFlag = false;
				// A finished task is rewarded and the screen closes with true, which also collects
				// the other finished entries.
				if(timerComplete)
				{
					task.Reward();
					if(screen != null)
					{                        
                        screen.Close(true);
					}				
				}
				else
				{
                    // Blocks closing until the payment callback closes the screen with true.
                    screen.AllowClose = false;
			        bool didPay = task.PayToFinish(delegate(bool success)
			        {
                        if(screen != null && !screen.IsClosed)
				        {
                            screen.Close(true);
				        }
                    });

                    // When PayToFinish reports no payment, the not-enough screen is shown for the
                    // task's cost and this screen closes with false.
                    if (!didPay)
                    {
                        List<string> notEnoughList = new List<string>();
                        notEnoughList.Add(task.SpeedUpCost);
                        UXUtils.ShowNotEnoughScreen(notEnoughList.AsReadOnly(), task.Item.Uid, true);

                        if(!screen.IsClosed)
                        {
                            screen.Close(false);
                        }
                    }
				}
			}

			/// <summary>
			/// Uses the same split as SpeedUp, but finishes through WatchToFinish instead of
			/// payment and has no failure branch.
			/// </summary>
			public override void VideoAdSpeedUp()
			{
				base.VideoAdSpeedUp();

				if(timerComplete)
				{
					task.Reward();
					if(screen != null)
					{
						screen.Close(true);				
					}
				}
				else
				{
                    screen.AllowClose = false;
			        task.WatchToFinish(delegate (bool success)
			        {
                        if (screen != null && !screen.IsClosed)
                        {
                            screen.Close(true);
                        }
				    });
				}
			}

			/// <summary>
			/// Only finished entries other than the selected one are rewarded here; the selected
			/// one is handled by its own SpeedUp.
			/// </summary>
			public override void TryCollect()
			{
				if(timerComplete && order - 1 != screen.selectedTaskIndex)
				{
					task.Reward();
				}
			}

			public override void Destroy()
			{
				base.Destroy();

				// if enable notifications for this while SpeedUpScreen is active,
				// we want to prompt the player as to the status of notification.
				// for this reason, this is placed after the base.Destroy().
				if (task != null)
				{
					task.CheckNotificationPermission ();
				}
			}

			/// <summary>
			/// Removes both handlers even if the running-event handler was never registered.
			/// </summary>
			public override void DisableEventListeners()
			{
				Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_READY_TO_COLLECT, eventListenerId);
				Service.Get<GameEvents>().RemoveEventHandler(GameEventType.TASK_RUNNING, momentStartedEventId);
			}
		}

		// Entity (building) Specific Radial Menu Item
		public class EntityRadialMenuItem : RadialMenuItem 
		{
			/// <summary>
			/// Building whose state machine sequence this entry shows.
			/// </summary>
			private Entity entity;

			public EntityRadialMenuItem(SpeedUpScreen screen, int order, Entity entity) : base(screen, order)
			{
				this.entity = entity;
				Setup ();
			}

			protected override void Setup()
			{
				base.Setup ();

				screen.LoadIcon (icon, "UI/Textures/Icons/" + entity.Item.Icon, true);
				// Matched on the entity item's Uid.
				eventListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.ENTITY_READY_TO_COLLECT, delegate(object[] args)
				{
					if(args[0].ToString() == entity.Item.Uid)
					{
						EnableCheckmark();
					}
				});
			}

			public override string GetTitle()
			{
				return entity.Item.Title;
			}

			public override float GetEndTime()
			{                 
				// Returns 0 when there is no active action, so UpdateTimer treats the entry as
				// complete.
				return entity != null && entity.StateMachine != null && entity.StateMachine.activeAction != null ? entity.StateMachine.activeAction.EndTime : 0.0f;
			}

			public override void GetImage(Image icon)
			{
				screen.LoadIcon (icon, "UI/Textures/Icons/" + entity.Item.Icon, true);
			}

			/// <summary>
			/// Rewards of the first step of the active sequence instance, or of the item's
			/// configured sequence when there is no instance.
			/// </summary>
			public override IEnumerable<string> GetRewards()
			{
                if (entity.StateMachine != null && entity.StateMachine.ItemInstance != null && entity.StateMachine.ItemInstance.ActiveSequence != null)
                {
                    return entity.StateMachine.ItemInstance.ActiveSequence.Steps[0].Rewards;
                }
				return entity.Item.Sequence.Steps[0].Rewards;
			}

			public override void SpeedUp()
			{
                base.SpeedUp();
                
				// A finished entity is collected by simulating a click at its world center, then
				// the screen closes with true.
				if(timerComplete)
				{
					entity.StateMachine.UserClicked(entity.EntityCenterWorld);
					if(screen != null)
					{						
						screen.Close(true);
					}				
				}
				else
				{
                    // Cost is checked before paying. On failure, the not-enough screen shows the
                    // state machine's cost, and the SpeedUpScreen found through ScreenManager
                    // closes with false.
                    if (!entity.StateMachine.CanPaySpeedUpCost)
                    {
                        List<string> notEnoughList = new List<string>();
                        notEnoughList.Add(entity.StateMachine.SpeedUpCost);
                        UXUtils.ShowNotEnoughScreen(notEnoughList.AsReadOnly(), entity.Item.Sequence.Uid, true);

                        var speedUpScreen = Service.Get<ScreenManager>().GetScreen<SpeedUpScreen>();
                        if (speedUpScreen != null)
                        {
                            speedUpScreen.Close(false);
                        }
                        return;
                    }
					entity.StateMachine.PayToFinishAction();
					if(screen != null)
					{						
						screen.Close(true);
					}
				}
			}

			/// <summary>
			/// Collects or watches to finish, then always closes with true without waiting for a
			/// callback.
			/// </summary>
			public override void VideoAdSpeedUp()
			{
				base.VideoAdSpeedUp();

				if(timerComplete)
				{
					entity.StateMachine.UserClicked(entity.EntityCenterWorld);
				}
				else
				{
					entity.StateMachine.WatchToFinish();
				}
				if(screen != null)
				{
					screen.Close(true);				
				}
			}

			/// <summary>
			/// Same rule as the moment entry: only finished entries that are not selected are
			/// collected here.
			/// </summary>
			public override void TryCollect()
			{
				if(timerComplete && order - 1 != screen.selectedTaskIndex)
				{
					entity.StateMachine.UserClicked(entity.EntityCenterWorld);
				}
			}

			/// <summary>
			/// Only the ready-to-collect handler was registered for entity entries.
			/// </summary>
			public override void DisableEventListeners()
			{
				Service.Get<GameEvents>().RemoveEventHandler(GameEventType.ENTITY_READY_TO_COLLECT, eventListenerId);
			}
		}
		#endregion
	}
}
