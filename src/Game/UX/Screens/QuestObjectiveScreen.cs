/*
 * Shows the player's active quests as a scrolling log and, for one selected quest, an objective
 * view with its title, description, quest-giver portrait, quest-chain progress and one row per
 * objective step. OnScreenLoaded looks up the prefab elements and fills the log grid from
 * QuestModule.ActiveQuests, sometimes adding a video-ad row. It then calls UpdateQuestView, which
 * picks the objective view when SelectedQuest is set and the log view otherwise. The two views are
 * switched by writing an integer into an Animator parameter, and that value is cached in
 * viewStateCache so TransitionIn can apply it again. Log rows either close the screen to advance
 * the quest or open its objectives, and objective rows' show-me buttons close the screen and guide
 * the player. A QUEST_STATE_CHANGE handler rebuilds the log while the screen is open; Close
 * removes it and waits for an exit animation before calling the base Close.
 */
using UnityEngine;
using UnityEngine.UI;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System.Collections.Generic;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements.Container;
using Princess.Plugin.MoPub;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using System;
using Princess.Game.UX.Screens.ScreenHelpers;
using Princess.Game.World;
using Princess.Game.Events;
using Princess.Game.BILogging;

namespace Princess.Game.UX.Screens
{
    public class QuestObjectiveScreen : ClosableScreen
    {
        #region private string constants

        private const string PREFAB_PATH = "UI/Prefab/quest/ui_quest";

        /// <summary>
        /// Child element names in the loaded prefab, looked up through GetElement or TryGetElement;
        /// renaming a child in the prefab means changing the matching constant here.
        /// </summary>
        private const string QUEST_TITLE_TEXT = "quest_title";
        private const string QUEST_DESCRIPTION_TEXT = "character_text";
        private const string QUEST_FILLER_TEXT = "character_filler_text";

        private const string QUEST_OBJECTIVE_VIEW = "quest_objective";
        private const string QUEST_LOG_VIEW = "quest_log";

        private const string QUEST_LOG_AD_ITEM_NAME = "log_mopub_quest_item";

        private const string QUEST_BACK_BUTTON = "back_button";

        private const string QUEST_OBJECTIVE_CHARACTER = "character_image";

        /// <summary>
        /// Name of the integer parameter on the ui_quest_container Animator. The three values below
        /// are the only ones this class writes: ShowLogView writes 1, ShowObjectiveView and the
        /// replay callback write 2, and ReplayIntroConversation writes 0 to leave the objective
        /// view before a replay.
        /// </summary>
        private const string QUEST_OBJECTIVE_ANIMATOR_STATE = "viewState";
        private const int UNINITIALIZED_VIEW_STATE = 0;
        private const int LOG_VIEW_STATE = 1;
        private const int OBJECTIVE_VIEW_STATE = 2;

        private const string QUEST_OBJECTIVE_GRID = "quest_grid";
        private const string QUEST_OBJECTIVE_GRID_TEMPLATE = "quest_template";
        private const string LOG_QUEST_BADGE_BG = "log_quest_badge_bg";

        private const string QUEST_OBJECTIVE_EVENT_CONTAINER = "quest_objective_event_container";

        private const string QUEST_CHAIN_CONTAINER = "objective_quest_chain_container";

        private const string QUEST_LOG_GRID = "log_grid";
        private const string QUEST_LOG_TEMPLATE = "log_template";

        private const string REPLAY_BUTTON = "replay_button";
        private const string REPLAY_ENABLED = "replay_enable";
        private const string REPLAY_DISABLED = "replay_disabled";

        private const string ANIMATION_CONTROLLER_OBJECT = "ui_quest_container";
        private const string ANIMATION_LOG_SHOW = "questLogShow";
        private const string ANIMATION_LOG_HIDE = "questLogHide";
        private const string ANIMATION_OBJECTIVE_SHOW = "questObjectiveShow";
        private const string ANIMATION_OBJECTIVE_HIDE = "questObjectiveHide";
        #endregion

        /// <summary>
        /// Item grid for the log view, assigned in LoadLogGrid and refilled by LoadLogGridItems on
        /// load and whenever a quest becomes available.
        /// </summary>
        private ItemContainer questLogItemGrid;
        /// <summary>
        /// Item grid for the objective view, assigned in LoadObjectiveGrid and refilled by
        /// LoadObjectiveGridItems each time ShowObjectiveView completes its try block.
        /// </summary>
        private ItemContainer questObjectiveItemGrid;
        /// <summary>
        /// Replaced on every UpdateObjectiveQuestChain call; null whenever the selected quest has
        /// no quest chain.
        /// </summary>
        private QuestChainProgress<QuestObjectiveScreen> objectiveChainProgress;

        private Animator viewControlAnimator;

        /// <summary>
        /// Last state passed to SetViewControlAnimatorViewState. It is stored even while
        /// viewControlAnimator is still null, so a state chosen before the animator is fetched is
        /// not lost; TransitionIn writes it back to the animator.
        /// </summary>
        public int viewStateCache = 0;

        /// <summary>
        /// UIAnimationHelper found on the animation controller object; ReplayIntroConversation sets
        /// its exitAnimationCallback.
        /// </summary>
        private UIAnimationHelper helperBehaviour = null;
        /// <summary>
        /// Handle returned by GameEvents.AddEventHandler in OnScreenLoaded. Zero means no handler
        /// is registered; Close resets it to zero after removal, so repeated Close calls remove the
        /// handler only once.
        /// </summary>
        private int listenerQuestStateChange;

        #region UI Elements
        private Button replayButton;
        private Button backButton;
        private Image replayEnabled;
        private Image replayDisabled;
        private Text questTitleText;
        private Text questDescText;
        private Text questFillerDescText;
        private Image questObjectiveCharacter;
        private GameObject questObjectiveViewEventContainer;
        private GameObject questChainContainer;

        #endregion

        #region private member data
        /// <summary>
        /// Quest shown in the objective view; when null, UpdateQuestView shows the log view
        /// instead.
        /// </summary>
        private QuestItem.Instance selectedQuest;
        #endregion

        #region setters and accessors
        /// <summary>
        /// The optional quest is stored through the property setter. At construction replayButton
        /// is still null, so only the field is set; the screen opens in objective view once
        /// OnScreenLoaded calls UpdateQuestView.
        /// </summary>
        public QuestObjectiveScreen(QuestItem.Instance selectedQuest = null)
            : base(PREFAB_PATH, true)
        {
            SelectedQuest = selectedQuest;
        }

        public QuestItem.Instance SelectedQuest
        {
            get { return selectedQuest; }
            set
            {
                selectedQuest = value;
                // replayButton is only assigned in OnScreenLoaded, so before loading this step is
                // skipped; ShowObjectiveView sets the button's visibility again later.
                if (replayButton != null)
                {
                    replayButton.gameObject.SetActive(selectedQuest.HasStartConversation());
                }
            }
        }

        protected override DepthLayer Layer { get { return DepthLayer.WINDOW; } }

        public override string ScreenTypeName { get { return "QuestObjectiveScreen"; } }

        public override ScreenQueueOrder ScreenQueueOrder { get { return ScreenQueueOrder.QUEST_OBJECTIVE_SCREEN; } }

        protected override bool RenderWorld { get { return false; } }
        #endregion

        #region Screen Lifecycle
        /// <summary>
        /// Order matters: both grids and every button, text and animator reference are fetched
        /// before UpdateQuestView. ShowObjectiveView returns early when the animator, title or
        /// description is missing, and ShowLogView touches replayButton and backButton directly.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            HideWaitingOnServerIndicator();

            // setup log grid elements
            LoadLogGrid();
            // Fills the log immediately so it is ready whether the screen opens on the log or on a
            // quest's objectives.
            LoadLogGridItems();

            // setup info view
            LoadObjectiveGrid();

            backButton = this.GetElement<Button>(QUEST_BACK_BUTTON);
            // Back returns from the objective view to the log. The log grid is refitted because
            // its contents may have been rebuilt by the quest-state handler while the objective
            // view was showing.
            backButton.onClick.AddListener(() =>
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
                ShowLogView();
                questLogItemGrid.FitContents(true);
            });

            replayButton = this.GetElement<Button>(REPLAY_BUTTON);
            replayButton.onClick.AddListener(ReplayIntroConversation);
            replayEnabled = this.GetElement<Image>(REPLAY_ENABLED);
            replayDisabled = this.GetElement<Image>(REPLAY_DISABLED);

