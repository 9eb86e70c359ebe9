/*
 * Shows the daily challenges window: a grid with one row per active daily objective, and above it
 * a chain of reward nodes drawn by two sliders. OnScreenLoaded runs the setup steps in a fixed
 * order, then records a page view. The chain state lives in nodesFilled, numberToCollect and
 * nodeSliderIncrement. Rewards that are completed but not yet collected are animated one node at a
 * time: each slider tween's completion callback advances the counters and starts the next tween,
 * and filling the last node runs the chest flow and a timed close. Each grid row is a nested item
 * whose "show me" button guides the player somewhere and closes the screen with a result of true.
 */
using System.Collections.Generic;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.UX;
using Princess.Game.UX.Elements.Container;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens {
    public class DailyChallengesScreen : ClosableScreen {
        /// <summary>
        /// Prefab loaded by the base constructor; every element id constant below is looked up
        /// inside this prefab through TryGetElement.
        /// </summary>
        private const string PREFAB_PATH = "UI/Prefab/quest/ui_daily_challenges";

        private const string DAILY_CHALLENGE_GRID = "daily_challenges_grid";

        private const string CURRENT_CHAIN_PROGRESS_BAR = "daily_challenges_chain_progress_complete";
        private const string NEXT_CHAIN_PROGRESS_BAR = "daily_challenges_chain_progress";

        /// <summary>
        /// Node ids are built by appending the node number to a prefix, so node 3 uses
        /// "daily_challenges_chain_node3" here and "daily_challenges_chain_icon3" for its icon.
        /// </summary>
        private const string CHAIN_NODE_ANIMATOR_CONTAINER_PREFIX = "daily_challenges_chain_node";

        private const string CHAIN_NODE_ICON_PREFIX = "daily_challenges_chain_icon";

        private const string FINAL_REWARD_ICON = "reward_icon";

        private const string DAILY_CHALLENGES_REWARD_TEXT_PREFIX = "daily_challenges_reward_text";

        private const string CHAIN_CHEST_ICON = "daily_challenges_chain_chest";

        private const string TWEEN_CHEST_ICON = "chest_icon";
        private const string BANNER_ICON = "banner_bg";
        private const string FINAL_ANIMATION_CONTAINER = "ui_daily_container";
        private const string FINAL_REWARD_AMOUNT_TEXT = "reward_icon_amount_text";
        private const string REQUIREMENT_BANNER_ICON = "requirmentsBanner_bg";

        private const string TIMER_TEXT = "daily_timer_text";
        private const string BANNER_TIMER_TEXT = "banner_time_text";

        ItemContainer dailyChallengeContainer;

        private Slider currentChainProgressBar;
        private Slider nextChainProgressBar;

        private AudioManager audioManager;

        /// <summary>
        /// Fraction of the slider range that one chain node covers, set to 1 /
        /// MaxNumberOfDailyObjectives; with 5 objectives each node is 0.2.
        /// </summary>
        private float nodeSliderIncrement;

        /// <summary>
        /// nodesFilled counts the nodes already drawn as filled, and numberToCollect counts the
        /// rewards still waiting to be animated; the tween callbacks move one unit from the second
        /// to the first on each step.
        /// </summary>
        private int nodesFilled;
        private int numberToCollect;

        /// <summary>
        /// Resolved through the service locator on every access rather than cached, and yields null
        /// when no GamePlayer is registered.
        /// </summary>
        private DailyQuestModule dailyModule {
            get {
                GamePlayer player = Princess.Utils.Service.Get<GamePlayer>();
                if (player == null) return null;
                return player.GetModule<DailyQuestModule>();
            }
        }


        public DailyChallengesScreen() : base(PREFAB_PATH, true) {

        }

        protected override DepthLayer Layer {
            get {
                return DepthLayer.WINDOW;
            }
        }

        public override string ScreenTypeName {
            get {
                return "DailyChallengesScreen";
            }
        }

        public override ScreenQueueOrder ScreenQueueOrder {
            get {
                return ScreenQueueOrder.DAILY_CHALLENGES_SCREEN;
            }
        }

        public override void Load() {
            base.Load();
        }

        /// <summary>
        /// Order matters: LoadChallengeGrid assigns dailyChallengeContainer, which
        /// LoadChallengeGridItems then reads. audioManager is assigned only after the chain setup,
        /// so every sound call checks it for null.
        /// </summary>
        protected override void OnScreenLoaded() {
            base.OnScreenLoaded();

            CheckIfNoObjective();
            LoadChallengeGrid();
            LoadChallengeGridItems();
            InitializeChainProgressBars();
            SetTimeUntilReset();

            BI bi = Princess.Utils.Service.Get<BI>();
            if (bi != null) {
                bi.SendPageViewAction("daily_quest_log", string.Empty);
            }

            audioManager = Princess.Utils.Service.Get<AudioManager>();
        }

        //On close, check if it was closed by the "Go Back" button (which accounts for something other than null)
        public override void Close(object modalResult) {
            // The show-me handlers and the timed final close all pass true, so only a close with a
            // null result is recorded as a cancel.
            if (modalResult == null) {
                BI bi = Princess.Utils.Service.Get<BI>();
                if (bi != null) {
                    bi.SendNavigationAction("cancel", "daily_quest_log", string.Empty);
                }
            }

            base.Close(modalResult);
        }

        /// <summary>
        /// Shows the time left until the daily reset, formatted by FormatTimeShort from the
        /// module's server-side value.
        /// </summary>
        private void SetTimeUntilReset() {
            if (dailyModule == null) return;

            Text timerText;
            bool success = TryGetElement(TIMER_TEXT, out timerText);
            if (!success) {
                Log.Warning("Missing timer text in Daily Challenges Screen");
                return;
            }
            timerText.text = Utilities.FormatTimeShort(dailyModule.ServerTimeUntilReset);
        }

        /// <summary>
        /// The requirements banner is switched on only when no objectives are active; nothing here
        /// ever switches it off.
        /// </summary>
        private void CheckIfNoObjective() {
            if (dailyModule.NumberOfActiveObjectives > 0) {
                return;
            }

            GameObject reqBanner;
            if (TryGetElement(REQUIREMENT_BANNER_ICON, out reqBanner)) {
                reqBanner.SetActive(true);
            }
        }

        /// <summary>
        /// Derives the chain state from the module. Example with 5 objectives, 3 completed and 2
        /// rewards to collect: numberToCollect stays 2, nodesFilled is 3 - 2 = 1, and both bars
        /// start at 0.2. Because numberToCollect is above zero, the current bar tweens to 0.4. If
        /// the rewards to collect exceeded the completed count, they are clamped to that count, so
        /// nodesFilled never goes negative.
        /// </summary>
        private void InitializeChainProgressBars() {

            if (!TryGetElement(CURRENT_CHAIN_PROGRESS_BAR, out currentChainProgressBar)) {
                Log.Error("DailyChallengesScreen::InitializeChainProgressBars - Unable to find Slider script on {0}", CURRENT_CHAIN_PROGRESS_BAR);
                return;
            }

            if (!TryGetElement(NEXT_CHAIN_PROGRESS_BAR, out nextChainProgressBar)) {
                Log.Error("DailyChallengesScreen::InitializeChainProgressBars - Unable to find Slider script on {0}", NEXT_CHAIN_PROGRESS_BAR);
                return;
            }

            nodeSliderIncrement = 1.0f / (dailyModule.MaxNumberOfDailyObjectives);

            if (dailyModule == null) {
                Log.Error("DailyQuestModule is null when setting up the DailyChallengesScreen");
                return;
            }

            numberToCollect = dailyModule.NumberOfRewardsToCollect;
            int numberOfComplete = dailyModule.NumberOfCompletedObjectives;
            if (numberOfComplete < numberToCollect) {
                numberToCollect = numberOfComplete;
            }

            nodesFilled = numberOfComplete - numberToCollect;
            currentChainProgressBar.value = nodesFilled * nodeSliderIncrement;
            nextChainProgressBar.value = nodesFilled * nodeSliderIncrement;

            // Marks the already collected nodes 1..nodesFilled as done; DisableRewardIcon itself
            // skips the last node, which is the chest.
            for (int i = 1; i <= nodesFilled; i++) {
                DisableRewardIcon(i);
            }

            List<string> rewards;
            // Asks for the rewards of the nodes not yet filled. Entry i is drawn on node
            // nodesFilled + i + 1, so with nodesFilled 1 and 5 objectives, entries 0..3 fill nodes
            // 2..5.
            dailyModule.GetNumberOfRewards(dailyModule.MaxNumberOfDailyObjectives - nodesFilled, out rewards);

            for (int i = 0; i < rewards.Count; i++) {
                int nodeNumber = nodesFilled + (i + 1);
                LoadRewardIcon(nodeNumber, rewards[i]);
            }

            // Three cases. If every node was already filled, the chest is shown as complete. With
            // nothing to collect, only the next bar is raised one node ahead (nodesFilled 2 gives
            // 0.4 then 0.6). Otherwise the tween chain starts.
            if (nodesFilled == dailyModule.MaxNumberOfDailyObjectives) {
                AllObjectivesComplete();
            }
            else if (numberToCollect == 0) {
                nextChainProgressBar.value += nodeSliderIncrement;
            }
            else {
                BeginRewardBarTween(NextTweenValue);
            }

        }

        /// <summary>
        /// For a node below the last, hides its reward icon and jumps its animator straight to the
        /// "dailyNodeCompletedState" state, so the node opens already completed without playing the
        /// transition.
        /// </summary>
        private void DisableRewardIcon(int nodeNumber) {
            if (nodeNumber >= dailyModule.MaxNumberOfDailyObjectives) {
                Log.Info("The last node follows a different convention, don't carry on with disabling the reward in this way.");
                return;
            }

            string nodeIcon = string.Format("{0}{1}", CHAIN_NODE_ICON_PREFIX, nodeNumber);
            Image reward;
            if (TryGetElement(nodeIcon, out reward)) {
                reward.gameObject.SetActive(false);
            }

            string nodeContainer = string.Format("{0}{1}", CHAIN_NODE_ANIMATOR_CONTAINER_PREFIX, nodeNumber);
            GameObject chainNode;
            if (TryGetElement(nodeContainer, out chainNode)) {
                Animator animator = chainNode.GetComponent<Animator>();
                if (animator == null) {
                    Log.Warning("Cannot find animator for node {0} in Daily Challenges Screen", nodesFilled);
                    return;
                }
                animator.Play("dailyNodeCompletedState");
            }
        }

        /// <summary>
        /// Node numbers past the last node are ignored. The reward string is split into an amount
        /// and an item uid; the parsed operation is not used here. Only rewards that resolve to a
        /// GameItem are drawn.
        /// </summary>
        private void LoadRewardIcon(int nodeNumber, string reward) {
            if (nodeNumber > dailyModule.MaxNumberOfDailyObjectives) {
                Log.Info("The last node follows a different convention, don't carry on with loading the reward in this way.");
                return;
            }

            GameData data = Princess.Utils.Service.Get<GameData>();

            if (data == null) return;

            int amount;
            string itemUid;
            GameData.ScalarOperation op;
            GameData.ParseReward(reward, out amount, out itemUid, out op);
            BaseItem baseItem;
            if (!data.TryGetItem(itemUid, out baseItem)) {
                Log.Warning("Could not find reward in base data for Daily Challenges");
                return;
            }

            GameItem gameItem = baseItem as GameItem;
            if (gameItem == null) return;

            string iconId;
            string numberTextId;
            // The last node is the final reward, which has fixed icon and amount ids; earlier
            // nodes use the numbered ids.
            if (nodeNumber == dailyModule.MaxNumberOfDailyObjectives) {
                iconId = FINAL_REWARD_ICON;
                numberTextId = FINAL_REWARD_AMOUNT_TEXT;
            }
            else {
                iconId = string.Format("{0}{1}", CHAIN_NODE_ICON_PREFIX, nodeNumber);
                numberTextId = string.Format("{0}{1}", DAILY_CHALLENGES_REWARD_TEXT_PREFIX, nodeNumber);
            }

            Image icon;
            if (TryGetElement(iconId, out icon)) {
                LoadIcon(icon, "UI/Textures/Icons/" + gameItem.Icon, true);
            }

            Text numberText;
            if (TryGetElement(numberTextId, out numberText)) {
                // The amount is shown with a leading plus, so 50 becomes "+50".
                numberText.text = "+" + amount.ToString();
            }
        }

        /// <summary>
        /// Slider position of the node just past the filled ones; with nodesFilled 2 and an
        /// increment of 0.2 this is 0.6.
        /// </summary>
        private float NextTweenValue {
            get {
                return ((nodesFilled + 1) * nodeSliderIncrement);
            }
        }

        /// <summary>
        /// Moves the current bar from its present value to tweenTo over 1.0 linearly, reading and
        /// writing the slider through the getter and setter lambdas, and calls
        /// TweenCompletionCallback when done.
        /// </summary>
        private void BeginRewardBarTween(float tweenTo) {
            AwesomeTweenFloat.Create(
                currentChainProgressBar.gameObject,
                tweenTo,
                1.0f,
                AwesomeTweenFloat.Method.Linear,
                () => { return currentChainProgressBar.value; },
                (val) => { currentChainProgressBar.value = val; },
                () => { TweenCompletionCallback(); }
                );
        }

        /// <summary>
        /// Collects one reward per finished tween. Continuing the example with 1 filled node and 2
        /// to collect: the first call makes 1 to collect and 2 filled, animates node 2, raises the
        /// next bar to 0.4 and tweens to 0.6. The second call makes 0 to collect and 3 filled,
        /// animates node 3, raises the next bar to 0.6, and stops.
        /// </summary>
        private void TweenCompletionCallback() {
            numberToCollect--;
            nodesFilled++;

            // When the tween reaches the last node, the chest flow runs instead of a node
            // animation.
            if (nodesFilled >= dailyModule.MaxNumberOfDailyObjectives) {
                StartFinalRewardFlow();
            }
            else {
                PlayRewardAnimation();
                nextChainProgressBar.value += nodeSliderIncrement;

                if (numberToCollect > 0) {
                    BeginRewardBarTween(NextTweenValue);
                }
            }
        }

        /// <summary>
        /// Uses nodesFilled after it has been incremented, so it animates the node the bar just
        /// reached. It plays the "dailyNodeCompleted" transition, not the resting state used by
        /// DisableRewardIcon.
        /// </summary>
        private void PlayRewardAnimation() {
            string nodeContainer = string.Format("{0}{1}", CHAIN_NODE_ANIMATOR_CONTAINER_PREFIX, nodesFilled);
            GameObject chainNode;
            if (TryGetElement(nodeContainer, out chainNode)) {
                Animator animator = chainNode.GetComponent<Animator>();
                if (animator == null) {
                    Log.Warning("Cannot find animator for node {0} in Daily Challenges Screen", nodesFilled);
                    return;
                }
                animator.Play("dailyNodeCompleted");
                if (audioManager != null) {
                    audioManager.PlaySound("UI/QuestCompleteBonus", string.Empty);
                }
            }
        }

        /// <summary>
        /// Moves the tweening chest onto the chain chest, hides the chain chest, and eases the
        /// tweening chest back down over 1.0. If either chest element is missing, nothing is
        /// animated and the screen does not close by itself.
        /// </summary>
        private void StartFinalRewardFlow() {
            GameObject chestIconInChain;
            if (!TryGetElement(CHAIN_CHEST_ICON, out chestIconInChain)) {
                Log.Warning("Cannot find chest icon in chain for Daily Challenges Screen");
                return;
            }

            GameObject tweenChest;
            if(!TryGetElement(TWEEN_CHEST_ICON, out tweenChest)) {
                Log.Warning("Cannot find tweening chest icon for Daily Challenges Screen");
                return;
            }

            // The chest's laid-out position must be saved before it is moved, because it is the
            // tween's target.
            Vector3 groundVector = tweenChest.transform.position;
            tweenChest.transform.position = chestIconInChain.transform.position;
            chestIconInChain.SetActive(false);
            tweenChest.SetActive(true);

            AwesomeTweenVector3.Create(
                tweenChest,
                groundVector,
                1.0f,
                AwesomeTweenVector3.Method.EaseOut,
                () => { return tweenChest.transform.position; },
                (val) => { tweenChest.transform.position = val; },
                () => { FinalRewardTweenCompleteCallback(); }
                );        
            
            if(audioManager != null) {
                audioManager.PlaySound("UI/QuestCompleteBonus", string.Empty);
            }
        }

        /// <summary>
        /// Once the chest lands, plays the "dailyComplete" animation and sound, then schedules
        /// Close(true) after 5 seconds. Without a GameEvents service the screen stays open until
        /// the player closes it.
        /// </summary>
        private void FinalRewardTweenCompleteCallback() {
            GameObject animationContainer;
            if (!TryGetElement(FINAL_ANIMATION_CONTAINER, out animationContainer)) {
                Log.Warning("Unable to find animation container for final reward animation in Daily Challenges Screen");
                return;
            }

            Animator animator = animationContainer.GetComponent<Animator>();
            if (animator == null) {
                Log.Warning("No animator on {0}, unable to play final reward animation in Daily Challenges Screen", FINAL_ANIMATION_CONTAINER);
                return;
            }

            animator.Play("dailyComplete");

            if (audioManager != null) {
                audioManager.PlaySound("UI/ChestComplete", string.Empty);
            }

            GameEvents events = Princess.Utils.Service.Get<GameEvents>();

            if (events == null) return;

            events.StartTimedEvent(5.0f, () => { Close(true); });
        }

        /// <summary>
        /// Used when the screen opens with every node already filled: the chain chest jumps to its
        /// completed state, and the banner appears with the time until reset.
        /// </summary>
        private void AllObjectivesComplete() {

            GameObject chestIconInChain;
            if (TryGetElement(CHAIN_CHEST_ICON, out chestIconInChain)) {
                Animator chestAnimator = chestIconInChain.GetComponent<Animator>();
                if (chestAnimator != null) {
                    chestAnimator.Play("chestCompleteState");
                }
            }

            GameObject banner;
            if (TryGetElement(BANNER_ICON, out banner)) {
                banner.SetActive(true);
                Text timerText;
                if (TryGetElement<Text>(BANNER_TIMER_TEXT, out timerText)) {
                    timerText.text = Utilities.FormatTimeShort(dailyModule.ServerTimeUntilReset);
                }
            }
        }

        /// <summary>
        /// Start is called before Clear; on failure the container field stays null, and
        /// LoadChallengeGridItems logs and returns.
        /// </summary>
        private void LoadChallengeGrid() {
            if (TryGetElement(DAILY_CHALLENGE_GRID, out dailyChallengeContainer)) {
                dailyChallengeContainer.Start();
                dailyChallengeContainer.Clear();
            }
            else {
                Log.Error("DailyChallengesScreen::LoadChallengeGrid - Unable to find ItemContainer {0}", DAILY_CHALLENGE_GRID);
            }
        }

        /// <summary>
        /// Rebuilds the grid from the module's active objectives, then calls FitContents once after
        /// all rows are added.
        /// </summary>
        private void LoadChallengeGridItems() {
            if (dailyChallengeContainer == null) {
                Log.Error("DailyChallengesScreen::LoadChallengeGridItems - Daily Challenge Container {0} is null", DAILY_CHALLENGE_GRID);
                return;
            }

            GamePlayer player = Princess.Utils.Service.Get<GamePlayer>();
            if (player != null) {
                DailyQuestModule module = player.GetModule<DailyQuestModule>();
                if (module != null) {
                    dailyChallengeContainer.Clear();
                    foreach (DailyObjectiveItem.Instance i in module.ActiveDailyObjectives) {
                        // The row's element id comes from the objective's uid, while the daily
                        // instance uid is kept only for navigation logging.
                        UXDailyChallengeItem item = new UXDailyChallengeItem(i.activeObjective.Uid, dailyChallengeContainer, this, i.activeObjective, i.Uid);
                        dailyChallengeContainer.AddItem(item, false);
                    }
                    dailyChallengeContainer.FitContents(true);
                }
            }
        }

        /// <summary>
        /// One grid row per daily objective; through the screen reference it reaches the outer
        /// screen's private audioManager and its Close method.
        /// </summary>
        private class UXDailyChallengeItem : ContainerItem<DailyChallengesScreen> {

            private const string TASK_ITEM_PREFIX = "daily_item_";
            private const string SHOW_BUTTON = "show_button";

            private const string CHALLENGE_ITEM_AMOUNT_TEXT = "daily_challenges_amount_text";
            private const string DAILY_CHALLENGES_TEXT = "daily_challenges_text";
            private const string DAILY_CHALLENGES_ICON = "daily_challenges_icon";
            private const string DAILY_CHALLENGES_CHECKMARK = "daily_challenges_checkmark";

            private QuestObjectiveItem.Instance questItem;
            private Image checkmark;

            private string dailyUid;

            public UXDailyChallengeItem(string itemuid, ItemContainer uxItemContainer, DailyChallengesScreen currentChallengeScreen, QuestObjectiveItem.Instance questItem, string dailyUid)
                : base(TASK_ITEM_PREFIX + itemuid, uxItemContainer, currentChallengeScreen) {
                this.questItem = questItem;
                this.dailyUid = dailyUid;
            }

            protected override void BuildMainElements() {
                // The checkmark is fetched before the other steps because InitializeShowMeButton
                // reads it.
                checkmark = Container.GetSubElement<Image>(elementId, DAILY_CHALLENGES_CHECKMARK);
                if (checkmark == null) {
                    Log.Warning("DailyChallengesScreen::BuildMainElements - Cannot find checkmark {0}", DAILY_CHALLENGES_CHECKMARK);
                }

                InitializeDailyChallengeText();
                InitializeDailyChallengeIcon();
                InitializeShowMeButton();
            }

            private void InitializeDailyChallengeText() {
                Text dailyChallengesText;
                if (Container.TryGetSubElement<Text>(elementId, DAILY_CHALLENGES_TEXT, out dailyChallengesText)) {
                    dailyChallengesText.text = questItem.Title;
                }

                //Initialize number
                Text dailyChallengeNumber;
                if (Container.TryGetSubElement<Text>(elementId, CHALLENGE_ITEM_AMOUNT_TEXT, out dailyChallengeNumber)) {
                    // Progress is clamped to the target: CurrentCount 2 of Count 5 shows "2/5",
                    // while 7 of 5 clamps to 5 and leaves the text empty.
                    int amountCompleted = Mathf.Min(questItem.CurrentCount, questItem.Count);

                    if(amountCompleted < questItem.Count) {
                        dailyChallengeNumber.text = string.Format("{0}/{1}", amountCompleted, questItem.Count);
                    }
                    else {
                        dailyChallengeNumber.text = string.Empty;
                    }
                }
            }

            /// <summary>
            /// The move-any types show only an IconOverride and otherwise keep the prefab image.
            /// Other types prefer the override, and fall back to the icon of the item named by Key.
            /// </summary>
            private void InitializeDailyChallengeIcon() {
                Image dailyChallengesIcon = Container.GetSubElement<Image>(elementId, DAILY_CHALLENGES_ICON);

                if (questItem.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyEntity || questItem.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyDecorEntity) {
                    if (!string.IsNullOrEmpty(questItem.IconOverride)) {
                        LoadIcon(dailyChallengesIcon, "UI/Textures/Icons/" + questItem.IconOverride);
                    }
                }
                else if (!string.IsNullOrEmpty(questItem.IconOverride)) {
                    LoadIcon(dailyChallengesIcon, "UI/Textures/Icons/" + questItem.IconOverride);
                }
                else {
                    try {
                        // GetItem throws InvalidUidException for an unknown key, which the catch
                        // below logs. An item with an empty icon hides the image. Character-unlock
                        // and outfit types load from the character icons folder.
                        GameItem item = (GameItem)Princess.Utils.Service.Get<GameData>().GetItem(questItem.Key);

                        if (string.IsNullOrEmpty(item.Icon)) {
                            dailyChallengesIcon.gameObject.SetActive(false);
                        }
                        else if (questItem.TrackingType == QuestObjectiveItem.TrackingType.CharacterUnlocked || questItem.TrackingType == QuestObjectiveItem.TrackingType.OutfitCrafted) {
                            LoadIcon(dailyChallengesIcon, "UI/Textures/character_icons/" + item.Icon);
                        }
                        else {
                            LoadIcon(dailyChallengesIcon, "UI/Textures/Icons/" + item.Icon);
                        }
                    }
                    catch (InvalidUidException) {
                        Log.Warning("DailyChallengesScreen::InitializeDailyChallengeIcon - Cannot get icon for missing UID {0}", questItem.Key);
                    }
                }
            }

            /// <summary>
            /// The checkmark is always hidden first and shown again only for a completed objective,
            /// which also hides the button. The branches pick the button handler by tracking type.
            /// </summary>
            private void InitializeShowMeButton() {
                int amountCompleted = Mathf.Min(questItem.CurrentCount, questItem.Count);

                Button showMeButton = Container.GetSubElement<Button>(elementId, SHOW_BUTTON);

                if (checkmark != null) {
                    checkmark.gameObject.SetActive(false);
                }

                if (amountCompleted >= questItem.Count) {
                    if (checkmark != null) {
                        checkmark.gameObject.SetActive(true);
                    }
                    showMeButton.gameObject.SetActive(false);
                }
                else if (string.IsNullOrEmpty(questItem.ShowMeTarget)) {
                    // With no ShowMeTarget the button is hidden, and only the any-entity and decor
                    // types turn it back on through SetupShowMeButtonEvent; the other types keep
                    // it hidden.
                    showMeButton.gameObject.SetActive(false);
                    /* These are for any entity that doesn't need the show me target to be set in the json */
                    if (questItem.TrackingType == QuestObjectiveItem.TrackingType.CollectFromAnyEntity
                        || questItem.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyEntity) {
                        SetupShowMeButtonEvent(showMeButton, OnShowMeButtonOnRandomEntity);
                    }
                    else if (questItem.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyDecorEntity
                        || questItem.TrackingType == QuestObjectiveItem.TrackingType.PlaceAnyDecor) {
                        if (questItem.TrackingType == QuestObjectiveItem.TrackingType.MoveAnyDecorEntity) {
                            SetupShowMeButtonEvent(showMeButton, OnShowMeButtonMoveAnyDecor);
                        }
                        else {
                            SetupShowMeButtonEvent(showMeButton, OnShowMeButtonPlaceAnyDecor);
                        }
                    }
                }
                else if (questItem.TrackingType == QuestObjectiveItem.TrackingType.MoveSpecificEntity
                    || questItem.TrackingType == QuestObjectiveItem.TrackingType.CollectFromSpecificEntity
                    || questItem.TrackingType == QuestObjectiveItem.TrackingType.StoreEntity
                    || questItem.TrackingType == QuestObjectiveItem.TrackingType.PullEntityFromStorage) {
                    SetupShowMeButtonEvent(showMeButton, OnShowMeButtonOnEntity);
                }
                else {
                    /* guided actions */
                    SetupShowMeButtonEvent(showMeButton, OnShowMeButton);
                }
            }

            /// <summary>
            /// Registers the handler through the base AddListener, then activates the button, which
            /// undoes any earlier hide.
            /// </summary>
            private void SetupShowMeButtonEvent(Button showMeButton, UnityEngine.Events.UnityAction action) {
                AddListener(showMeButton.onClick, action);
                showMeButton.gameObject.SetActive(true);
            }

            /// <summary>
            /// Guided action: GuideTo is attached to OnModalResult so it runs when the close result
            /// is delivered, and it is hooked up before Close(true) is called.
            /// </summary>
            private void OnShowMeButton() {

                if (screen.audioManager != null) {
                    screen.audioManager.PlaySound("UI/Button", string.Empty);
                }

                screen.OnModalResult += (object result, object cookie) => {
                    questItem.GuideTo();
                };
                screen.Close(true);
            }

            /// <summary>
            /// Opens the marketplace with no preset selection, logs the navigation, and closes this
            /// screen.
            /// </summary>
            private void OnShowMeButtonPlaceAnyDecor() {
                if (screen.audioManager != null) {
                    screen.audioManager.PlaySound("UI/Button", string.Empty);
                }
                MarketplaceScreen.CreateOrShowMarketplaceScreen(null, string.Empty);

                LogNavigationAction();

                screen.Close(true);
            }

            /// <summary>
            /// Focuses a random buildable or landmark entity; when none exists nothing is focused,
            /// but the screen still logs and closes.
            /// </summary>
            private void OnShowMeButtonOnRandomEntity() {
                if (screen.audioManager != null) {
                    screen.audioManager.PlaySound("UI/Button", string.Empty);
                }
                List<string> entitiesTypes = new List<string>();
                entitiesTypes.Add("et_buildable");
                entitiesTypes.Add("et_landmark");

                Entity randomBuildable = Princess.Utils.Service.Get<Location>().GetRandomEntity(entitiesTypes, false);
                if (randomBuildable != null) {
                    GuidanceUtil.ShowMeEntity(randomBuildable);
                }

                LogNavigationAction();

                screen.Close(true);
            }

            /// <summary>
            /// Focuses the first entity that matches the objective's ShowMeTarget, if any.
            /// </summary>
            private void OnShowMeButtonOnEntity() {
                if (screen.audioManager != null) {
                    screen.audioManager.PlaySound("UI/Button", string.Empty);
                }
                if (!string.IsNullOrEmpty(questItem.ShowMeTarget)) {
                    Entity questEntity = Princess.Utils.Service.Get<Location>().GetFirstEntity(questItem.ShowMeTarget);
                    if (questEntity != null) {
                        GuidanceUtil.ShowMeEntity(questEntity);
                    }
                }

                LogNavigationAction();

                screen.Close(true);
            }

            /// <summary>
            /// Focuses a random decor entity, on the same terms as the random buildable handler.
            /// </summary>
            private void OnShowMeButtonMoveAnyDecor() {
                if (screen.audioManager != null) {
                    screen.audioManager.PlaySound("UI/Button", string.Empty);
                }
                List<string> decors = new List<string>();
                decors.Add("et_decor");

                Entity randomDecor = Princess.Utils.Service.Get<Location>().GetRandomEntity(decors, false);
                if (randomDecor != null) {
                    GuidanceUtil.ShowMeEntity(randomDecor);
                }

                LogNavigationAction();

                screen.Close(true);
            }

            /// <summary>
            /// Records a "go" navigation tagged with this row's daily objective uid.
            /// </summary>
            private void LogNavigationAction() {
                BI bi = Princess.Utils.Service.Get<BI>();
                if (bi != null) {
                    bi.SendNavigationAction("go", "daily_quest_log", dailyUid);
                }
            }

            protected override void OnUnload() {
                base.OnUnload();
            }
        }
    }
}
