/*
 * Draws a world-space indicator above one entity that shows at most one state icon at a time,
 * chosen from a dictionary of per-state icon slots. The constructors register the slots,
 * OnScreenLoaded binds them to Images found in the asynchronously loaded prefab, and Setup then
 * applies any state requested before loading and subscribes to screen and edit-mode events.
 * SetIndicatorTimer stores a countdown that a repeating timed event draws as a radial fill once a
 * timer state becomes active, and the screen switches itself to IndicatorTimerComplete when the
 * fill ends. Close undoes the subscriptions and stops the timer, while Reset clears the owner and
 * icons so a pooled instance can be set up again.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.Scenes;
using Princess.Game.UX.Screens.Base;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Loader.FX;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;
using Princess.Utils.Helpers;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// A pooled indicator: Reset returns it to a blank state and Setup (after Owner is assigned)
    /// makes it live again for another entity.
    /// </summary>
    public class IndicatorScreen : WorldScreen, IPooledItem
    {
        /// <summary>
        /// Pairs a prefab Image with the wanted active flag so a state can be switched on or off
        /// before its Image has been found; SetStateIcon re-applies the stored flag once the Image
        /// is bound.
        /// </summary>
        public class IconState
        {
            public Image Icon;
            public bool Active;

            public IconState()
            {
            }

            /// <summary>
            /// The flag is stored even when Icon is still null, so the request is kept until
            /// SetStateIcon binds an Image.
            /// </summary>
            public void SetActive(bool active)
            {
                this.Active = active;
                if (this.Icon != null)
                {
                    this.Icon.gameObject.SetActive(this.Active);
                }
            }
        }

        /// <summary>
        /// Prefab loaded by the base screen; both constructors pass it, so every instance uses the
        /// same layout.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_indicator";
        private const string BUTTON_CLICK = "buttonClick";

        /// <summary>
        /// Element names looked up in the loaded prefab; a missing element leaves that state
        /// without an Image. The presence of ICON_TREASURE_CHEST also decides isUpdatedVersion.
        /// </summary>
        private const string ICON_BUILDING_COLLECT = "buildingCollect";
        private const string ICON_EVENT_COLLECT = "eventCurrency";
        private const string ICON_SPAWNABLE_COLLECT = "clearable_icon";
        private const string ICON_QUEST_NEW = "questNew";
        private const string ICON_QUEST_COMPLETE = "questComplete";
        private const string ICON_MOMENT_COMPLETE = "momentComplete";
        private const string ICON_LOCKED = "locked";
        private const string ICON_UNLOCKED = "unlocked";
        private const string ICON_CHARACTER = "character_icon";
        private const string ICON_BUILDING_OCCUPIED = "characterOccupied";
        private const string ICON_BUILDING_CONSTRUCTION = "contruction_timer_icon";
        private const string ICON_CHUNK_UNLOCKING = "chunk_timer_icon";
        private const string ICON_TREASURE_CHEST = "expand_icon";
        private const string ICON_VIDEO_AD = "video_ad_icon";

        /// <summary>
        /// Looked up again each time SetIndicatorState changes to a new state.
        /// </summary>
        private const string EPIC_MOMENT_PARTICLES = "epic_particle_ready";
        /// <summary>
        /// Both elements must exist or SetCharacterIndicator does nothing.
        /// </summary>
        private const string CHARACTER_INDICATOR = "characterOccupied_raw";
        private const string ADDITIONAL_INDICATOR = "characterOccupied_additional";

        /// <summary>
        /// Optional elements; the timer code checks each for null before use.
        /// </summary>
        private const string UI_PROGRESS_TIMER = "progress_timer";
        private const string UI_PROGRESS_TIMER_BG = "progress_timer_bg";

        /// <summary>
        /// Element whose Animator receives the HasState and Obscured bools.
        /// </summary>
        private const string ANIMATOR_PATH_NAME = "switchAnimationController";

        /// <summary>
        /// State currently shown; Initialize sets it to EmptyState.
        /// </summary>
        private EntityIndicatorModule.IndicatorState activeState;
        /// <summary>
        /// Holds a state requested while the prefab is still loading; Setup applies it and resets
        /// it to EmptyState.
        /// </summary>
        private EntityIndicatorModule.IndicatorState queuedActiveState = EntityIndicatorModule.IndicatorState.EmptyState;

        public Button buttonClick;
        private GameObject exteriorMomentParticles;
        private GameObject progressTimerBg;
        private GameObject progressTimer;
        private Image progressTimerImage;
        private Image characterImage;
        private Image eventCollectImage;
        private Image spawnableCollectImage;
        private Image buildingCollectImage;
        /// <summary>
        /// Filled only by Initialize; EmptyState is never added, so it shows no icon and makes
        /// HasState false.
        /// </summary>
        private Dictionary<EntityIndicatorModule.IndicatorState, IconState> icons = new Dictionary<EntityIndicatorModule.IndicatorState, IconState>();

        /// <summary>
        /// Global events
        /// </summary>
        private int screenAddedEventId;
        /// <summary>
        /// Handles returned by AddEventHandler; Close needs them to remove the same handlers.
        /// </summary>
        private int screenRemovedEventId;
        private int screenVisibilityChangedEventId;
        private int playerEditModeEventId;

        /// <summary>
        /// True while a WINDOW or SETTINGS layer screen is visible or the player is placing; it
        /// forces both animator bools false.
        /// </summary>
        private bool hiddenForUI = false;
        /// <summary>
        /// Set by SetIndicatorTimer; while true, each state change first stops the running radial
        /// timer.
        /// </summary>
        private bool useIndicatorTimer = false;
        /// <summary>
        /// True when the prefab contains the treasure-chest element; it picks which image the chest
        /// states use.
        /// </summary>
        private bool isUpdatedVersion;
        private Image background;
        /// <summary>
        /// Original background sprite captured on load so Setup and SetCharacterIndicator can
        /// restore it after a character background was loaded over it.
        /// </summary>
        private Sprite bgSprite;
        private DateTime progressTimerStartTime;
        private DateTime progressTimerEndTime;
        /// <summary>
        /// Duration in seconds from SetIndicatorTimer; zero keeps InitializeIndicatorTimer from
        /// starting anything.
        /// </summary>
        private int totalTimerProgressTime;
        /// <summary>
        /// Set when the fill finishes so the same countdown is not restarted; SetIndicatorTimer
        /// clears it.
        /// </summary>
        private bool timerProgressComplete = false;
        private bool forceUseScreenUpdater = false;
        private Entity owner;
        private Animator iconAnimator;
        /// <summary>
        /// Drives the Obscured animator bool; kept even before loading and applied later.
        /// </summary>
        private bool characterPortraitVisible = false;
        /// <summary>
        /// True from Reset until the next Setup, so repeated Reset calls only hide the screen.
        /// </summary>
        private bool reset;
        /// <summary>
        /// Handle of the repeating timed event that redraws the fill; null when none is running.
        /// </summary>
        private TimedEvent radialUpdateEvent;

        private bool debugShowIcons = false;

        public string CharacterIconName { get; set; }

        /// <summary>
        /// owner must be non-null, as its SceneObject is read for the base call. Setting Owner
        /// targets that SceneObject before Initialize registers the icon slots.
        /// </summary>
        public IndicatorScreen(Entity owner, string charIcon = "")
            : base(PREFAB_PATH, owner.SceneObject, false)
        {
            this.Owner = owner;
            CharacterIconName = charIcon;
            this.Initialize();
        }

        /// <summary>
        /// Builds an instance with no target and no owner; Setup returns early until Owner is
        /// assigned.
        /// </summary>
        public IndicatorScreen()
            : base(PREFAB_PATH, (SceneObject)null, false)
        {
            this.Initialize();
        }

        /// <summary>
        /// Only a real change of value triggers RefreshTarget; assigning the same value does
        /// nothing.
        /// </summary>
        public bool ForceUseScreenUpdater
        {
            get { return this.forceUseScreenUpdater; }
            set
            {
                if (value == this.forceUseScreenUpdater)
                {
                    return;
                }

                this.forceUseScreenUpdater = value;
                this.RefreshTarget();
            }
        }

        /// <summary>
        /// The prefab loads asynchronously, so IsLoaded can be false right after construction; this
        /// is why SetIndicatorState queues and Setup checks IsLoaded.
        /// </summary>
        protected override bool LoadAsync { get { return true; } }
        protected override bool UseScreenUpdater { get { return this.ForceUseScreenUpdater; } }

        public override string ScreenTypeName { get { return "IndicatorScreen"; } }

        public override bool StretchFullScreen { get { return false; } }
        /// <summary>
        /// Requires an owner that is itself visible.
        /// </summary>
        public override bool CanBeVisible { get { return this.owner != null && this.owner.Visible; } }
        /// <summary>
        /// Reads false until the prefab has loaded. Setting it also pushes the animator bools,
        /// which UpdateAnimatorBools skips while hidden.
        /// </summary>
        public override bool Visible
        {
            get { return this.IsLoaded && base.Visible; }
            set
            {
                base.Visible = value;
                UpdateAnimatorBools();
            }
        }

        /// <summary>
        /// Gets or sets the indicator's owner - NOTE: This entity's SceneObject
        /// will not necessarily be the indicator's target. Do not use this to
        /// retrieve the SceneObject used in the RefreshTarget() method.
        /// </summary>
        public Entity Owner
        {
            get
            {
                return this.owner;
            }

            // A null owner clears the target. A non-null owner without a SceneObject leaves the
            // previous target in place.
            set
            {
                this.owner = value;

                if (this.owner == null)
                {
                    this.SetTarget((SceneObject)null);
                    return;
                }

                if (this.owner.SceneObject != null)
                {
                    this.SetTarget(this.owner.SceneObject);
                }
            }
        }

        /// <summary>
        /// Does nothing while hidden or without an animator. HasState is true only when the active
        /// state has a registered slot and the UI is not covering it; for example EmptyState gives
        /// HasState false.
        /// </summary>
        private void UpdateAnimatorBools()
        {
            if (Visible && iconAnimator != null)
            {
                iconAnimator.SetBool("HasState", !hiddenForUI && icons.ContainsKey(activeState));
                iconAnimator.SetBool("Obscured", !hiddenForUI && characterPortraitVisible);
            }
        }

        /// <summary>
        /// Registers one slot per state. Dictionary.Add throws on a duplicate key, so this runs
        /// once per instance, from the constructor.
        /// </summary>
        private void Initialize()
        {
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.BuildingCollect);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.EventCollect);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.SpawnableCollect);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.QuestNew);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.QuestComplete);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.MomentComplete);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.Locked);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.Unlocked);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.BuildingOccupied);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.BuildingConstruction);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.ChunkUnlocking);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.IndicatorTimerComplete);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.ChestLocked);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.ChestUnlocking);
            this.AddStateIcon(EntityIndicatorModule.IndicatorState.VideoAdReady);

            this.activeState = EntityIndicatorModule.IndicatorState.EmptyState;
        }

        /// <summary>
        /// Runs once the prefab is loaded. The version check comes first because it decides which
        /// image the chest states bind to, and Setup runs last so every element it uses has been
        /// found.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            this.isUpdatedVersion = this.FindUpdatedVersionComponents();

            this.buttonClick = this.GetElement<Button>("bg");
            this.background = this.GetElement<Image>("bg_image");
            // Captured before any LoadIcon call can replace the background sprite.
            this.bgSprite = this.background.sprite;
            this.buttonClick.onClick.AddListener(this.OnButtonClick);

            this.SetStateIcon(EntityIndicatorModule.IndicatorState.BuildingCollect, ICON_BUILDING_COLLECT);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.EventCollect, ICON_EVENT_COLLECT);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.SpawnableCollect, ICON_SPAWNABLE_COLLECT);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.QuestNew, ICON_QUEST_NEW);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.QuestComplete, ICON_QUEST_COMPLETE);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.MomentComplete, ICON_MOMENT_COMPLETE);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.Locked, ICON_LOCKED);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.Unlocked, ICON_UNLOCKED);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.BuildingOccupied, ICON_BUILDING_OCCUPIED);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.BuildingConstruction, ICON_BUILDING_CONSTRUCTION);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.ChunkUnlocking, ICON_CHUNK_UNLOCKING);
            // IndicatorTimerComplete shares the momentComplete Image with MomentComplete. Two
            // slots that hold the same Image show and hide the same object.
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.IndicatorTimerComplete, ICON_MOMENT_COMPLETE);
            this.SetStateIcon(EntityIndicatorModule.IndicatorState.VideoAdReady, ICON_VIDEO_AD);
            // In the updated prefab both chest states use the chest image, otherwise they reuse
            // the lock image.
            if (isUpdatedVersion)
            {
                this.SetStateIcon(EntityIndicatorModule.IndicatorState.ChestLocked, ICON_TREASURE_CHEST);
                this.SetStateIcon(EntityIndicatorModule.IndicatorState.ChestUnlocking, ICON_TREASURE_CHEST);
            }
            else
            {
                this.SetStateIcon(EntityIndicatorModule.IndicatorState.ChestLocked, ICON_LOCKED);
                this.SetStateIcon(EntityIndicatorModule.IndicatorState.ChestUnlocking, ICON_LOCKED);
            }

            GameObject animatorContainer = GetElement(ANIMATOR_PATH_NAME);
            iconAnimator = animatorContainer.GetComponent<Animator>();

            progressTimerBg = GetElement(UI_PROGRESS_TIMER_BG);
            progressTimer = GetElement(UI_PROGRESS_TIMER);
            
            // The timer Image stays null without the element, and UpdateRadialTimer then skips the
            // fill update.
            if (this.progressTimer != null)
            {
                progressTimerImage = progressTimer.GetComponent<Image>();
            }

            InitializeImages();

            base.OnScreenLoaded();
            this.Setup();
        }

        /// <summary>
        /// Does nothing until both the prefab is loaded and an owner is set, so it can be called
        /// again after Owner is assigned on a pooled instance. It clears the reset flag, restores
        /// the background, loads owner-specific images and applies the queued state before
        /// subscribing to events.
        /// </summary>
        public void Setup()
        {
            if (!this.IsLoaded || this.owner == null)
            {
                return;
            }

            this.reset = false;

            this.background.sprite = bgSprite;
            this.background.gameObject.SetActive(true);

            this.UpdateIndicatorImages();
            this.StopTapAnimation();

            // Applies the state requested during loading, then clears the queue so it is not
            // applied twice.
            this.SetIndicatorState(this.queuedActiveState);
            this.queuedActiveState = EntityIndicatorModule.IndicatorState.EmptyState;

            // The returned ids are stored so Close can remove exactly these handlers.
            GameEvents gameEvents = Princess.Utils.Service.Get<GameEvents>();
            this.screenAddedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_ADDED, this.OnScreenAddRemoveChangedEvent);
            this.screenRemovedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_REMOVED, this.OnScreenAddRemoveChangedEvent);
            this.screenVisibilityChangedEventId = gameEvents.AddEventHandler(GameEventType.SCREEN_VISIBILITY_CHANGED, this.OnScreenAddRemoveChangedEvent);
            this.playerEditModeEventId = gameEvents.AddEventHandler(GameEventType.EDIT_MODE, this.OnPlayerEditMode);
            this.UpdateHideForUIAndEditMode();

            //make sure our visibility is handled on added.
            this.Visible = this.owner.SceneObject.Visible;
        }

        /// <summary>
        /// Returns true when the prefab has the treasure-chest element.
        /// </summary>
        private bool FindUpdatedVersionComponents()
        {
            GameObject iconTreasureChest;
            if (TryGetElement(ICON_TREASURE_CHEST, out iconTreasureChest))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when no duration was set or the countdown already finished. Otherwise it
        /// shows the timer background and starts a repeating 0.1 second event that redraws the
        /// fill.
        /// </summary>
        public void InitializeIndicatorTimer()
        {
            if (this.totalTimerProgressTime == 0)
            {
                return;
            }

            if (this.timerProgressComplete)
            {
                return;
            }

            if (this.progressTimerBg != null)
            {
                this.progressTimerBg.SetActive(true);
            }

            // The fill is computed from the wall clock in UpdateRadialTimer, so delays in this
            // event do not drift the progress.
            this.radialUpdateEvent = Service.Get<GameEvents>().StartTimedEvent(0.1f, true, () =>
                {
                    this.UpdateRadialTimer(0.1f);
                }
            );
        }

        /// <summary>
        /// Fill is seconds elapsed since the stored start divided by the current sequence step's
        /// ActionTime, e.g. 15 s of a 60 s step gives 0.25. Unity clamps fillAmount to 0–1, so 90 s
        /// of 60 gives 1, and the floor of 0.008 keeps a sliver visible at the start. Completion
        /// needs a full fill and no remaining action time.
        /// </summary>
        private void UpdateRadialTimer(float dt)
        {
            DateTime now = DateTime.Now;
            TimeSpan elapsed = now.Subtract(this.progressTimerStartTime);

            // Check for loss of scene without destruction of screen. :C
            if (this.owner == null)
            {
                this.RemoveUpdateEvent();
                Log.Warning("IndicatorScreen:UpdateRadialTimer - owner is null.");
                return;
            }

            if (this.owner.StateMachine == null)
            {
                this.RemoveUpdateEvent();
                Log.Warning("IndicatorScreen:UpdateRadialTimer - owner.StateMachine is null.");
                return;
            }

            // Stays zero without an active action, so completion then depends on the fill alone.
            float remainingActionTime = 0;

            if (this.owner.StateMachine.activeAction != null)
            {
                remainingActionTime = this.owner.StateMachine.TimeToCompleteCurrentAction;
            }

            float timeToCompleteCurrentSequenceStep = this.owner.StateMachine.CurrentSequenceStep.ActionTime;

            if (this.progressTimerImage != null)
            {
                this.progressTimerImage.fillAmount = (float)elapsed.TotalSeconds / timeToCompleteCurrentSequenceStep;
                this.progressTimerImage.fillAmount = Mathf.Max(this.progressTimerImage.fillAmount, 0.008f);

                if (this.progressTimerImage.fillAmount >= 1 && remainingActionTime <= 0)
                {
                    // Stops the event first so no further tick runs after the switch to the
                    // complete state.
                    this.DisableIndicatorTimer();
                    // Set after DisableIndicatorTimer so InitializeIndicatorTimer refuses to
                    // restart this timer. SetIndicatorTimer clears the flag again.
                    this.timerProgressComplete = true;
                    this.SetIndicatorState(EntityIndicatorModule.IndicatorState.IndicatorTimerComplete);
                }
            }
        }

        /// <summary>
        /// Stops the redraw and hides the background but leaves timerProgressComplete as it is, so
        /// an unfinished countdown can be restarted later.
        /// </summary>
        public void DisableIndicatorTimer()
        {
            this.RemoveUpdateEvent();

            if (this.progressTimerBg != null)
            {
                this.progressTimerBg.SetActive(false);
            }
        }

        /// <summary>
        /// The handle is cleared only when StopTimedEvent reports success; otherwise it is kept so
        /// a later call can try again.
        /// </summary>
        private void RemoveUpdateEvent()
        {
            if (this.radialUpdateEvent != null)
            {
                if (Service.Get<GameEvents>().StopTimedEvent(this.radialUpdateEvent))
                {
                    this.radialUpdateEvent = null;
                }
            }
        }

        /// <summary>
        /// args[1] is read as the screen's depth layer, and changes in other layers are ignored.
        /// Calls with missing or short arguments always recompute.
        /// </summary>
        private void OnScreenAddRemoveChangedEvent(object[] args)
        {
            if (args != null && args.Length >= 2)
            {
                DepthLayer layer = (DepthLayer)(int)args[1];
                if (layer != DepthLayer.WINDOW && layer != DepthLayer.SETTINGS)
                {
                    return;
                }
            }

            this.UpdateHideForUIAndEditMode();
        }

        private void OnPlayerEditMode(object[] args)
        {
            this.UpdateHideForUIAndEditMode();
        }

        /// <summary>
        /// Checks both covering layers and the placing mode each time, then pushes the result to
        /// the animator.
        /// </summary>
        private void UpdateHideForUIAndEditMode()
        {
            this.hiddenForUI = Service.Get<ScreenManager>().HasVisibleScreenInLayer(DepthLayer.WINDOW) ||
                Service.Get<ScreenManager>().HasVisibleScreenInLayer(DepthLayer.SETTINGS) ||
                Service.Get<GamePlayer>().Mode == GamePlayer.PlayerMode.Placing;
            UpdateAnimatorBools();
        }

        /// <summary>
        /// All four elements are optional; a missing one leaves its field null and the matching
        /// Set*Icon method returns early.
        /// </summary>
        private void InitializeImages()
        {
            this.TryGetElement(ICON_CHARACTER, out this.characterImage);
            this.TryGetElement(ICON_EVENT_COLLECT, out this.eventCollectImage);
            this.TryGetElement(ICON_SPAWNABLE_COLLECT, out this.spawnableCollectImage);
            this.TryGetElement(ICON_BUILDING_COLLECT, out this.buildingCollectImage);
        }

        /// <summary>
        /// Priority is character, then spawnable, then building with an active event item; only the
        /// first match loads an image.
        /// </summary>
        private void UpdateIndicatorImages()
        {
            // This is essentially a much more stateful interpretation of this logic,
            // which should be configured server-side in sceneobject_defs, but isn't
            // currently due to UI elements being hard-coded in Game.

            // Assign images
            if (owner.IsCharacter)
            {
                this.SetCharacterIcon();
                return;
            }

            if (owner.IsSpawnable)
            {
                this.SetSpawnableCollectIcon();
                return;
            }

            if (owner.IsBuilding && owner.Item != null && owner.Item.IsActiveEventItem)
            {
                this.SetEventCollectIcon();
            }
        }

        /// <summary>
        /// exteriorMomentParticles must already have been looked up, as SetIndicatorState does
        /// before calling this.
        /// </summary>
        private void ShowExteriorMomentParticles(bool isEnabled)
        {
            this.exteriorMomentParticles.SetActive(isEnabled);
        }

        /// <summary>
        /// True when any active task has an exterior item and has completed.
        /// </summary>
        private bool IsTaskExterior()
        {
            foreach (TaskItem.Instance task in this.owner.ActiveTasks.Values)
            {
                if (task.Item.IsExterior && task.HasCompleted)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only used in the BuildingOccupied state, and only when both indicator elements exist.
        /// Among tasks in a state before CompleteWaiting that are not exterior, it shows the outfit
        /// icon of the task ending soonest. For end times 120 and 45 the 45 task wins, and with two
        /// counted tasks the additional marker is shown; on a tie the first task enumerated is
        /// kept.
        /// </summary>
        private void SetCharacterIndicator()
        {
            Image characterIndicatorMemberIcon = null;
            Image additionalIndicator = null;

            this.TryGetElement(CHARACTER_INDICATOR, out characterIndicatorMemberIcon);
            this.TryGetElement(ADDITIONAL_INDICATOR, out additionalIndicator);
            if (characterIndicatorMemberIcon == null || additionalIndicator == null) return;

            if (activeState != EntityIndicatorModule.IndicatorState.BuildingOccupied)
            {
                characterIndicatorMemberIcon.gameObject.SetActive(false);
                additionalIndicator.gameObject.SetActive(false);
                return;
            }

            float closestCompletionTime = float.MaxValue;
            string closestCharIcon = string.Empty;

            int activeTasksCount = 0;

            foreach (TaskItem.Instance task in owner.ActiveTasks.Values)
            {
                if (task.State < TaskItem.TaskState.CompleteWaiting && !task.IsExteriorTask)
                {
                    ++activeTasksCount;

                    if (task.TaskEndTime < closestCompletionTime)
                    {
                        closestCompletionTime = task.TaskEndTime;
                        EntityCharacterModule characterModule = task.CharacterEntity.GetModule<EntityCharacterModule>();
                        // Without a character module, the earlier time is still recorded but the
                        // icon from a previous task stays.
                        if (characterModule != null)
                        {
                            closestCharIcon = characterModule.GetCurrentOutfitIcon();
                        }
                    }
                }
            }

            // With no icon found, the original background is restored and both indicator elements
            // are hidden.
            if (string.IsNullOrEmpty(closestCharIcon))
            {
                background.sprite = bgSprite;
                characterIndicatorMemberIcon.gameObject.SetActive(false);
                additionalIndicator.gameObject.SetActive(false);
            }
            else
            {
                LoadIcon(background, "UI/Textures/indicator/indicator_bg_char", true);
                LoadIcon(characterIndicatorMemberIcon, string.Format("UI/Textures/character_icons/{0}", closestCharIcon), true);
                additionalIndicator.gameObject.SetActive(activeTasksCount > 1);
            }
        }

        /// <summary>
        /// Returns early when the prefab has no character image or the owner has no outfit icon
        /// name.
        /// </summary>
        public void SetCharacterIcon()
        {
            if (this.characterImage == null)
            {
                return;
            }

            string charIconName = this.GetActiveOutfitIconName();
            if (string.IsNullOrEmpty(charIconName))
            {
                return;
            }

            LoadIcon(background, "UI/Textures/indicator/indicator_bg_char", true);
            LoadIcon(characterImage, "UI/Textures/character_icons/" + charIconName, true);
        }

        /// <summary>
        /// Returns an empty string when the owner has no character module.
        /// </summary>
        private string GetActiveOutfitIconName()
        {
            string charIconName = string.Empty;
            EntityCharacterModule charModule = this.owner.GetModule<EntityCharacterModule>();

            if (charModule != null)
            {
                charIconName = charModule.GetCurrentOutfitIcon();
            }

            return charIconName;
        }

        private void AddStateIcon(EntityIndicatorModule.IndicatorState state)
        {
            icons.Add(state, new IconState());
        }

        /// <summary>
        /// A found Image is hidden first and then set to the slot's stored flag, so a state chosen
        /// before loading shows at once. The indexer throws for a state Initialize did not
        /// register.
        /// </summary>
        private void SetStateIcon(EntityIndicatorModule.IndicatorState state, string icon)
        {
            Image iconImage;
            if (this.TryGetElement<Image>(icon, out iconImage))
            {
                iconImage.gameObject.SetActive(false);
                var iconState = this.icons[state];
                iconState.Icon = iconImage;
                iconState.SetActive(iconState.Active);
            }
        }

        /// <summary>
        /// The value is stored even before loading; UpdateAnimatorBools applies it once the screen
        /// is loaded and visible.
        /// </summary>
        public void SetCharacterPortraitVisibility(bool visible)
        {
            this.characterPortraitVisible = visible;
            if (!IsLoaded) return;
            UpdateAnimatorBools();
        }

        /// <summary>
        /// Only the chunk, construction and chest-unlocking states use the timer. A building that
        /// is in its construct state and ready to collect jumps straight to the complete state
        /// instead of starting a countdown.
        /// </summary>
        private void SetupTimerIndicators()
        {
            if (this.activeState == EntityIndicatorModule.IndicatorState.ChunkUnlocking ||
                this.activeState == EntityIndicatorModule.IndicatorState.BuildingConstruction ||
                this.activeState == EntityIndicatorModule.IndicatorState.ChestUnlocking)
            {
                if (this.owner.IsBuilding && this.owner.IsConstructState && this.owner.IsReadyToCollect)
                {
                    this.SetIndicatorState(EntityIndicatorModule.IndicatorState.IndicatorTimerComplete);
                }
                else
                {
                    this.InitializeIndicatorTimer();
                }
            }
        }

        /// <summary>
        /// Replaces the chest image with the owner item's icon while the chest is unlocking;
        /// owner.Item is read without a null check.
        /// </summary>
        private void SetChestUnlockingIcon()
        {
            if (this.activeState != EntityIndicatorModule.IndicatorState.ChestUnlocking)
                return;

            Image iconTreasureChest;
            if (this.TryGetElement(ICON_TREASURE_CHEST, out iconTreasureChest) && iconTreasureChest != null)
            {
                LoadIcon(iconTreasureChest, string.Format("UI/Textures/Icons/{0}", owner.Item.Icon), true);
            }
        }

        /// <summary>
        /// Only records the countdown; it starts when the indicator next enters a timer state. For
        /// example a duration of 300 sets the end to start plus 300 seconds and clears the
        /// completed flag.
        /// </summary>
        public void SetIndicatorTimer(DateTime start, int duration)
        {
            this.useIndicatorTimer = true;
            this.progressTimerStartTime = start;
            this.progressTimerEndTime = start;
            this.progressTimerEndTime = this.progressTimerEndTime.AddSeconds(duration);
            this.totalTimerProgressTime = duration;
            this.timerProgressComplete = false;
        }

        /// <summary>
        /// Before loading the request is queued for Setup. Otherwise it hides the old slot, stops
        /// any timer, shows the new slot and then refreshes the animator, character indicator,
        /// chest icon, timer and particles.
        /// </summary>
        public void SetIndicatorState(EntityIndicatorModule.IndicatorState state)
        {
            if (!IsLoaded)
            {
                this.queuedActiveState = state;
                return;
            }

            // Repeating the current state only refreshes the character indicator, since the
            // occupants can change without a state change.
            if (state == this.activeState)
            {
                SetCharacterIndicator();
                return;
            }

            if (this.icons.ContainsKey(this.activeState))
            {
                this.icons[this.activeState].SetActive(false);
            }

            if (this.useIndicatorTimer)
            {
                this.DisableIndicatorTimer();
            }

            this.activeState = state;
            bool exists = this.icons.ContainsKey(this.activeState);
            if (exists)
            {
                Image icon = this.icons[this.activeState].Icon;
                if (icon != null)
                {
                    // When the bound image has no sprite yet, the icon for a spawnable or
                    // event-building owner is loaded instead of activating the slot here.
                    if (icon.sprite == null)
                    {
                        if (owner.IsSpawnable)
                        {
                            this.SetSpawnableCollectIcon();
                        }
                        else if (owner.IsBuilding && owner.Item != null && owner.Item.IsActiveEventItem)
                        {
                            this.SetEventCollectIcon();
                        }
                    }
                    else
                    {
                        this.icons[this.activeState].SetActive(true);
                        this.icons[this.activeState].Icon.enabled = true;
                    }
                }
            }

            // Runs after activeState is updated so HasState reflects the new state.
            UpdateAnimatorBools();

            this.SetCharacterIndicator();
            this.SetChestUnlockingIcon();
            this.SetupTimerIndicators();

            // Particles are hidden when the new state has no slot and shown when it has one and an
            // exterior task has completed.
            this.exteriorMomentParticles = UnityUtils.FindGameObject(this.root, EPIC_MOMENT_PARTICLES);
            if (!exists && this.exteriorMomentParticles.activeSelf)
            {
                this.ShowExteriorMomentParticles(false);
            }
            else if (exists && !this.exteriorMomentParticles.activeSelf && IsTaskExterior())
            {
                this.ShowExteriorMomentParticles(true);
            }
        }

        /// <summary>
        /// Loads the owner item's icon; owner.Item is read without a null check.
        /// </summary>
        private void SetSpawnableCollectIcon()
        {
            if (this.spawnableCollectImage == null)
            {
                return;
            }

            string iconPath = "UI/Textures/Icons/" + this.owner.Item.Icon;
            LoadIcon(this.spawnableCollectImage, iconPath,true);
        }

        /// <summary>
        /// Passes the owner's ready-to-collect flag as LoadIcon's third argument, unlike the other
        /// calls, which pass true.
        /// </summary>
        private void SetEventCollectIcon()
        {
            if (this.eventCollectImage == null)
            {
                return;
            }

            string assetIconName = this.GetEventCollectImageAssetIconName();
            if (!string.IsNullOrEmpty(assetIconName))
            {
                LoadIcon(eventCollectImage, "UI/Textures/Icons/" + assetIconName, this.owner.IsReadyToCollect);
            }
        }

        /// <summary>
        /// Returns an empty string if the player, event module, active event, event item or
        /// currency item is missing, and the caller then skips loading.
        /// </summary>
        private string GetEventCollectImageAssetIconName()
        {
            GamePlayer player = Service.Get<GamePlayer>();
            if (player == null)
            {
                return string.Empty;
            }

            WorldEventModule eventModule = player.GetModule<WorldEventModule>();
            if (eventModule == null || eventModule.ActiveEvent == null || eventModule.ActiveEvent.EventItem == null || eventModule.ActiveEvent.EventItem.EventCurrencyItem == null)
            {
                return string.Empty;
            }

            return eventModule.ActiveEvent.EventItem.EventCurrencyItem.Icon;
        }

        /// <summary>
        /// Removes handlers by the ids stored in Setup, stops the radial timer and detaches the
        /// button listener before the base screen closes.
        /// </summary>
        public override void Close(object modalResult)
        {
            GameEvents gameEvents = Princess.Utils.Service.Get<GameEvents>();
            gameEvents.RemoveEventHandler(GameEventType.SCREEN_ADDED, this.screenAddedEventId);
            gameEvents.RemoveEventHandler(GameEventType.SCREEN_REMOVED, this.screenRemovedEventId);
            gameEvents.RemoveEventHandler(GameEventType.SCREEN_VISIBILITY_CHANGED, this.screenVisibilityChangedEventId);
            gameEvents.RemoveEventHandler(GameEventType.EDIT_MODE, this.playerEditModeEventId);
            this.RemoveUpdateEvent();

            if (this.buttonClick != null)
            {
                this.buttonClick.onClick.RemoveListener(this.OnButtonClick);
            }

            base.Close(modalResult);
        }

        /// <summary>
        /// Always plays the click sound. When the "tutorial_complete" scalar is non-zero, the
        /// tutorial module may consume the tap; otherwise the owner receives the click at its
        /// position.
        /// </summary>
        public void OnButtonClick()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "Button Click - Indicator OnButtonClick");
            if (this.owner != null)
            {
                if (Service.Get<PlayerData>().GetScalar("tutorial_complete", null) != 0)
                {
                    GamePlayer player = Princess.Utils.Service.Get<GamePlayer>();
                    if (player != null)
                    {
                        TutorialModule tutorialModule = player.GetModule<TutorialModule>();
                        if (tutorialModule != null && tutorialModule.FilterInput(this.owner, EntityTutorialSegment.InteractionType.Tap))
                        {
                            return;
                        }
                    }
                }

                this.owner.UserClicked(this.owner.Position);
            }
        }

        /// <summary>
        /// Enables the Animator on the bg_image child if both exist; StopTapAnimation disables it
        /// again.
        /// </summary>
        public void PlayTapAnimation()
        {
            Transform bgImage = Utilities.FindChildRecursive(Root.transform, "bg_image");
            if (bgImage != null)
            {
                Animator anim = bgImage.GetComponent<Animator>();

                if (anim != null)
                {
                    anim.enabled = true;
                }
            }
        }

        public void StopTapAnimation()
        {
            Transform bgImage = Utilities.FindChildRecursive(Root.transform, "bg_image");
            if (bgImage != null)
            {
                Animator anim = bgImage.GetComponent<Animator>();

                if (anim != null)
                {
                    anim.enabled = false;
                }
            }
        }

        /// <summary>
        /// Always hides the screen. The first call after Setup also clears the owner and target,
        /// switches off every slot and unloads icons; later calls stop after hiding until Setup
        /// clears the flag.
        /// </summary>
        public void Reset()
        {
            Visible = false;
            if (reset) return;
            reset = true;
            this.Owner = null;

            foreach (KeyValuePair<EntityIndicatorModule.IndicatorState, IconState> pair in this.icons)
            {
                pair.Value.SetActive(false);
            }
            
            UnloadAllIcons();
        }

        /// <summary>
        /// Adds the active state, reset flag and each slot's active flag to the debug view.
        /// </summary>
        public override void DrawGUI()
        {
            base.DrawGUI();
            DebugGUI.Field("Active State", activeState.ToString ());
            DebugGUI.Field("Reset", reset);
            if(DebugGUI.Section(string.Format ("  Active Icons [{0}]", icons.Count), ref debugShowIcons))
            {
                foreach (var kvp in icons)
                {
                    DebugGUI.Field(kvp.Key.ToString (), kvp.Value.Active);
                }
            }
        }
    }
}
