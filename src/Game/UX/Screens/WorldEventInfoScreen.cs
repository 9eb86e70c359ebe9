/*
 * Shows an information window for one world event: its title, description, remaining time, three
 * decorative images and a scrollable grid with one UXPhaseItem row per event phase. OnScreenLoaded
 * fills the static text and images, prepares the grid and then adds the phase rows, marking the
 * requested phase (or else the event's active phase) as the scroll target. Each row fills itself
 * from phase data, game data and player scalars. A completed phase calls back into the screen,
 * which grants at most one phase reward and shows its icon. On close, a granted reward is handed
 * to the screen manager as a doober rising from the reward container, and the continue button also
 * guides the player to an event quest before closing.
 */
using System;
using System.Collections.ObjectModel;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.UX.Elements.Container;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Screen implementation for the WorldEventInfo UI
    /// </summary>
    public class WorldEventInfoScreen : ClosableScreen
    {
        #region Prefab Node Names

        /// <summary>
        /// Prefab loaded by the base constructor; the other constants are element names looked up
        /// inside it with TryGetElement.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/Event/ui_event_info";
        private const string TITLE_TEXT = "event_banner_text";
        private const string TITLE_BG = "event_title_bg";
        private const string EVENT_IMAGE = "event_decoration_image";
        private const string SCROLL_BG = "event_scroll_bg";
        private const string DESCRIPTION_TEXT = "event_chapter_title_text";
        private const string CONTINUE_BUTTON = "continue_button";
        private const string END_TIMER_TEXT = "event_end_timer_text";
        private const string REWARD_ANIMATION_CONTAINER = "event_animation_container";
        private const string REWARD_ANIMATION_ICON = "event_animation_icon";

        // Custom ItemContainer to house all of the phase items
        private const string PHASE_ITEM_GRID = "event_grid";
        #endregion
        
        /// <summary>
        /// Found by RewardPhaseCompletion; Close uses its transform as the doober origin, which
        /// only happens after featuredRewardUid is set, and that is set only once this field was
        /// found non-null.
        /// </summary>
        private GameObject phaseRewardContainer;
        private WorldEventItem.Instance eventInstance;
        /// <summary>
        /// Phase the grid scrolls to; the constructor falls back to the event's active phase when
        /// none is passed.
        /// </summary>
        private WorldEventPhaseItem scrollToPhase;
        /// <summary>
        /// Assigned only by LoadPhaseGrid, so LoadPhaseGridItems must run after it.
        /// </summary>
        private ItemContainer phaseItemGrid;
        /// <summary>
        /// Reward string of the phase that was rewarded; a non-empty value makes Close spawn a
        /// doober for it.
        /// </summary>
        private string featuredRewardUid;
        /// <summary>
        /// Set once a phase reward has been granted, so later completed phases on this screen do
        /// not grant theirs.
        /// </summary>
        private bool hasRewardedAPhase = false;
        /// <summary>
        /// Backs IsAlertScreen; stays true unless the caller passes false.
        /// </summary>
        private bool isAlertScreenOverride = true;

        #region ScreenBase Implementation

        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return Princess.Game.UX.ScreenQueueOrder.EVENT_SCREEN; }
        }

        public override bool IsAlertScreen
        {
            get { return isAlertScreenOverride; }
        }

        protected override bool BlockCloseDuringTutorial
        {
            get { return false; }
        }

        public override string ScreenTypeName { get { return "WorldEventInfoScreen"; } }

        /// <summary>
        /// eventInstance must be non-null here, because its ActivePhase is read whenever
        /// scrollToPhase is omitted.
        /// </summary>
        public WorldEventInfoScreen(WorldEventItem.Instance eventInstance, WorldEventPhaseItem scrollToPhase = null, bool isAlertScreenOverride = true)
            : base(PREFAB_PATH, false)
        {
            this.eventInstance = eventInstance;
            this.isAlertScreenOverride = isAlertScreenOverride;
            this.scrollToPhase = scrollToPhase;
            if (this.scrollToPhase == null)
            {
                this.scrollToPhase = eventInstance.ActivePhase;
            }
        }

        /// <summary>
        /// LoadPhaseGrid must run before LoadPhaseGridItems because it assigns and empties
        /// phaseItemGrid; the text, button and image steps each touch only their own named
        /// elements.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            SetupButtons();
            SetupUIText();
            SetupImages();
            LoadPhaseGrid();
            LoadPhaseGridItems();
            WillPlayCloseButtonClick = true;
            base.OnScreenLoaded();
            
            // The page view is logged only when a BI service is registered; a missing service is
            // skipped silently.
            BI bi = Service.Get<BI>();
            if (bi != null)
            {
                bi.SendPageViewAction("event_info", string.Empty);
            }
            
            AudioUtils.PlaySound("UI/PopUpEnter", string.Empty);
        }
        #endregion

        #region UI Setup

        private void SetupUIText()
        {
            // SetText leaves out any element the prefab lacks, so a missing field does not stop
            // the others.
            SetText(TITLE_TEXT, eventInstance.EventItem.Title);
            SetText(DESCRIPTION_TEXT, eventInstance.EventItem.Description);
            SetText(END_TIMER_TEXT, eventInstance.TimeRemainingFormattedString);
        }

        private void SetupButtons()
        {
            AddOnClickActionToButton(CONTINUE_BUTTON, OnContinueButtonClick, true);
        }

        private void SetupImages()
        {
            // Icon names from event data are relative to UI/Textures/Icons/, e.g. an EventIcon of
            // "x" loads "UI/Textures/Icons/x".
            SetIcon(TITLE_BG, "UI/Textures/Icons/" + eventInstance.EventItem.EventTitleBg);
            SetIcon(EVENT_IMAGE, "UI/Textures/Icons/" + eventInstance.EventItem.EventIcon);
            SetIcon(SCROLL_BG, "UI/Textures/Icons/" + eventInstance.EventItem.EventSplashFrame);
        }
        #endregion
        
        #region Phase Grid Logic
        
        private void LoadPhaseGrid()
        {
            // The grid is emptied before LoadPhaseGridItems refills it; when the element is
            // missing, phaseItemGrid stays null.
            if (TryGetElement(PHASE_ITEM_GRID, out phaseItemGrid) && phaseItemGrid != null)
            {
                phaseItemGrid.Start();
                phaseItemGrid.Clear();
            }
        }

        private void LoadPhaseGridItems()
        {
            // A null phase list leaves the grid empty and also skips FitContents.
            ReadOnlyCollection<WorldEventPhaseItem> phaseList = eventInstance.EventItem.EventPhases;
            if (phaseList == null)
            {
                return;
            }

            for (int i = 0; i < phaseList.Count; i++)
            {
                // Each row's element id is "phase_item_" plus the phase Uid, and the row keeps
                // this screen so it can call RewardPhaseCompletion.
                UXPhaseItem phaseItem = new UXPhaseItem(phaseList[i], phaseItemGrid, this);
                phaseItemGrid.AddItem(phaseItem, false);
                // The match uses ==, so the scroll target is the row built for the phase stored by
                // the constructor; if no phase matches, no scroll target is set here.
                if (phaseList[i] == scrollToPhase)
                {
                    phaseItemGrid.Layout.ScrollTarget = phaseItem;
                }
            }

            // Sizes the grid once, after all rows have been added.
            phaseItemGrid.FitContents(true);
        }
        #endregion

        #region UI Click Handlers

        /// <summary>
        /// The click sound plays even without an event; with no event instance the screen stays
        /// open.
        /// </summary>
        private void OnContinueButtonClick()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
            if (eventInstance == null)
            {
                return;
            }

            // Quest guidance is skipped when the player or its quest module is missing, but the
            // screen still closes.
            GamePlayer gamePlayer = Service.Get<GamePlayer>();
            if (gamePlayer != null)
            {
                QuestModule questModule = gamePlayer.GetModule<QuestModule>();
                if (questModule != null)
                {
                    questModule.GuideToFirstAvailableEventQuest();
                }
            }

            // Close also spawns the reward doober when a phase was rewarded.
            Close(true);
        }

        #endregion

        #region UI Helper Functions

        /// <summary>
        /// Loads the image only if TryGetElement finds the element and it is non-null; otherwise
        /// the call does nothing.
        /// </summary>
        private void SetIcon(string imageObjectName, string imagePath)
        {
            Image imageObject;
            if (TryGetElement(imageObjectName, out imageObject) && imageObject != null)
            {
                LoadIcon(imageObject, imagePath);
            }
        }

        private void SetText(string textObjectName, string text)
        {
            Text textObject;
            if (TryGetElement(textObjectName, out textObject) && textObject != null)
            {
                textObject.text = text;
            }
        }
        #endregion

        #region Reward Animation

        /// <summary>
        /// Grants the featured reward of the first completed phase that reaches this method, shows
        /// its icon in the reward animation container and keeps the reward string for Close. The
        /// element checks run before hasRewardedAPhase is set, so if either animation element is
        /// missing nothing is granted and a later completed phase tries again.
        /// </summary>
        private void RewardPhaseCompletion(WorldEventPhaseItem phaseItem)
        {
            if (hasRewardedAPhase)
            {
                // Only want to reward the first phase that is completed.
                return;
            }
            
            bool foundPhaseRewardContainer = TryGetElement(REWARD_ANIMATION_CONTAINER, out phaseRewardContainer);
            if ((!foundPhaseRewardContainer || phaseRewardContainer == null))
            {
                return;
            }

            Image rewardAnimationIcon;
            bool foundRewardAnimationIcon = TryGetElement(REWARD_ANIMATION_ICON, out rewardAnimationIcon);
            if (!foundRewardAnimationIcon || rewardAnimationIcon == null)
            {
                return;
            }

            // The flag is set only after both elements were found and before granting, so any
            // further completed phase returns at the top.
            hasRewardedAPhase = true;
            LoadIcon(rewardAnimationIcon, phaseItem.FeaturedRewardIconPath);
            phaseRewardContainer.SetActive(true);
            phaseItem.RewardPhase();
            // A non-empty value here is what makes Close create the doober.
            featuredRewardUid = phaseItem.FeaturedReward;
        }

        #endregion

        /// <summary>
        /// Handles logic of closing the screen.  Allows Child Screens to
        /// handle close events and potentially cancel them.
        /// </summary>
        /// <param name="modalResult"></param>
        public override void Close(object modalResult)
        {
            // For a rewarded phase the doober string is "1*" followed by the reward string, e.g.
            // featuredRewardUid "abc" gives "1*abc", starting at the reward container's transform;
            // base.Close runs in every case.
            if (!string.IsNullOrEmpty(featuredRewardUid))
            {
                ScreenManager screenManager = Service.Get<ScreenManager>();
                if (screenManager != null)
                {
                    screenManager.CreateUiDoober(phaseRewardContainer.transform, string.Format("{0}*{1}", 1, featuredRewardUid));
                }
            }
            base.Close(modalResult);
        }
        
        #region Child Classes
        /// <summary>
        /// The item grid item that will show the phase in the grid
        /// </summary>
        private class UXPhaseItem : ContainerItem<WorldEventInfoScreen>
        {
            #region Prefab Node Names
            /// <summary>
            /// The row's element id is this prefix plus the phase Uid, and every sub-element below
            /// is looked up under that id with Container.TryGetSubElement.
            /// </summary>
            private const string PHASE_ITEM_PREFIX = "phase_item_";
            
            // Container for locked screens
            private const string PHASE_LOCKED_CONTAINER = "event_chapter_locked_container";
            // Main text for the locked container
            private const string PHASE_LOCKED_MAIN_TEXT = "event_chapter_locked_text";
            // Time until unlock text
            private const string PHASE_LOCKED_TIME_TEXT = "event_chapter_locked_time_text";

            // Unlock text
            private const string PHASE_UNLOCK_TEXT = "event_chapter_unlock_text";
            
            // Completed Banner
            private const string PHASE_COMPLETED_CONTAINER = "event_chapter_complete_container";

            // Event Text Field
            private const string PHASE_TITLE_TEXT = "event_chapter_title_text";
            private const string PHASE_DESC_TEXT = "event_chapter_desc_text";

            // Featured Items
            private const string PHASE_FEATURED_CONTAINER = "event_chapter_feature_container";
            /// <summary>
            /// Feature slot names take a number suffix, e.g. slot 1 uses
            /// event_chapter_feature_container1, event_feature_icon1 and event_feature_text1.
            /// </summary>
            private const string PHASE_FEATURED_ICON_PREFIX = "event_feature_icon";
            private const string PHASE_FEATURED_TEXT_PREFIX = "event_feature_text";
            private const string PHASE_FEATURED_REWARD_CONTAINER = "event_chapter_reward_container";
            private const string PHASE_FEATURED_REWARD_ICON = "event_reward_icon";
            private const string PHASE_FEATURED_REWARD_TEXT = "event_reward_text";
            private const string PHASE_FEATURED_REWARD_CHARACTER_ICON = "event_reward_character_icon";
            
            // Progress Fields 
            private const string PHASE_PROGRESS_SLIDER = "event_progress_slider";
            private const string PHASE_PROGRESS_ICON = "event_progress_image";
            private const string PHASE_PROGRESS_TEXT = "event_progress_text";

            /// <summary>
            /// String id whose text is placed after the phase title in the locked main text.
            /// </summary>
            private const string WILL_UNLOCK_IN_STRING_UID = "str_ui_event_locked_date";
            private const string FINISH_CHAPTER_STRING_UID = "str_ui_event_finish_chapter";
            #endregion

            #region Private Member Variables
            private WorldEventPhaseItem phaseItem;

            /// <summary>
            /// Assigned and read only by SetFeaturedReward.
            /// </summary>
            private GameObject featuredRewardContainer;
            #endregion
            
            #region ContainerItem<> Implementation

            /// <summary>
            /// item must be non-null here because its Uid builds the element id, even though
            /// BuildMainElements checks phaseItem for null again.
            /// </summary>
            public UXPhaseItem(WorldEventPhaseItem item, ItemContainer uxItemGrid, WorldEventInfoScreen screen)
                : base(PHASE_ITEM_PREFIX + item.Uid, item.Uid, uxItemGrid, screen)
            {
                phaseItem = item;
            }

            /// <summary>
            /// A completed phase reports to the screen before the row is filled, and the screen
            /// decides whether this is the one phase that gets rewarded; a null phase only logs a
            /// warning and leaves the row unfilled.
            /// </summary>
            protected override void BuildMainElements()
            {
                if (phaseItem == null)
                {
                    Log.Warning("UXPhaseItem setup with a null PhaseItem");
                    return;
                }

                // Only Reward Phase if completed
                if (phaseItem.CurrentState == WorldEventPhaseItem.PhaseState.Completed)
                {
                    screen.RewardPhaseCompletion(phaseItem);
                }

                SetBasicTextFields();
                SetLockedContainer(); //Not to be confused with locked but in progress containers
                SetCompletedBanner();
                SetupFeaturedItems();
                SetupProgressFields();
                SetFeaturedReward();
            }
            #endregion

            #region Helper Functions
            
            /// <summary>
            /// The title and description are set independently, so a missing element skips only its
            /// own text.
            /// </summary>
            private void SetBasicTextFields()
            {
                Text phaseTitle;
                if (Container.TryGetSubElement(elementId, PHASE_TITLE_TEXT, out phaseTitle) && phaseTitle != null)
                {
                    phaseTitle.text = phaseItem.Title;
                }

                Text phaseDescription;
                if (Container.TryGetSubElement(elementId, PHASE_DESC_TEXT, out phaseDescription) && phaseDescription != null)
                {
                    phaseDescription.text = phaseItem.Description;
                }
            }

            /// <summary>
            /// The lock container is visible only while start requirements are not met. Inside it,
            /// a phase that meets its time requirement shows the unlock text and hides the main and
            /// time texts; a phase that does not shows "&lt;title&gt; &lt;localized locked
            /// text&gt;" together with the formatted time until unlock.
            /// </summary>
            private void SetLockedContainer()
            {
                GameObject lockContainer;
                if (!Container.TryGetSubElement(elementId, PHASE_LOCKED_CONTAINER, out lockContainer) || lockContainer == null)
                {
                    // Nothing else can be done, can't find the base game object
                    return;
                }
                lockContainer.SetActive(!phaseItem.MeetsStartRequirements);
                
                if (phaseItem.MeetsStartRequirements)
                {
                    // Only need to fill these out if the lock container is visible
                    return;
                }

                // Without StringData the lock container stays visible, but its texts keep whatever
                // the prefab holds.
                StringData stringData = Service.Get<StringData>();
                if (stringData == null)
                {
                    return;
                }

                Text phaseLockedMainText;
                // These lookups ignore the returned bool; the null checks below handle missing
                // elements.
                Container.TryGetSubElement(elementId, PHASE_LOCKED_MAIN_TEXT, out phaseLockedMainText);

                Text phaseLockedTimeText;
                Container.TryGetSubElement(elementId, PHASE_LOCKED_TIME_TEXT, out phaseLockedTimeText);

                Text phaseUnlockText;
                Container.TryGetSubElement(elementId, PHASE_UNLOCK_TEXT, out phaseUnlockText);

                bool willUnlockAtSomePoint = phaseItem.MeetsTimeRequirement;
                if (phaseUnlockText != null)
                {
                    phaseUnlockText.gameObject.SetActive(willUnlockAtSomePoint);
                }                    

                if (!willUnlockAtSomePoint)
                {
                    if (phaseLockedMainText != null)
                    {
                        phaseLockedMainText.text = string.Format("{0} {1}", phaseItem.Title, stringData.GetString(WILL_UNLOCK_IN_STRING_UID));
                        phaseLockedMainText.gameObject.SetActive(true);
                    }
                    if (phaseLockedTimeText != null)
                    {
                        phaseLockedTimeText.text = phaseItem.TimeUntilUnlockFormattedString;
                        phaseLockedTimeText.gameObject.SetActive(true);
                    }
                }
                else
                {
                    if (phaseLockedMainText != null)
                    {
                        phaseLockedMainText.gameObject.SetActive(false);
                    }
                    if (phaseLockedTimeText != null)
                    {
                        phaseLockedTimeText.gameObject.SetActive(false);
                    }
                }
            }

            private void SetCompletedBanner()
            {
                GameObject completeContainer;                    
                if (Container.TryGetSubElement(elementId, PHASE_COMPLETED_CONTAINER, out completeContainer) && completeContainer != null)
                {
                    // Uses >=, so any state ordered at or after Completed also shows the banner.
                    completeContainer.SetActive(phaseItem.CurrentState >= WorldEventPhaseItem.PhaseState.Completed);
                }
            }

            /// <summary>
            /// Fills numbered feature slots in FeaturedContent order, starting at 1: an outfit
            /// takes its icon from the character_icons folder and an entity from the Icons folder,
            /// while an unknown uid or another item type hides its slot, but only for slots 1 and
            /// 2. Without GameData, slots 1 and 2 are hidden. E.g. FeaturedContent [outfitUid,
            /// unknownUid] shows slot 1 and hides slot 2.
            /// </summary>
            private void SetupFeaturedItems()
            {
                GameData gameData = Service.Get<GameData>();
                if (gameData == null)
                {
                    // Hide all of them
                    for (int i = 1; i <= 2; ++i)
                    {
                        HideFeatureContainer(i);
                    }
                    return;
                }

                int featureNumber = 1;
                foreach (string featureUid in phaseItem.FeaturedContent)
                {
                    BaseItem featuredItem;
                    if (gameData.TryGetItem(featureUid, out featuredItem))
                    {
                        if (featuredItem is OutfitItem)
                        {
                            OutfitItem item = featuredItem as OutfitItem;
                            ShowFeatureContainer(featureNumber, item.Title, "UI/Textures/character_icons/" + item.Icon);
                        }
                        else if (featuredItem is EntityItem)
                        {
                            EntityItem item = featuredItem as EntityItem;
                            ShowFeatureContainer(featureNumber, item.Title, "UI/Textures/Icons/" + item.Icon);
                        }
                        else if (featureNumber <= 2)
                        {
                            HideFeatureContainer(featureNumber);
                        }
                    }
                    else if (featureNumber <= 2)
                    {
                        HideFeatureContainer(featureNumber);
                    }
                    // The number advances for every uid, shown or hidden, so a slot number always
                    // matches the uid's position in the list.
                    featureNumber += 1;
                }
            }

            /// <summary>
            /// Container, text and icon are each set independently; a missing part does not stop
            /// the others.
            /// </summary>
            private void ShowFeatureContainer(int featureNumber, string featureText, string featureIconPath)
            {
                GameObject featureItemContainer;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_CONTAINER + featureNumber, out featureItemContainer) && featureItemContainer != null)
                {
                    featureItemContainer.SetActive(true);
                }

                Text featureItemText;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_TEXT_PREFIX + featureNumber, out featureItemText) && featureItemText != null)
                {
                    featureItemText.text = featureText;
                }

                Image featureItemIcon;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_ICON_PREFIX + featureNumber, out featureItemIcon) && featureItemIcon != null)
                {
                    LoadIcon(featureItemIcon, featureIconPath);
                }
            }

            private void HideFeatureContainer(int featureNumber)
            {
                GameObject featureItemContainer;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_CONTAINER + featureNumber, out featureItemContainer) && featureItemContainer != null)
                {
                    featureItemContainer.SetActive(false);
                }
            }

            /// <summary>
            /// The reward container is hidden first and shown again only once the reward resolves
            /// to an outfit or entity; an empty reward, missing GameData, unknown uid or other item
            /// type leaves it hidden.
            /// </summary>
            private void SetFeaturedReward()
            {
                if (!Container.TryGetSubElement(elementId, PHASE_FEATURED_REWARD_CONTAINER, out featuredRewardContainer) || featuredRewardContainer == null)
                {
                    // Nothing else can be done, can't find the base game object
                    return;
                }
                featuredRewardContainer.SetActive(false);


                if (string.IsNullOrEmpty(phaseItem.FeaturedReward))
                {
                    // Nothing else can be done, no featured reward
                    return;
                }

                GameData gameData = Service.Get<GameData>();
                if (gameData == null)
                {
                    return;
                }

                int count;
                string uid;
                GameData.ScalarOperation op;
                // ParseReward splits the reward string into count, uid and operation; only uid is
                // used below.
                GameData.ParseReward(phaseItem.FeaturedReward, out count, out uid, out op);
                
                string iconPath = String.Empty;
                string rewardName = String.Empty;
                string characterIconPath = String.Empty;

                BaseItem item;
                if (gameData.TryGetItem(uid, out item) && item != null)
                {
                    if (item is OutfitItem)
                    {
                        OutfitItem outfit = (OutfitItem)item;
                        rewardName = outfit.Title;
                        iconPath = "UI/Textures/character_icons/" + outfit.Icon;
                    }
                    else if (item is EntityItem)
                    {
                        EntityItem entity = (EntityItem)item;
                        rewardName = entity.Title;
                        iconPath = "UI/Textures/Icons/" + entity.Icon;

                        // For an entity that rewards a character, the character's default outfit
                        // supplies a low-resolution portrait for the extra icon; any missing link
                        // leaves characterIconPath empty.
                        if (!string.IsNullOrEmpty(entity.CharacterReward))
                        {
                            CharacterItem character = gameData.GetItem<CharacterItem>(entity.CharacterReward);
                            if (character != null)
                            {
                                OutfitItem defaultOutfit = gameData.GetItem<OutfitItem>(character.DefaultOutfit);
                                if (defaultOutfit != null && !string.IsNullOrEmpty(defaultOutfit.FullPortrait))
                                {
                                    characterIconPath = "UI/Textures/ui_character/" + defaultOutfit.LowResPortrait;
                                }
                            }
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                
                featuredRewardContainer.SetActive(true);
                
                Image featuredRewardIcon;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_REWARD_ICON, out featuredRewardIcon) && featuredRewardIcon != null)
                {
                    LoadIcon(featuredRewardIcon, iconPath);
                }

                Text featuredRewardText;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_REWARD_TEXT, out featuredRewardText) && featuredRewardText != null)
                {
                    featuredRewardText.text = rewardName;
                }

                Image featuredRewardCharacterIcon;
                if (Container.TryGetSubElement(elementId, PHASE_FEATURED_REWARD_CHARACTER_ICON, out featuredRewardCharacterIcon))
                {
                    // An empty characterIconPath hides the character icon instead of loading an
                    // image.
                    if (string.IsNullOrEmpty(characterIconPath))
                    {
                        featuredRewardCharacterIcon.gameObject.SetActive(false);
                    }
                    else
                    {
                        LoadIcon(featuredRewardCharacterIcon, characterIconPath);
                    }
                }
            }

            private void SetupProgressFields()
            {
                Image progressImage;
                // The XP item icon loads whenever the phase has one, even if the slider is not
                // filled below.
                if (phaseItem.PhaseXpItem != null && Container.TryGetSubElement(elementId, PHASE_PROGRESS_ICON, out progressImage) && progressImage != null)
                {
                    LoadIcon(progressImage, "UI/Textures/Icons/" + phaseItem.PhaseXpItem.Icon);
                }
                // A zero PhaseEndXp returns before the division below, leaving the slider and text
                // as the prefab has them.
                if (phaseItem.PhaseEndXp == 0)
                {
                    return;
                }

                Slider progressSlider;
                if (!Container.TryGetSubElement(elementId, PHASE_PROGRESS_SLIDER, out progressSlider) || progressSlider == null)
                {
                    return;
                }

                PlayerData player = Service.Get<PlayerData>();
                if (player == null)
                {
                    return;
                }

                // Progress is the player's scalar named by PhaseXp; e.g. 30 against a PhaseEndXp
                // of 120 sets the slider to 0.25 and the text to "30/120", and the float cast
                // keeps the division from truncating to 0.
                int progress = player.GetScalar(phaseItem.PhaseXp);
                progressSlider.value = (float)progress / phaseItem.PhaseEndXp;

                Text progressText;
                if (Container.TryGetSubElement(elementId, PHASE_PROGRESS_TEXT, out progressText) && progressText != null)
                {
                    progressText.text = string.Format("{0}/{1}", progress, phaseItem.PhaseEndXp);
                }
            }

            #endregion
            

        }
        #endregion
    }
}
