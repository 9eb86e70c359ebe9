/*
 * Presents a finished quest: its title, end description, giver portrait and a grid of rewards,
 * plus an event marker and quest chain progress when the quest has them. OnScreenLoaded looks the
 * quest up by uid, and each loader copes with a missing quest item. Rewards are shown flying off
 * only at Close, which fires a doober for each grid item. For the last quest in a chain, Close
 * also fires one doober per chain reward from a fixed target element. When the quest belongs to a
 * chain, a QuestChainProgress helper plays its flow and keeps the screen from closing until that
 * flow calls back.
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Screens.ScreenHelpers;
using Princess.Plugin;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// Displayed when a quest is completed by a player.
    /// </summary>
    public class QuestCompleteScreen : ClosableScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/quest/ui_quest_complete";

        private const string QUEST_TITLE_TEXT = "quest_title_text";
        private const string QUEST_DESCRIPTION_TEXT = "character_text";
        private const string CHARACTER_IMAGE = "character_image";
        private const string CHAIN_COMPLETE_REWARD_TARGET = "quest_chain_reward_target";
        private const string EVENT_CONTAINER = "quest_complete_event_container";

        private string questUid;
        /// <summary>
        /// Built in LoadRewardGrid; Close walks it, so Close expects the screen to have loaded
        /// first.
        /// </summary>
        private UXGrid rewardItemGrid;
        private QuestItem questItem;
        private AudioManager audioManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="QuestCompleteScreen"/> class.
        /// </summary>
        public QuestCompleteScreen(string questUid) : base(PREFAB_PATH, true)
        {
            this.questUid = questUid;
        }

        /// <summary>
        /// Access to the Closing state so we can determine if it should be hidden
        /// </summary>
        public bool Closing { get; private set; }

        /// <summary>
        /// Tells where the screen is positioned regarding other screens.
        /// </summary>
        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        /// <summary>
        /// This name is associated with the screen so that it can be closed from external code.
        /// </summary>
        public override string ScreenTypeName
        {
            get { return "QuestCompleteScreen"; }
        }

        /// <summary>
        /// Describes in which order the screen is getting queued for presentation.
        /// </summary>
        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return ScreenQueueOrder.QUEST_COMPLETE_SCREEN; }
        }

        protected override bool BlockCloseDuringTutorial
        {
            get { return false; }
        }

        /// <summary>
        /// Called when screen is presented to the user. Must be defined in subclasses.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            Closing = false;//we are not closing yet
            // When questItem is null after this lookup, the title, description and event container
            // keep their prefab content.
            Service.Get<GameData>().TryGetItem(questUid, out questItem);

            if (questItem != null)
            {
                Text titleText;

                if (TryGetElement(QUEST_TITLE_TEXT, out titleText))
                {
                    titleText.text = questItem.QuestTitle;
                }

                Text bodyText;

                if (TryGetElement(QUEST_DESCRIPTION_TEXT, out bodyText))
                {
                    bodyText.text = questItem.EndDescription;
                }

                GameObject eventContainer;

                // The event container is shown only for event quests and hidden otherwise.
                if (TryGetElement(EVENT_CONTAINER, out eventContainer))
                {
                    eventContainer.SetActive(questItem.IsEventItem);
                }

            }
            // The grid, portrait and chain loaders run even without a quest item, and each checks
            // for that case itself.
            LoadRewardGrid();

            LoadCharacter();

            // load quest chain items
            LoadQuestChain();

            audioManager = Service.Get<AudioManager>();
            if (audioManager != null)
            {
                audioManager.PlaySound("UI/QuestComplete");
            }
        }

        /// <summary>
        /// Load the appropriate character for the quest.
        /// </summary>
        private void LoadCharacter()
        {
            // load the giver image here.
            if (questItem == null || string.IsNullOrEmpty(questItem.QuestGiverOutfit))
            {
                return;
            }
            // A missing quest, outfit uid, outfit or portrait name each leave the character image
            // as the prefab has it.
            OutfitItem giverOutfit = Service.Get<GameData>().GetItem<OutfitItem>(questItem.QuestGiverOutfit);
            if (giverOutfit == null || string.IsNullOrEmpty(giverOutfit.FullPortrait))
            {
                return;
            }

            Image characterImage = GetElement<Image>(CHARACTER_IMAGE);
            LoadIcon(characterImage, "UI/Textures/dialogue_character/" + giverOutfit.FullPortrait);
        }

        private void LoadRewardGrid()
        {
            // The grid is cleared before filling so that only this quest's rewards appear; it
            // stays empty when there is no quest item.
            rewardItemGrid = GetElement<UXGrid>("reward_grid");
            rewardItemGrid.SetTemplateItem("reward_item_template");
            rewardItemGrid.Clear();

            if (questItem != null)
            {
                int idx = 0;

                foreach (string reward in questItem.Rewards)
                {
                    int amount;
                    string itemuid;
                    GameData.ScalarOperation operation;

                    // Each reward string gives an amount and an item uid; the operation is
                    // ignored, so the count shown is the raw amount.
                    GameData.ParseReward(reward, out amount, out itemuid, out operation);

                    UXRewardItem item = new UXRewardItem(itemuid, amount, rewardItemGrid, this);
                    // idx is pre-incremented, so the first reward is added with 1, the second with
                    // 2, following the order of Rewards.
                    rewardItemGrid.AddItem(item.UXItem, item, ++idx);
                }
            }
        }

        private void LoadQuestChain()
        {
            if (questItem != null && questItem.HasQuestChain)
            {
                // Closing is disabled before the helper starts and re-enabled only in its
                // completion callback, so the screen cannot be dismissed in the middle of the
                // flow.
                AllowClose = false;
                var helper = new QuestChainProgress<QuestCompleteScreen>("complete_", this, questItem, LoadIcon);
                helper.BeginQuestCompleteFlow(() =>
                {
                    AllowClose = true;
                });
            }
        }


        /// <summary>
        /// Tells the screen to close itself.
        /// </summary>
        public override void Close(object modalResult)
        {
            // Collecting here rather than on load starts the reward doobers as the screen goes
            // away; CollectReward's flag stops a second Close from sending them again.
            rewardItemGrid.ForEachItem<UXRewardItem>(item => { item.CollectReward(); });

            // Only the final quest of a chain also pays out the chain's own rewards.
            if(questItem != null && questItem.LastInQuestChain)
            {
                var gameData = Service.Get<GameData>();
                var screenManager = Service.Get<ScreenManager>();
                if(gameData != null && screenManager != null)
                {
                    QuestChainItem questLine;
                    if(gameData.TryGetItem(questItem.QuestChain, out questLine) && questLine != null)
                    {
                        foreach(var reward in questLine.Rewards)
                        {
                            if(!string.IsNullOrEmpty(reward))
                            {
                                string scalar;
                                int scalarVal;
                                GameData.ScalarOperation scalarOp;
                                GameData.ParseReward(reward, out scalarVal, out scalar, out scalarOp);

                                GameObject doobTarget;
                                if(TryGetElement(CHAIN_COMPLETE_REWARD_TARGET, out doobTarget) && doobTarget != null)
                                {
                                    // All chain rewards fly from the single target element,
                                    // formatted like grid rewards as amount*uid: 50 of coin gives
                                    // "50*coin". Empty reward strings and a missing target produce
                                    // no doober.
                                    screenManager.CreateUiDoober(doobTarget.transform, string.Format("{0}*{1}", scalarVal, scalar));
                                }
                            }
                        }
                    }
                }
            }

            // Marks the tutorial segment as done before the base close runs.
            tutorialSegmentCompleted = true;
            base.Close(modalResult);
        }

        /// <summary>
        /// One cell of the reward grid. It shows an item's icon, title and amount, and becomes a
        /// doober once, when the reward is collected.
        /// </summary>
        private class UXRewardItem : UXGridItem<QuestCompleteScreen>
        {
            private int count;
            private Text title;
            private Text itemCount;

            private Image rewardImage;

            /// <summary>
            /// The base receives an element id built from the item uid, plus the uid itself. count
            /// must be stored before BuildMainElements reads it.
            /// </summary>
            public UXRewardItem(string itemuid, int amount, UXGrid uxItemGrid, QuestCompleteScreen screen)
                : base("reward_item_" + itemuid, itemuid, uxItemGrid, screen)
            {
                count = amount;
                BuildMainElements();

                IsCollected = false;
            }

            public bool IsCollected { get; private set; }

            protected override string tapTipId
            {
                get { return "reward_taptip_button"; }
            }

            protected override void BuildMainElements()
            {
                // With no Item, no sub-elements are filled and the cell keeps its template
                // content.
                if (Item == null)
                {
                    return;
                }

                rewardImage = grid.GetSubElement<Image>(elementId, "reward_icon");
                LoadIcon(rewardImage, "UI/Textures/Icons/" + Item.Icon);

                // build title
                title = grid.GetSubElement<Text>(elementId, "reward_title");
                title.text = Item.Title;

                // count
                itemCount = grid.GetSubElement<Text>(elementId, "reward_count");
                // The N0 format adds group separators and drops decimals, so under an English
                // culture 12500 shows as "12,500".
                itemCount.text = string.Format("{0:N0}", count);
            }

            public void CollectReward()
            {
                // Stops a second doober from starting if Close runs more than once.
                if (IsCollected)
                {
                    return;
                }

                IsCollected = true;

                if (Item != null)
                {
                    // The static icon is hidden so that the doober, which starts at the icon's
                    // position, appears to take its place.
                    rewardImage.gameObject.SetActive(false);

                    // start doober
                    Service.Get<ScreenManager>().CreateUiDoober(rewardImage.transform,
                        string.Format("{0}*{1}", count, Item.Uid));
                }
            }
        }
    }
}