            // These elements are optional in the prefab. ShowObjectiveView null-checks each of
            // them; it gives up entirely when the title or description is missing and skips the
            // filler, chain and event parts individually.
            this.TryGetElement(QUEST_TITLE_TEXT, out questTitleText);
            this.TryGetElement(QUEST_DESCRIPTION_TEXT, out questDescText);
            this.TryGetElement(QUEST_FILLER_TEXT, out questFillerDescText);
            this.TryGetElement(QUEST_CHAIN_CONTAINER, out questChainContainer);
            this.TryGetElement(QUEST_OBJECTIVE_EVENT_CONTAINER, out questObjectiveViewEventContainer);
            // Required element; SetQuestObjectiveCharacter logs an error for the quest and leaves
            // the portrait alone if it is null.
            questObjectiveCharacter = this.GetElement<Image>(QUEST_OBJECTIVE_CHARACTER);

            GameObject animationController = GetElement(ANIMATION_CONTROLLER_OBJECT);
            viewControlAnimator = animationController.GetComponent<Animator>();
            helperBehaviour = animationController.GetComponent<UIAnimationHelper>();

            // Chooses the initial view only after every element above is in place; see
            // UpdateQuestView.
            UpdateQuestView();

            WillPlayCloseButtonClick = true;            

            // ref to quests at the time of the callback don't exist for this screen. we need to update quest log with new questInstances
            listenerQuestStateChange = Service.Get<GameEvents>().AddEventHandler(GameEventType.QUEST_STATE_CHANGE, args =>
            {
                if (args != null && args.Length >= 2)
                {
                    // args[1] is unboxed as an int before conversion to QuestState, so the event
                    // has to carry the state as a boxed integer.
                    QuestItem.QuestState currentState = (QuestItem.QuestState)(int)args[1];
                    if(currentState == QuestItem.QuestState.Available)
                    {
                        Log.Info("New quest available, rebuilding QuestObjectiveScreen");
                        LoadLogGridItems();
                    }
                }
            });
        }
        #endregion

        /// <summary>
        /// Passing a quest replaces the selection; passing null keeps the current one. Before the
        /// screen is loaded only the selection is stored, and OnScreenLoaded calls this again
        /// later. For example, UpdateQuestView(q) on a loaded screen sets SelectedQuest to q and
        /// then shows q's objectives.
        /// </summary>
        public void UpdateQuestView(QuestItem.Instance targetQuest = null)
        {
            if (targetQuest != null)
            {
                SelectedQuest = targetQuest;
            }

            if (!IsLoaded)
            {
                return;
            }

            if (SelectedQuest != null)
            {                
                ShowObjectiveView();
            }
            else
            {
                ShowLogView();
            }
        }

        #region View helpers

        /// <summary>
        /// Plays an Animator state by name directly, without going through the viewState parameter.
        /// </summary>
        void PlayViewControlAnimation(string animation)
        {
            viewControlAnimator.Play(animation);
        }

        /// <summary>
        /// Sets the animation state node on the animator.
        /// </summary>
        /// <param name="state">0: Uninitialized, 1: Log View, 2: Objective View</param>
        public void SetViewControlAnimatorViewState(int state)
        {
            // Cached first, so the value survives even when the animator has not been fetched yet.
            viewStateCache = state;
            if (viewControlAnimator != null)
            {
                viewControlAnimator.SetInteger(QUEST_OBJECTIVE_ANIMATOR_STATE, state);
            }
        }


        public void ShowObjectiveView()
        {
            // The objective view needs both a loaded screen and a selected quest; otherwise
            // nothing changes.
            if (!IsLoaded || SelectedQuest == null)
            {
                return;
            }

            if (viewControlAnimator == null ||
               questTitleText == null ||
               questDescText == null)
            {
                return;
            }

            // State 2 switches the animator to the objective view before its texts are filled.
            SetViewControlAnimatorViewState(OBJECTIVE_VIEW_STATE);

            if (questTitleText != null)
            {
                questTitleText.text = SelectedQuest.Item.QuestTitle;
            }

            if (questDescText != null)
            {
                // The quest's Description goes to exactly one of two text elements. A quest with a
                // start conversation shows it in questDescText and clears the filler text; a quest
                // without one shows it in questFillerDescText and clears questDescText.
                questDescText.gameObject.SetActive(SelectedQuest.HasStartConversation());

                // Set empty string if quest needs start conversation
                questDescText.text = SelectedQuest.HasStartConversation() ? SelectedQuest.Item.Description : string.Empty;
            }

            if (questFillerDescText != null)
            {
                questFillerDescText.gameObject.SetActive(!SelectedQuest.HasStartConversation());

                // Set empty string if quest includes description
                questFillerDescText.text = !SelectedQuest.HasStartConversation() ? SelectedQuest.Item.Description : string.Empty;
            }

            if(questObjectiveViewEventContainer != null)
            {
                // The event decoration is shown only for event quests.
                questObjectiveViewEventContainer.SetActive(SelectedQuest.Item.IsEventItem);
            }

            SetQuestObjectiveCharacter();

            ShowWaitingOnServerIndicator();
            // Marks the selected quest as viewed, with no callback, while the waiting indicator is
            // up.
            SelectedQuest.Viewed(null);

            // If after Viewed the screen is no longer loaded or has no selection, this returns
            // with the waiting indicator still showing and the buttons, chain and grid left as
            // they were.
            if (!IsLoaded || SelectedQuest == null)
            {
                return;
            }
            HideWaitingOnServerIndicator();

            // The steps run in order. A NullReferenceException in any of them is swallowed and
            // skips the remaining ones; for example, a null replayEnabled leaves the chain and
            // objective grid unrefreshed.
            try
            {
                // Re-enables both buttons, which ShowLogView disables while the log is showing.
                replayButton.interactable = true;
                backButton.interactable = true;
                replayEnabled.gameObject.SetActive(SelectedQuest.HasStartConversation());
                replayDisabled.gameObject.SetActive(!SelectedQuest.HasStartConversation());

                // The replay button is shown only when there is a start conversation to replay.
                // The enabled and disabled images above follow the same test.
                replayButton.gameObject.SetActive(SelectedQuest.HasStartConversation());

                UpdateObjectiveQuestChain();

                LoadObjectiveGridItems();
                GetTutorialObjective();
            }
            catch (NullReferenceException)
            {
                // just catch the error and move on. ofentimes concurrency issues
                // causes these objects to be null. don't return
            }            
        }

        /// <summary>
        /// Builds a fresh QuestChainProgress with the "objective_" prefix, this screen and LoadIcon
        /// as its icon loader whenever the selected quest has a chain. Otherwise it drops the old
        /// one and hides the chain container if the prefab has it. It reads the selectedQuest
        /// field, so it requires a non-null selection.
        /// </summary>
        private void UpdateObjectiveQuestChain()
        {
            if (selectedQuest.Item.HasQuestChain)
            {
                objectiveChainProgress = new QuestChainProgress<QuestObjectiveScreen>("objective_", this, selectedQuest.Item, LoadIcon);
            }
            else
            {
                objectiveChainProgress = null;

                if (questChainContainer != null)
                {
                    questChainContainer.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Writes state 1 and disables replay and back, which do nothing useful on the log. This
        /// requires both buttons to have been fetched in OnScreenLoaded.
        /// </summary>
        public void ShowLogView()
        {
            SetViewControlAnimatorViewState(LOG_VIEW_STATE);

            replayButton.interactable = false;
            backButton.interactable = false;
        }

        /// <summary>
        /// Returns the quest-giver outfit's small Icon name, or an empty string when the quest has
        /// no giver outfit or the outfit's Icon is empty. The result is passed into log and
        /// objective rows.
        /// </summary>
        private string GetCharacterIcon(QuestItem.Instance currentQuest)
        {
            string characterIcon = string.Empty;

            if (!string.IsNullOrEmpty(currentQuest.Item.QuestGiverOutfit))
            {
                OutfitItem outfit = Service.Get<GameData>().GetItem<OutfitItem>(currentQuest.Item.QuestGiverOutfit);
                if (!string.IsNullOrEmpty(outfit.Icon))
                {
                    characterIcon = outfit.Icon;
                }
            }

            return characterIcon;
        }


        /// <summary>
        /// Sets the objective view's large portrait. The check uses the outfit's Icon, but the path
        /// loaded uses its FullPortrait under dialogue_character, so an outfit with an empty Icon
        /// hides the portrait even if it has a FullPortrait.
        /// </summary>
        private void SetQuestObjectiveCharacter()
        {
            if (questObjectiveCharacter == null)
            {
                Log.Error("questObjectiveCharacter is null for quest {0}", SelectedQuest.Item.Uid);
                return;
            }

            // hide character image if needed (determined by data)
            if (string.IsNullOrEmpty(SelectedQuest.Item.QuestGiverOutfit))
            {
                questObjectiveCharacter.gameObject.SetActive(false);
                return;
            }

            OutfitItem itemOutfit = Service.Get<GameData>().GetItem<OutfitItem>(SelectedQuest.Item.QuestGiverOutfit);
            if (itemOutfit == null || string.IsNullOrEmpty(itemOutfit.Icon))
            {
                questObjectiveCharacter.gameObject.SetActive(false);
                return;
            }

            LoadIcon(questObjectiveCharacter, "UI/Textures/dialogue_character/" + itemOutfit.FullPortrait, true);
        }
        #endregion

        #region classes and functions for log grid items

        /// <summary>
        /// This assigns the field directly, bypassing the SelectedQuest setter; replay visibility
        /// is refreshed later by ShowObjectiveView. A completed quest, or one whose step instances
        /// are all done, closes the screen and advances afterwards. Otherwise AdvanceQuest is
        /// always called, and only if it returns true is HasStartConversation checked. If both are
        /// true the screen closes, and in every other case the quest's objectives are shown.
        /// </summary>
        private void QuestLogItemTapped(QuestItem.Instance selectedQuest)
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - QuestLogItemTapped");
            this.selectedQuest = selectedQuest;
            if (this.selectedQuest.Complete || this.selectedQuest.AreStepInstancesCompleted)
            {
                // RUN EARLY COMPLETE LOGIC.
                CloseScreenAndAdvanceQuest(this.selectedQuest);
            }
            else if (this.selectedQuest.AdvanceQuest() && this.selectedQuest.HasStartConversation())
            {
                // Close the Quest Objective Screen and surface the Dialogue handled by QuestModule
                Close();
            }
            else
            {
                UpdateQuestView();
            }
        }

        /// <summary>
        /// AdvanceQuest is not called here but in the OnModalResult handler, so it runs only when
        /// this screen raises that event. Because Close may first wait for the exit animation, the
        /// advance comes after the screen starts closing. The parameter shadows the selectedQuest
        /// field.
        /// </summary>
        private void CloseScreenAndAdvanceQuest(QuestItem.Instance selectedQuest)
        {
            OnModalResult += (result, cookie) =>
            {
                selectedQuest.AdvanceQuest();
            };
            Close();
        }

  
        /// <summary>
        /// Called once from OnScreenLoaded. Start is called on the container before Clear, and
        /// LoadLogGridItems relies on questLogItemGrid being assigned here.
        /// </summary>
        private void LoadLogGrid()
        {
            questLogItemGrid = this.GetElement<ItemContainer>(QUEST_LOG_GRID);
            questLogItemGrid.Start();
            questLogItemGrid.Clear();
        }

        /// <summary>
        /// Rebuilds the log from scratch: clear, an optional ad row, then one row per active quest,
        /// then a refit. If there is no GamePlayer it returns without refitting. If the player has
        /// no QuestModule it refits the now empty grid and returns.
        /// </summary>
        private void LoadLogGridItems()
        {
            questLogItemGrid.Clear();

            GamePlayer player = Service.Get<GamePlayer>();
            if (player == null)
            {
                return;
            }

            QuestModule questModule = player.GetModule<QuestModule>();
            if (questModule == null)
            {
                questLogItemGrid.FitContents(true);
                return;
            }

            List<QuestItem.Instance> questsToDisplay = new List<QuestItem.Instance>();

            AdManager adManager = Service.Get<AdManager>();
            // The ad row is considered only when an AdManager exists, the player is eligible with
            // video views remaining, the quest-ads type is active and the QuestCarousel unit is
            // active.
            if (adManager != null && adManager.EligibleForVideoAds && adManager.HasVideoAdViewsRemaining && 
                adManager.AdTypeActive("MOPUB_SHOW_QUEST_ADS") && adManager.IsVideoAdUnitActive(adManager.CreateAdUnitName("QuestCarousel")))
            {
                // The ad row is added only once the unit has already been requested. On the first
                // pass the unit is only requested, so the row can appear on a later rebuild, such
                // as the next time a quest becomes available.
                if (adManager.HasVideoAdUnitBeenRequested(adManager.CreateAdUnitName("QuestCarousel")))
                {
                    UXQuestLogAdItem ad = new UXQuestLogAdItem(QUEST_LOG_AD_ITEM_NAME, questLogItemGrid, this);
                    questLogItemGrid.AddItem(ad, false);
                }
                else
                {
                    adManager.RequestVideoAd(adManager.CreateAdUnitName("QuestCarousel"));
                }
            }

            // Rows are built from a copy of the ActiveQuests values; each row gets the quest's Uid
            // and its giver's small icon.
            foreach (QuestItem.Instance quest in questModule.ActiveQuests.Values)
            {
                questsToDisplay.Add(quest);
            }
            
            foreach (QuestItem.Instance quest in questsToDisplay)
            {
                string charIcon = GetCharacterIcon(quest);
                UXQuestLogItem logItem = new UXQuestLogItem(quest, questLogItemGrid, this, quest.Item.Uid, charIcon);
                questLogItemGrid.AddItem(logItem, false);
            }

            questLogItemGrid.FitContents(true);
        }

        #endregion

        #region classes and functions for objective grid items

        /// <summary>
        /// Called once from OnScreenLoaded; LoadObjectiveGridItems needs questObjectiveItemGrid
        /// assigned here.
        /// </summary>
        private void LoadObjectiveGrid()
        {
            questObjectiveItemGrid = this.GetElement<ItemContainer>(QUEST_OBJECTIVE_GRID);
            questObjectiveItemGrid.Start();
            questObjectiveItemGrid.Clear();
        }

        /// <summary>
        /// Requires a non-null SelectedQuest. It rebuilds one UXQuestObjectiveItem per step, each
        /// carrying the quest's Uid for analytics and the giver icon, which is recomputed for every
        /// step but is the same for all of them.
        /// </summary>
        public void LoadObjectiveGridItems()
        {
            questObjectiveItemGrid.Clear();

            foreach (QuestObjectiveItem.Instance objective in SelectedQuest.Steps)
            {
                string charIcon = GetCharacterIcon(SelectedQuest);
                UXQuestObjectiveItem item = new UXQuestObjectiveItem(objective, questObjectiveItemGrid, this, charIcon, SelectedQuest.Item.Uid);
                questObjectiveItemGrid.AddItem(item, false);
            }
            
            questObjectiveItemGrid.FitContents(false);
        }

        /// <summary>
        /// Only acts when the selected quest has a start conversation. The exit callback is
        /// assigned before the state changes to 0, which takes the animator out of the objective
        /// view; ReplayConversationAnimationCallback then hides the screen and replays.
        /// </summary>
        private void ReplayIntroConversation()
        {
            Service.Get<AudioManager>().PlaySound("UI/Button", "#11 Button Click - ReplayIntroConversation");
            if (SelectedQuest != null && SelectedQuest.HasStartConversation())
            {
                helperBehaviour.exitAnimationCallback = ReplayConversationAnimationCallback;
                SetViewControlAnimatorViewState(UNINITIALIZED_VIEW_STATE);
            }
        }

        /// <summary>
        /// Hides the whole screen while the start conversation replays. When the replay's
        /// completion callback runs, it shows the screen again, rebuilds the quest chain and writes
        /// state 2; the objective grid and texts are not rebuilt.
        /// </summary>
        private void ReplayConversationAnimationCallback()
        {
            Visible = false;
            SelectedQuest.ReplayStartConversation(() =>
            {
                Visible = true;
                UpdateObjectiveQuestChain();
                SetViewControlAnimatorViewState(OBJECTIVE_VIEW_STATE);
            });
        }
        #endregion

        #region transition and close overrides
        /// <summary>
        /// Writes the cached state back to the animator before the base transition, so a view
        /// chosen while the animator was missing, or before the screen was hidden, takes effect as
        /// the screen comes in.
        /// </summary>
        public override void TransitionIn()
        {
            SetViewControlAnimatorViewState(viewStateCache);
            base.TransitionIn();
        }

        public override void Close(object modalResult = null)
        {
            // Unregisters the quest-state handler first, so it cannot rebuild the log during or
            // after the exit animation.
            if (listenerQuestStateChange != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.QUEST_STATE_CHANGE, listenerQuestStateChange);
                listenerQuestStateChange = 0;
            }

            // skipIntroAndOutroAnimations is inherited from the base screen; when set, the screen
            // closes at once and the HUD step below is skipped.
            if (skipIntroAndOutroAnimations)
            {
                base.Close(modalResult);
                return;
            }

            // if the log is showing, this is where we play the log animation. 
            int viewState = viewControlAnimator.GetInteger(QUEST_OBJECTIVE_ANIMATOR_STATE);
            // The live Animator parameter is read, not viewStateCache. State 1 picks
            // "exitQuestLogHide"; states 0 and 2 both pick "exitQuestObjectiveHide".
            string exitAnimation = viewState == LOG_VIEW_STATE ? "exitQuestLogHide" : "exitQuestObjectiveHide";

            // Delays the real close by the chosen clip's length. If no CharacterDialogScreen is
            // open by then, the HUD is shown again; base.Close is called in either case.
            Service.Get<GameEvents>().StartTimedEvent(Utilities.GetAnimationClipLength(viewControlAnimator, exitAnimation), () =>
            {
                // show cancel dialogue after screens have faded.
                CharacterDialogScreen characterDialog = Service.Get<ScreenManager>().GetScreen<CharacterDialogScreen>();
                if (characterDialog == null)
                {
                    HUD hud = Service.Get<ScreenManager>().GetScreen<HUD>();
                    if (hud != null)
                    {
                        hud.ShowHud();
                    }
                }
                base.Close(modalResult);
            });
        }
        #endregion

        #region classes for ux item grid
        /// <summary>
        /// Log-grid row offering a rewarded video instead of a quest; LoadLogGridItems adds it only
        /// when the ad conditions hold.
        /// </summary>
        public class UXQuestLogAdItem : ContainerItem<QuestObjectiveScreen>
        {
            #region private functions

            private const string QUEST_LOG_PROGRESS_VIEW = "log_progress_view";
            private const string QUEST_LOG_CHARACTER = "log_character";

            private const string QUEST_LOG_MOPUB_ICON = "log_mopub_icon";
            private const string QUEST_LOG_MOPUB_WATCH_BUTTON = "select_button";

            private const string QUEST_LOG_MOPUB_VIEW = "log_mopub_view";
            private const string QUEST_LOG_MOPUB_VIEW_TEXT = "view_text";
            private const string QUEST_LOG_MOPUB_VIEW_UID = "ui_movie_watch_button_text";

            private const string QUEST_LOG_MOPUB_TEXT = "log_title";
            private const string QUEST_LOG_MOPUB_TITLE_UID = "ui_mopub_watch_title_text";

            private const string QUEST_LOG_MOPUB_LIMITED_TEXT = "log_mopub_limited_text";
            private const string QUEST_LOG_MOPUB_LIMITED_UID = "str_ui_quest_mopub_desc";

            public UXQuestLogAdItem(string name, ItemContainer uxItemGrid, QuestObjectiveScreen screen)
                : base(name, uxItemGrid, screen)
            {
            }

            /// <summary>
            /// Reuses the quest-row layout: it hides the normal progress view and shows the ad
            /// view, icons and localized texts. If the watch button is missing it warns and
            /// returns, so the analytics event and the badge are skipped. The analytics event is
            /// sent on every build of this row.
            /// </summary>
            protected override void BuildMainElements()
            {
                // hide default progress indicator and show the icon coutdown.
                GameObject progressView;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_PROGRESS_VIEW, out progressView))
                {
                    progressView.gameObject.SetActive(false);
                }

                GameObject mopubProgressView;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_VIEW, out mopubProgressView))
                {
                    mopubProgressView.gameObject.SetActive(true);
                }

                SetIcons();
                SetStrings();
                Button mopubButton;
                if (!Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_WATCH_BUTTON, out mopubButton))
                {
                    Log.Warning("Unable to find MoPub Ad button {0}", QUEST_LOG_MOPUB_WATCH_BUTTON);
                    return;
                }

                BI biLog = Service.Get<BI>();
                biLog.SendMoPubAdAction("rewarded_video", "quest_carousel", "trigger_achieved");

                // A tap shows the QuestCarousel video ad screen and then closes the quest screen;
                // with no AdManager it only logs an error and the screen stays open.
                AddListener(mopubButton.onClick, () =>
                                {
                                    AdManager adManager = Service.Get<AdManager>();

                                    if (adManager == null)
                                    {
                                        Log.Error("No ad manager found.");
                                        return;
                                    }

                                    adManager.ShowVideoAdScreen("QuestCarousel");
                                    screen.Close();
                                });

                BuildBadgeElements();
            }

            /// <summary>
            /// If the ad icon element is missing this returns early, leaving the character image as
            /// it was.
            /// </summary>
            private void SetIcons()
            {
                Image questLogMopubIcon;
                if (!Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_ICON, out questLogMopubIcon))
                {
                    Log.Warning("Unable to find MoPub Ad reel icon {0}", QUEST_LOG_MOPUB_ICON);
                    return;
                }

                Image characterImage;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_CHARACTER, out characterImage))
                {
                    characterImage.gameObject.SetActive(false);
                }

                questLogMopubIcon.gameObject.SetActive(true);
            }

            /// <summary>
            /// Each text is optional; a missing StringData leaves all three texts unchanged.
            /// </summary>
            private void SetStrings()
            {
                StringData stringData = Service.Get<StringData>();
                if (stringData == null)
                {
                    return;
                }

                Text title;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_TEXT, out title))
                {
                    title.text = stringData.GetString(QUEST_LOG_MOPUB_TITLE_UID);
                }

                Text view;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_VIEW_TEXT, out view))
                {
                    view.text = stringData.GetString(QUEST_LOG_MOPUB_VIEW_UID);
                }

                Text limit;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_LIMITED_TEXT, out limit))
                {
                    limit.text = stringData.GetString(QUEST_LOG_MOPUB_LIMITED_UID);
                }
            }

            /// <summary>
            /// The badge background is always shown for the ad row.
            /// </summary>
            private void BuildBadgeElements()
            {
                Image badgeBackground;
                if (!Container.TryGetSubElement(elementId, LOG_QUEST_BADGE_BG, out badgeBackground))
                {
                    Log.Warning("QuestObjectiveScreen {0} is missing! for {1} ", LOG_QUEST_BADGE_BG, elementId);
                    return;
                }

                badgeBackground.gameObject.SetActive(true);
            }

            /// <summary>
            /// Always reports this row as less than any other item. Together with
            /// UXQuestLogItem.CompareTo returning 1 against any non-quest row, both directions of
            /// the comparison agree that the ad row comes first in any ordering based on CompareTo.
            /// </summary>
            public override int CompareTo(IContainerItem other)
            {
                return -1;
            }
            #endregion
        }

        /// <summary>
        /// One log row per active quest: title, giver icon, status icon, up to three objective
        /// progress slots, badge, quest-chain progress and event backgrounds.
        /// </summary>
        public class UXQuestLogItem : ContainerItem<QuestObjectiveScreen>
        {
            #region private functions

            private const string QUEST_LOG_PROGRESS_VIEW = "log_progress_view";
            private const string QUEST_LOG_MOPUB_VIEW = "log_mopub_view";
            private const string QUEST_LOG_MOPUB_ICON = "log_mopub_icon";
            private const string QUEST_LOG_EVENT_CONTAINER = "log_event_bg";
            private const string QUEST_LOG_EVENT_ICON = "log_event_icon";
            private const string QUEST_LOG_ITEM_PREFIX = "quest_log_item_";
            private const string QUEST_LOG_ITEM_TITLE = "log_title";
            private const string QUEST_LOG_ITEM_CHARACTER = "log_character";
            private const string QUEST_LOG_ITEM_SELECT_BUTTON = "select_button";
            private const string QUEST_LOG_ITEM_STATUS_ICON = "log_status_icon";
            private const string QUEST_LOG_ANIMATOR_CONTAINER = "log_container";
            private const string QUEST_LOG_ITEM_IP_ICON = "log_progress_ip_icon";
            private const string QUEST_LOG_VIEW_TEXT = "view_text";

            private const string LOG_CHARACTER_BG = "log_character_bg";
            private const string LOG_PROGRESS_TITLE_BG = "log_progress_title_bg";
            private const string EVENT_CHARACTER_BG = "log_character_event_bg";
            private const string EVENT_PROGRESS_TITLE_BG = "log_progress_title_event_bg";

            private const string QUEST_CHAIN_CONTAINER = "log_quest_chain_container";

            // progress
            private const string LOG_PROGRESS_ICON1 = "log_progress1_icon";
            private const string LOG_PROGRESS_INDICATOR1 = "log_progress1_indicator";
            private const string LOG_PROGRESS_CONTAINER1 = "log_progress_bg1";
            private const string LOG_AMOUNT_TEXT1 = "log_progress_text1";

            private const string LOG_PROGRESS_ICON2 = "log_progress2_icon";
            private const string LOG_PROGRESS_INDICATOR2 = "log_progress2_indicator";
            private const string LOG_PROGRESS_CONTAINER2 = "log_progress_bg2";
            private const string LOG_AMOUNT_TEXT2 = "log_progress_text2";

            private const string LOG_PROGRESS_ICON3 = "log_progress3_icon";
            private const string LOG_PROGRESS_INDICATOR3 = "log_progress3_indicator";
            private const string LOG_PROGRESS_CONTAINER3 = "log_progress_bg3";
            private const string LOG_AMOUNT_TEXT3 = "log_progress_text3";

            // status icons
            const string CHECK_MARK_ICON_STRING = "resc_check";
            const string EXCLAMATION_MARK_ICON_STRING = "resc_exclamation";

            const string NEW_TEXT_UID = "quest_objective_screen_new";
            const string COMPLETE_TEXT_UID = "quest_objective_screen_complete";
            const string UPDATE_TEXT_UID = "quest_objective_screen_update";
            private const string QUEST_LOG_VIEW_UID = "str_ui_quest_log_view";
            private const string QUEST_LOG_COMPLETE_UID = "str_ui_quest_log_complete";

            QuestItem.Instance item;

            private string characterIcon;
            private QuestChainProgress<QuestObjectiveScreen> questChainProgress;

            /// <summary>
            /// The element name is QUEST_LOG_ITEM_PREFIX followed by the quest Uid; the Uid is also
            /// passed to the base separately.
            /// </summary>
            public UXQuestLogItem(QuestItem.Instance item, ItemContainer uxItemGrid, QuestObjectiveScreen screen, string itemUid, string characterIcon = "")
                : base(QUEST_LOG_ITEM_PREFIX + itemUid, itemUid, uxItemGrid, screen)
            {
                this.item = item;
                this.characterIcon = characterIcon;
            }

            /// <summary>
            /// Sub-elements fetched with GetSubElement, such as the animator container, title and
            /// select button, are required by this row; the ones fetched with TryGetSubElement may
            /// be absent from the prefab.
            /// </summary>
            protected override void BuildMainElements()
            {
                // hide ad block and initialized ad-view children if a regular quest item.
                GameObject mopubProgressView;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_VIEW, out mopubProgressView))
                {
                    mopubProgressView.gameObject.SetActive(false);
                }

                // show default progress indicator.
                GameObject progressView;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_PROGRESS_VIEW, out progressView))
                {
                    progressView.gameObject.SetActive(true);
                }

                // setup character image
                SetIcons();

                // set a group icon on a child called log_progress_ip_icon if one exists.
                SetContentGroupIcon(QUEST_LOG_ITEM_IP_ICON);

               
                GameObject animatorContainer = Container.GetSubElement(elementId, QUEST_LOG_ANIMATOR_CONTAINER);
                Animator animator = animatorContainer.GetComponent<Animator>();

                // set title text
                Text titleText = Container.GetSubElement<Text>(elementId, QUEST_LOG_ITEM_TITLE);
                titleText.text = item.Item.QuestTitle;

                // set default text to log view
                Text questLogViewText;
                StringData stringData = Service.Get<StringData>();
                if (Container.TryGetSubElement(elementId, QUEST_LOG_VIEW_TEXT, out questLogViewText) && stringData != null)
                {
                    // The button caption reads as complete for finished quests and as view
                    // otherwise.
                    if (item.Complete)
                    {
                        questLogViewText.text = stringData.GetString(QUEST_LOG_COMPLETE_UID);
                    }
                    else
                    {
                        questLogViewText.text = stringData.GetString(QUEST_LOG_VIEW_UID);
                    }
                }                             

                // wire up button
                Button button = Container.GetSubElement<Button>(elementId, QUEST_LOG_ITEM_SELECT_BUTTON);
                // A tap marks the screen's tutorial segment complete and updates the tutorial
                // before handing the quest to QuestLogItemTapped, which may close the screen.
                AddListener(button.onClick, () =>
                {
                    screen.tutorialSegmentCompleted = true;
                    screen.UpdateTutorial();
                    screen.QuestLogItemTapped(item);
                });

                BuildStatusElements();
                BuildObjectiveProgressElements();
                BuildBadgeElements();

                SetupQuestChainProgress();


                SetEventBgImages();
            }

            /// <summary>
            /// Hides the ad icon and shows the event frame and icon only for active event quests.
            /// The character image uses the outfit's small Icon from character_icons; it is hidden
            /// when there is no giver outfit, the outfit is not found, or its Icon is empty.
            /// </summary>
            private void SetIcons()
            {
                Image questLogMopubIcon;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_MOPUB_ICON, out questLogMopubIcon))
                {
                    questLogMopubIcon.gameObject.SetActive(false);
                }

                SetGameObjectState(QUEST_LOG_EVENT_CONTAINER, item.Item.IsActiveEventItem);

                Image questLogEventIcon;
                if (Container.TryGetSubElement(elementId, QUEST_LOG_EVENT_ICON, out questLogEventIcon))
                {
                    questLogEventIcon.gameObject.SetActive(item.Item.IsActiveEventItem);
                }

                Image image = Container.GetSubElement<Image>(elementId, QUEST_LOG_ITEM_CHARACTER);

                if (string.IsNullOrEmpty(item.Item.QuestGiverOutfit))
                {
                    image.gameObject.SetActive(false);
                    return;
                }

                OutfitItem itemOutfit = Service.Get<GameData>().GetItem<OutfitItem>(item.Item.QuestGiverOutfit);
                if (itemOutfit == null || string.IsNullOrEmpty(itemOutfit.Icon))
                {
                    image.gameObject.SetActive(false);
                    return;
                }

                LoadIcon(image, "UI/Textures/character_icons/" + itemOutfit.Icon);
            }

            /// <summary>
            /// Swaps between the normal and event backgrounds by IsEventItem, not IsActiveEventItem
            /// as SetIcons uses. For an event quest both event backgrounds are on and both normal
            /// ones off, and the reverse for any other quest.
            /// </summary>
            private void SetEventBgImages()
            {
                GameObject bgElement;

                if(Container.TryGetSubElement(elementId, LOG_CHARACTER_BG, out bgElement))
                {
                    bgElement.SetActive(!item.Item.IsEventItem);
                }

                if (Container.TryGetSubElement(elementId, LOG_PROGRESS_TITLE_BG, out bgElement))
                {
                    bgElement.SetActive(!item.Item.IsEventItem);
                }

                if (Container.TryGetSubElement(elementId, EVENT_CHARACTER_BG, out bgElement))
                {
                    bgElement.SetActive(item.Item.IsEventItem);
                }

                if (Container.TryGetSubElement(elementId, EVENT_PROGRESS_TITLE_BG, out bgElement))
                {
                    bgElement.SetActive(item.Item.IsEventItem);
                }
            }

            /// <summary>
            /// The status icon appears only for a quest that is Available and has a start
            /// conversation.
            /// </summary>
            private void BuildStatusElements()
            {
                Image questStatusIcon = Container.GetSubElement<Image>(elementId, QUEST_LOG_ITEM_STATUS_ICON);
                questStatusIcon.gameObject.SetActive(item.State == QuestItem.QuestState.Available && item.HasStartConversation());
            }

            /// <summary>
            /// There are three fixed slots. Slot 1 always reads Steps[0], so a quest needs at least
            /// one step; a step after the third is not shown. For example, two steps fill slots 1
            /// and 2 and hide slot 3.
            /// </summary>
            private void BuildObjectiveProgressElements()
            {
                // first objective slot
                SetObjectiveProgress(LOG_PROGRESS_ICON1, LOG_PROGRESS_INDICATOR1, LOG_PROGRESS_CONTAINER1, LOG_AMOUNT_TEXT1, item.Steps[0]);

                // second objective slot
                if (item.Steps.Count > 1)
                {
                    SetObjectiveProgress(LOG_PROGRESS_ICON2, LOG_PROGRESS_INDICATOR2, LOG_PROGRESS_CONTAINER2, LOG_AMOUNT_TEXT2, item.Steps[1]);
                }
                else
                {
                    HideObjectiveProgress(LOG_PROGRESS_ICON2, LOG_PROGRESS_INDICATOR2, LOG_PROGRESS_CONTAINER2, LOG_AMOUNT_TEXT2);
                }

                // third objective slot
                if (item.Steps.Count > 2)
                {
                    SetObjectiveProgress(LOG_PROGRESS_ICON3, LOG_PROGRESS_INDICATOR3, LOG_PROGRESS_CONTAINER3, LOG_AMOUNT_TEXT3, item.Steps[2]);
                }
                else
                {
                    HideObjectiveProgress(LOG_PROGRESS_ICON3, LOG_PROGRESS_INDICATOR3, LOG_PROGRESS_CONTAINER3, LOG_AMOUNT_TEXT3);
                }
            }

            /// <summary>
            /// Only a CharacterUnlockItem supplies an icon, through GetCharacterIcon; any other
            /// item type, or an empty icon, hides the slot image.
            /// </summary>
            private void LoadDefaultOutfitCharacterIcon(GameItem gameItem, string iconString)
            {
                Image outfitImage = Container.GetSubElement<Image>(elementId, iconString);
                CharacterUnlockItem characterUnlockItem = gameItem as CharacterUnlockItem;


                if (characterUnlockItem == null)
                {
                    outfitImage.gameObject.SetActive(false);
                    return;
                }

                string characterIcon = characterUnlockItem.GetCharacterIcon();
                if (string.IsNullOrEmpty(characterIcon))
                {
                    outfitImage.gameObject.SetActive(false);
                }
                else
                {
                    LoadIcon(outfitImage, "UI/Textures/character_icons/" + characterIcon);
                }
            }

            /// <summary>
            /// The icon is picked in order: IconOverride, then for CharacterLevel the character's
            /// default outfit, then the GameData item for objective.Key. For CharacterLevel,
            /// "_level" is removed from the key to get the character Uid, so "knight_level" looks
            /// up "knight"; if that lookup fails the image is left untouched.
            /// </summary>
            private void SetObjectiveProgress(string iconString, string indicatorString, string logObjectiveString, string amountTextString, QuestObjectiveItem.Instance objective)
            {
                SetGameObjectState(logObjectiveString, true);

                Image image = Container.GetSubElement<Image>(elementId, iconString);
                if (!string.IsNullOrEmpty(objective.IconOverride))
                {
                    LoadIcon(image, "UI/Textures/Icons/" + objective.IconOverride);
                }
                else
                {
                    try
                    {
                        if (objective.TrackingType == QuestObjectiveItem.TrackingType.CharacterLevel)
                        {
                            CharacterItem characterItem;
                            string charUid = objective.Key;
                            charUid = charUid.Replace("_level", string.Empty);
                            if (Service.Get<GameData>().TryGetItem(charUid, out characterItem))
                            {
                                if (string.IsNullOrEmpty(characterItem.DefaultOutfitIcon))
                                {
                                    image.gameObject.SetActive(false);
                                }
                                else
                                {
                                    LoadIcon(image, "UI/Textures/character_icons/" + characterItem.DefaultOutfitIcon);
                                }
                            }                            
                        }
                        else
                        {
                            // set icon to the location if the objective has a key
                            GameItem gameItem = (GameItem)Service.Get<GameData>().GetItem(objective.Key);
                            // This is an exact type test, so a subclass of CharacterUnlockItem
                            // falls through to the icon checks below.
                            if (gameItem.GetType() == typeof(CharacterUnlockItem))
                            {
                                //load all default outfit unlock objective icons;
                                LoadDefaultOutfitCharacterIcon(gameItem, iconString);   
                            }
                            else if (string.IsNullOrEmpty(gameItem.Icon))
                            {
                                image.gameObject.SetActive(false);
                            }
                            // specific case for icon in directory.  Not using Custom Objective Button Icons, so separate from others.
                            else if (objective.TrackingType == QuestObjectiveItem.TrackingType.CharacterUnlocked || 
                                     objective.TrackingType == QuestObjectiveItem.TrackingType.OutfitCrafted || 
                                     objective.TrackingType == QuestObjectiveItem.TrackingType.CharacterLevel)
                            {
                                LoadIcon(image, "UI/Textures/character_icons/" + gameItem.Icon);
                            }
                            else
                            {
                                LoadIcon(image, "UI/Textures/Icons/" + gameItem.Icon);
                            }
                        }
                    }
                    catch (InvalidUidException)
                    {
                        Log.Warning("Cannot get icon for missing UID {0}", objective.Key);
                    }
                }
                
                Image indicatorImage = Container.GetSubElement<Image>(elementId, indicatorString);
                // A complete objective gets the check overlay and a timed one (EndTime above zero)
                // gets the clock, both with the count hidden. Otherwise the overlay is hidden and
                // the count is clamped: 3 of 5 shows "3/5", and 7 of 5 takes the complete branch
                // instead.
                if (objective.CurrentCount >= objective.Count)
                {
                    // since this objective is complete, hide objective counts
	                SetGameObjectState(amountTextString, false);

                    // show a check mark on the objective overlay icon
                    LoadIcon(indicatorImage, "UI/Textures/Icons/check_icon");
                }
                else if (objective.EndTime > 0.0f)
                {
                    // since this is a countdown objective, hide objective counts
                    SetGameObjectState(amountTextString, false);

                    // found a timed based progress objective, so set the overlay icon appropriately
                    LoadIcon(indicatorImage, "UI/Textures/Icons/clock_icon");
                }
                else
                {
                    // hide the timer overlay icon
                    indicatorImage.gameObject.SetActive(false);

                    Text amountText;
                    if (Container.TryGetSubElement(elementId, amountTextString, out amountText))
                    {
                        SetGameObjectState(amountTextString, true);
                        int clampedCount = Mathf.Min(objective.CurrentCount, objective.Count);
                        amountText.text = string.Format("{0}/{1}", clampedCount, objective.Count);
                    }
                }
            }

            /// <summary>
            /// Hides all four parts of an unused slot; SetGameObjectState only warns about parts
            /// missing from the prefab.
            /// </summary>
            private void HideObjectiveProgress(string iconString, string indicatorString, string logObjectiveString, string amountTextString)
            {
                // hide count text
                SetGameObjectState(amountTextString, false);

                // hide icons
                SetGameObjectState(logObjectiveString, false);
                SetGameObjectState(indicatorString, false);
                SetGameObjectState(iconString, false);
            }

            /// <summary>
            /// Uses the "log_" prefix and the row's container and element id, unlike the objective
            /// view, which passes the screen itself. Without a chain, the row's chain container is
            /// hidden if present.
            /// </summary>
            private void SetupQuestChainProgress()
            {
                if (item.Item.HasQuestChain)
                {
                    questChainProgress = new QuestChainProgress<QuestObjectiveScreen>("log_", Container, elementId, item.Item, screen.LoadIcon);
                }
                else
                {
                    questChainProgress = null;

                    GameObject questChainContainer;
                    if (Container.TryGetSubElement(elementId, QUEST_CHAIN_CONTAINER, out questChainContainer))
                    {
                        questChainContainer.SetActive(false);
                    }
                }
            }

            /// <summary>
            /// The badge follows the quest's Badged flag; a missing badge element is only logged.
            /// </summary>
            private void BuildBadgeElements()
            {
                Image badgeBackground;
                if (!Container.TryGetSubElement(elementId, LOG_QUEST_BADGE_BG, out badgeBackground))
                {
                    Log.Warning("QuestObjectiveScreen {0} is missing! for {1} ", LOG_QUEST_BADGE_BG, elementId);
                    return;
                }

                badgeBackground.gameObject.SetActive(item.Badged);
            }

            /// <summary>
            /// Any non-quest row, such as the ad row, is treated as coming first; two quest rows
            /// are ordered by their quest instances' own comparison.
            /// </summary>
            public override int CompareTo(IContainerItem other)
            {
                UXQuestLogItem otherItem = other as UXQuestLogItem;
                if (otherItem == null)
                {
                    return 1;
                }

                return item.CompareTo(otherItem.item);
            }

            public override bool ShouldShowTutorialArrow()
            {
                return (screen.IsScrollViewTutorialUid(item.Item.Uid));
            }

            /// <summary>
            /// A row is hidden when it has no quest, when this container is the tutorial scroll
            /// target and the quest is not the tutorial's, or when the base Item reports IsHidden.
            /// </summary>
            public override bool ShouldShow()
            {
                if (item == null)
                {
                    return false;
                }

                // check if this container is scrollTarget for tutorial
                if (screen.IsScrollViewTutorialTarget(Container.name) && !screen.IsScrollViewTutorialUid(item.Item.Uid))
                {
                    return false;
                }

                if (Item.IsHidden)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Missing or null elements are logged and skipped, so optional slot parts do not stop
            /// a row from building.
            /// </summary>
            private void SetGameObjectState(string elementName, bool state)
            {
                GameObject element;
                if (!Container.TryGetSubElement(elementId, elementName, out element) || element == null)
                {
                    Log.Warning("Unable to find object {0}", elementName);
                    return;
                }

                element.SetActive(state);
            }

            #endregion
        }

        /// <summary>
        /// One objective-view row per step of the selected quest: title, count, icon, an optional
        /// countdown timer and a show-me button chosen by tracking type.
        /// </summary>
        public class UXQuestObjectiveItem : ContainerItem<QuestObjectiveScreen>
        {
            #region private members, constants
            private const string QUEST_ITEM_PREFIX = "quest_objective_item_";
            private const string QUEST_ITEM_QUEST_TEXT = "quest_text";
            private const string QUEST_ITEM_AMOUNT_TEXT = "amount_text";
            private const string QUEST_ITEM_ICON = "icon";
            private const string QUEST_ITEM_ICON_AMOUNT_TEXT = "icon_amount_text";
            private const string QUEST_ITEM_SHOW_BUTTON = "show_button";
            private const string QUEST_ITEM_CHECKMARK = "item_checkmark";
            private const string QUEST_ITEM_CHECK_BOX = "check_box";
            private const string QUEST_ITEM_TIMER_TEXT = "timer_text";
            private const string QUEST_ITEM_TIMER_PROGRESS_BAR = "quest_timer";

            private QuestObjectiveItem.Instance itemInstance;
            private string questInstanceUid;

            Text timerText;
            Slider timerProgress;
            float endTime;
            float totalTime;
            private string characterIcon;
            #endregion

            /// <summary>
            /// The element name is QUEST_ITEM_PREFIX followed by the objective's Uid.
            /// questInstanceUid is the parent quest's Uid and is only used for analytics.
            /// </summary>
            public UXQuestObjectiveItem(QuestObjectiveItem.Instance itemInstance, ItemContainer uxItemGrid, QuestObjectiveScreen screen, string characterIcon, string questInstanceUid)
                : base(QUEST_ITEM_PREFIX + itemInstance.Uid, uxItemGrid, screen)
            {
                this.itemInstance = itemInstance;
                this.characterIcon = characterIcon;
                this.questInstanceUid = questInstanceUid;
            }

            /// <summary>
            /// Exposes the objective instance as an untyped object.
            /// </summary>
            public object UXItemExtraData
            {
                get { return itemInstance; }
            }

            protected override void BuildMainElements()
            {
                // in case we are overwriting an existing view, clear the slate.
                RemoveAllListeners();

                Text questText = Container.GetSubElement<Text>(elementId, QUEST_ITEM_QUEST_TEXT);
                questText.text = itemInstance.Title;

                Text amountText = Container.GetSubElement<Text>(elementId, QUEST_ITEM_AMOUNT_TEXT);

                // With 7 of 5 the clamped count is 5, so the text is cleared and the objective
                // counts as complete below; with 2 of 5 the text is "2/5".
                int clampedCount = Mathf.Min(itemInstance.CurrentCount, itemInstance.Count);
                if (clampedCount < itemInstance.Count)
                {
                    amountText.text = string.Format("{0}/{1}", clampedCount, itemInstance.Count);
                }
                else
                {
                    amountText.text = string.Empty;
                }                

                Image iconCheckMark = Container.GetSubElement<Image>(elementId, QUEST_ITEM_CHECKMARK);                
                iconCheckMark.gameObject.SetActive(false);

                Button showMeButton = Container.GetSubElement<Button>(elementId, QUEST_ITEM_SHOW_BUTTON);		

                // Runs before the button logic and subscribes to game time for timed objectives;
                // see SetupTimer.
                SetupTimer();


                // A complete row shows only the check mark. With no ShowMeTarget the button stays
                // hidden unless the tracking type has a target-free handler. The four
                // specific-entity types look up their target in the location, and any other type
                // with a target uses the generic GuideTo.
                if (clampedCount >= itemInstance.Count)
                {
                    iconCheckMark.gameObject.SetActive(true);
                    showMeButton.gameObject.SetActive(false);
                }
                else if (string.IsNullOrEmpty(itemInstance.ShowMeTarget))
                {
                    showMeButton.gameObject.SetActive(false);
                    if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.CollectFromAnyEntity || itemInstance.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyEntity)
                    {
                        SetupShowMeButton(showMeButton, OnShowMeButtonOnRandomEntity);
                    }
                    else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyDecorEntity)
                    {
                        SetupShowMeButton(showMeButton, OnShowMeButtonMoveAnyDecor);
                    }
                    else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.PlaceAnyDecor)
                    {
                        SetupShowMeButton(showMeButton, OnShowMePlaceAnyDecor);
                    }
                    else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.PurchaseCurrency)
                    {
                        SetupShowMeButton(showMeButton, OnShowMePurchaseCurrency);
                    }
                }
                else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.MoveSpecificEntity ||
                    itemInstance.TrackingType == QuestObjectiveItem.TrackingType.CollectFromSpecificEntity ||
                    itemInstance.TrackingType == QuestObjectiveItem.TrackingType.StoreEntity ||
                    itemInstance.TrackingType == QuestObjectiveItem.TrackingType.PullEntityFromStorage)
                {
                    SetupShowMeButton(showMeButton, OnShowMeButtonOnEntity);
                }
                else
                {
                    SetupShowMeButton(showMeButton, OnShowMeButton);
                }

                Image iconImage = Container.GetSubElement<Image>(elementId, QUEST_ITEM_ICON);
                Text iconAmountText = Container.GetSubElement<Text>(elementId, QUEST_ITEM_ICON_AMOUNT_TEXT);
                iconAmountText.gameObject.SetActive(false);

                // For CharacterLevel the required count moves from the main amount text into the
                // icon overlay, so 5 shows "5" on the icon and the "x/y" text is hidden. This
                // happens even when the character lookup fails.
                if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.CharacterLevel)
                {
                    CharacterItem characterItem;
                    string charUid = itemInstance.Key;
                    charUid = charUid.Replace("_level", string.Empty);
                    if (Service.Get<GameData>().TryGetItem(charUid, out characterItem))
                    {
                        if (string.IsNullOrEmpty(characterItem.DefaultOutfitIcon))
                        {
                            iconImage.gameObject.SetActive(false);
                        }
                        else
                        {
                            LoadIcon(iconImage, "UI/Textures/character_icons/" + characterItem.DefaultOutfitIcon);
                        }
                    }
                    iconAmountText.text = string.Format("{0}", itemInstance.Count);
                    iconAmountText.gameObject.SetActive(true);
                    amountText.gameObject.SetActive(false);
                }                
                else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.CharacterUnlocked)
                {
                    // Uses the icon name passed in at construction, which LoadObjectiveGridItems
                    // takes from the quest giver's outfit, not from this objective.
                    LoadIcon(iconImage, "UI/Textures/character_icons/" + characterIcon);
                }
                else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyEntity)
                {
                    // The two move-any types always load from IconOverride, even when it is empty.
                    LoadIcon(iconImage, "UI/Textures/Icons/" + itemInstance.IconOverride);
                }
                else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyDecorEntity)
                {
                    LoadIcon(iconImage, "UI/Textures/Icons/" + itemInstance.IconOverride);
                }
                else if (!string.IsNullOrEmpty(itemInstance.IconOverride))
                {
                    LoadIcon(iconImage, "UI/Textures/Icons/" + itemInstance.IconOverride);
                }
                else
                {
                    try
                    {
                        // set icon to the location if the objective has a key
                        GameItem gameItem = (GameItem)Service.Get<GameData>().GetItem(itemInstance.Key);
                        if (string.IsNullOrEmpty(gameItem.Icon))
                        {
                            iconImage.gameObject.SetActive(false);
                        }
                        // specific case for icon in directory.  Not using Custom Objective Button Icons, so separate from others.
                        else if (itemInstance.TrackingType == QuestObjectiveItem.TrackingType.CharacterUnlocked || itemInstance.TrackingType == QuestObjectiveItem.TrackingType.OutfitCrafted)
                        {
                            LoadIcon(iconImage, "UI/Textures/character_icons/" + gameItem.Icon);
                        }
                        else
                        {
                            LoadIcon(iconImage, "UI/Textures/Icons/" + gameItem.Icon);
                        }
                    }
                    catch (InvalidUidException)
                    {
                        Log.Warning("Cannot get icon for missing UID {0}", itemInstance.Key);
                    }
                }

            }

            /// <summary>
            /// Adds the handler, shows the button and hides the empty check box. Rows whose button
            /// stays hidden keep the check box as it was.
            /// </summary>
            private void SetupShowMeButton(Button showMeButton, UnityEngine.Events.UnityAction action)
            {
                AddListener(showMeButton.onClick, action);
                showMeButton.gameObject.SetActive(true);
                Image CheckBox = Container.GetSubElement<Image>(elementId, QUEST_ITEM_CHECK_BOX);
                CheckBox.gameObject.SetActive(false);
            }

            /// <summary>
            /// Caches the timer widgets and EndTime. A positive EndTime shows the timer and
            /// subscribes UpdateTimer to game time. The subscription is undone when the screen
            /// raises OnModalResult or when the countdown reaches zero, whichever comes first.
            /// </summary>
            private void SetupTimer()
            {
                timerText = Container.GetSubElement<Text>(elementId, QUEST_ITEM_TIMER_TEXT);
                timerProgress = Container.GetSubElement<Slider>(elementId, QUEST_ITEM_TIMER_PROGRESS_BAR);
                endTime = itemInstance.EndTime;


                // we found a timed based progress objective
                if (endTime > 0.0f)
                {
                    timerText.gameObject.SetActive(true);
                    timerProgress.gameObject.SetActive(true);
                    totalTime = itemInstance.TotalTime;

                    // we didn't find a objective complete message so just count down till completion
                    Service.Get<GameEvents>().GameTimeUpdate += UpdateTimer;

                    // if we don't complete before we close, we need to unhook from the game time.
                    screen.OnModalResult += (object result, object cookie) =>
                    {
                        UnSetTimer();
                    };
                }
                else
                {
                    timerText.gameObject.SetActive(false);
                    timerProgress.gameObject.SetActive(false);
                }
            }

            private void UpdateTimer(float gameTime)
            {
                // For example, endTime 1000, game time 940 and totalTime 300 leave 60 seconds, so
                // the slider is set to 1 - 60/300 = 0.8.
                float secondsToTimeUp = (endTime - gameTime);
                if (secondsToTimeUp > 0)
                {
                    if (timerText != null)
                    {
                        timerText.text = Utilities.FormatTimeShort((int)secondsToTimeUp);
                    }
                    if (timerProgress != null)
                    {
                        timerProgress.value = 1.0f - (secondsToTimeUp / totalTime);
                    }
                }
                else if (secondsToTimeUp < 1.0f)
                {
                    // Counting down synchs to game time by minute.  As we approch 1 second, just shutdown.
                    timerText.gameObject.SetActive(false);
                    timerProgress.gameObject.SetActive(false);
                    UnSetTimer();
                }
            }

            // unhooks from the update event. 
            public void UnSetTimer()
            {
                Service.Get<GameEvents>().GameTimeUpdate -= UpdateTimer;
            }

            /// <summary>
            /// The event or content group and its unlock level come from the screen's current
            /// selection; with no selection both are sent as empty strings.
            /// </summary>
            private void SendShowMeButtonAction(string targetId)
            {
                string eventUid = string.Empty;
                string groupUnlockLevel = string.Empty;

                if(screen.SelectedQuest != null)
                {
                    eventUid = screen.SelectedQuest.Item.GetEventOrContentGroup;
                    groupUnlockLevel = screen.SelectedQuest.Item.ContentGroupUnlockLevel.ToString();
                }
                Service.Get<BI>().SendShowMeButtonAction(questInstanceUid, itemInstance.Uid, targetId, eventUid, groupUnlockLevel);
            }

            /// <summary>
            /// GuideTo and the analytics event are deferred to the screen's OnModalResult, so
            /// guidance starts only when that event is raised, unlike the other show-me handlers,
            /// which act before calling Close.
            /// </summary>
            private void OnShowMeButton()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);

                screen.tutorialSegmentCompleted = true;
                screen.OnModalResult += (object result, object cookie) =>
                {
                    itemInstance.GuideTo();
                    SendShowMeButtonAction(itemInstance.ShowMeTarget);
                };
                screen.Close();
            }

            private void OnShowMeButtonOnRandomEntity()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);

                // Passes two entity type names and false to GetRandomEntity. If no entity comes
                // back, the screen still closes with no guidance or analytics event.
                List<string> entityTypesToIgnore = new List<string>();
                entityTypesToIgnore.Add("et_buildable");
                entityTypesToIgnore.Add("et_landmark");
                Entity entity = Service.Get<Location>().GetRandomEntity(entityTypesToIgnore, false);
                if (entity != null)
                {
                    GuidanceUtil.ShowMeEntity(entity);
                    SendShowMeButtonAction(entity.UID);
                }

                screen.Close();
            }

            private void OnShowMeButtonOnEntity()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);

                // The first entity matching ShowMeTarget is focused. With an empty target the
                // screen just closes.
                if (!string.IsNullOrEmpty(itemInstance.ShowMeTarget))
                {
                    Entity entity = Service.Get<Location>().GetFirstEntity(itemInstance.ShowMeTarget);
                    if (entity != null)
                    {
                        GuidanceUtil.ShowMeEntity(entity);
                        SendShowMeButtonAction(entity.UID);
                    }
                    else
                    {
                        // the entity has never been placed, so go to market place for user to purchase.
                        itemInstance.GuideTo();
                        SendShowMeButtonAction(itemInstance.ShowMeTarget);
                    }
                }

                screen.Close();
            }

            private void OnShowMeButtonMoveAnyDecor()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);

                // Same GetRandomEntity call as above, with a list holding only "et_decor".
                List<string> entityTypesToInclude = new List<string>();
                entityTypesToInclude.Add("et_decor");
                Entity entity = Service.Get<Location>().GetRandomEntity(entityTypesToInclude, false);
                if (entity != null)
                {
                    GuidanceUtil.ShowMeEntity(entity);
                    SendShowMeButtonAction(entity.UID);
                }
                screen.Close();
            }

            /// <summary>
            /// Opens market guidance filtered by "decor" and logs "decor" as the target.
            /// </summary>
            private void OnShowMePlaceAnyDecor()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
                GuidanceUtil.MarketEntityFilterGuidance("decor");
                SendShowMeButtonAction("decor");
                screen.Close();
            }

            private void OnShowMePurchaseCurrency()
            {
                Service.Get<AudioManager>().PlaySound("UI/Button", string.Empty);
                InAppPurchaseItem.IAPType iapType = InAppPurchaseItem.IAPType.Hard; // default to hard currency
                // Only the exact key "soft" selects the soft-currency store; any other key,
                // including an empty one, keeps the hard-currency default.
                if (itemInstance.Key == "soft")
                {
                    // open soft currency store
                    iapType = InAppPurchaseItem.IAPType.Soft;
                }

                GuidanceUtil.InAppPurchaseGuidance(iapType);
                SendShowMeButtonAction("quest_guidance"); // this can be any non-entity uid so just need to match on quest uid and objective uid
                
                // A navigation event is sent in addition to the show-me event whenever BI is
                // available.
                BI bi = Service.Get<BI>();
                if(bi != null)
                {
                    bi.SendNavigationAction("go", "quest_to_buy", string.Empty);
                }                
                screen.Close();
            }

            /// <summary>
            /// A row with no objective instance is not shown.
            /// </summary>
            public override bool ShouldShow()
            {
                if (itemInstance == null)
                {
                    return false;
                }
               
                return true;
            }
                      
            public override bool ShouldShowTutorialArrow()
            {
                // The tutorial arrow points at this row when the tutorial's scroll target Uid
                // matches this objective's Uid.
                return screen.IsScrollViewTutorialUid(itemInstance.Uid);
            }
        }
        #endregion

    }
}
