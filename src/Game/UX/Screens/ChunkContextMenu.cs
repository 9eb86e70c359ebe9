/*
 * Shows the unlock panel for a world chunk, anchored to the owning entity. The constructor parses
 * the chunk's first cost entry into an amount and an item type. When the prefab loads,
 * LoadUIElements fills the title, unlock time, level and cost texts and picks the locked or
 * reachable background and requirement wording. It also wires the unlock and close buttons and
 * fills a grid with one mystery icon per clearable entity of the owner's chunk module. An Animator
 * bool switches between the rewards view and the requirements view. Close runs once per load; a
 * true result may create the chunk's unlock indicator and open the speed-up screen.
 */
using Fabric;

using UnityEngine;
using UnityEngine.UI;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.UX.Elements.Container;
using Princess.Game.World;
using Princess.Game.World.Module;

namespace Princess.Game.UX.Screens
{
    public class ChunkContextMenu : WorldScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_chunk_unlock_2";
        private const string NAME_TEXT = "name_text";
        private const string CHECK_LEFT = "soft_currency_check_icon";
        private const string CHECK_RIGHT = "level_check_icon";
        private const string UNLOCK_AMOUNT_TEXT = "soft_currency_amount_text";
        private const string UNLOCK_LEVEL_TEXT = "level_text";
        private const string UNLOCK_CHUNK_BUTTON = "unlock_chunk_button";
        private const string UNLOCK_CHUNK_TIME_TEXT = "unlock_chunk_time_text";
        private const string UNLOCK_CHUNK_INVALID_IMAGE = "unlock_chunk_invalid_button";
        private const string REWARD_INFO_BUTTON = "reward_info_button";
        private const string REQUIREMENT_BUTTON = "requirement_button";
        private const string REQUIREMENT_TEXT = "requirement_text";
        private const string UI_CHUNK_UNLOCK_CONTAINER = "ui_chunk_unlock_animation_controller";
        private const string UI_REWARDS_TEXT = "str_ui_chunk_unlock_clearable_text";
        private const string REWARD_GRID = "entity_rewards_grid";
        private const string CLOSE_BUTTON = "close_button";
        private const string CLOSE_BUTTON2 = "close_button2";
        
        private const string CHUNK_UNLOCK_BG = "bg_box";
        private const string CHUNK_LOCK_BG = "bg_adjacent_box";
        private const string UNLOCK_SOFT_ICON = "soft_currency_icon";

        //UIStringKeys
        private const string REACH_LEVEL_STRING_UID = "chunk_unlock_screen_reach_level";
        private const string UI_REQUIREMENTS_TEXT_UID = "str_ui_chunk_unlock_requirements_text";
        private const string UI_UNREACHABLE_TEXT_UID = "str_ui_chunk_unlock_prerequisites_text";

        public string chunkName;
        /// <summary>
        /// Set by Close and cleared on each load, so Close's side effects run at most once per
        /// load.
        /// </summary>
        private bool closed;
        private int costAmount;
        private string costType;
        private Text timerText;
        private Text requirementText;
        private Animator uiAnimator;

        private ItemContainer rewardContainer;
        private Entity owner;
        private ChunkItem.Instance chunk;

        public ChunkContextMenu(Entity owner, ChunkItem.Instance chunk) : 
            base(PREFAB_PATH, owner.Transform, true)
        { 
            this.owner = owner;
            this.chunk = chunk;
            LoadCostVariables();
        }

        public override string ScreenTypeName { get { return "ChunkContextMenu"; } }

        /// <summary>
        /// Depends on root, which exists once the prefab has loaded; InitializeRewardInfoButtons
        /// and both reward toggles use the uiAnimator found here.
        /// </summary>
        private void InitializeUIChunkUnlockAnimator()
        {
            GameObject uiUnlockGameObject = UnityUtils.FindGameObject(root, UI_CHUNK_UNLOCK_CONTAINER);
            uiAnimator = uiUnlockGameObject.GetComponent<Animator>();
        }

        /// <summary>
        /// With clearable entities, the info button opens the reward view and the requirement
        /// button returns from it, starting in the requirements view. With none, the animator plays
        /// the no-reward state and neither listener is added.
        /// </summary>
        private void InitializeRewardInfoButtons()
        {
            EntityChunkModule chunkModule = owner.GetModule<EntityChunkModule>();
            var clearableEntities = chunkModule.GetClearableEntities();

            Button rewardInfoButton = GetElement<Button>(REWARD_INFO_BUTTON);

            if (clearableEntities.Count > 0)
            {
                rewardInfoButton.onClick.AddListener(ShowClearableReward);

                Button requirementButton = GetElement<Button>(REQUIREMENT_BUTTON);
                requirementButton.onClick.AddListener(HideClearableReward);

                SetGameObjectState(REWARD_INFO_BUTTON, true);
                SetGameObjectState(REQUIREMENT_BUTTON, false);
            }
            else
            {
                uiAnimator.Play("chunkNoReward");
            }
        }

        /// <summary>
        /// Swaps to the rewards view: the animator bool drives the panel, the info button is hidden
        /// in favour of the button that leads back, and the shared requirement text now carries the
        /// rewards caption.
        /// </summary>
        private void ShowClearableReward()
        {
            uiAnimator.SetBool("rewardsShow", true);
            // Hide reward info buttons
            SetGameObjectState(REWARD_INFO_BUTTON, false);

            SetGameObjectState(REQUIREMENT_BUTTON, true);
            requirementText.text = Service.Get<Princess.Game.Data.StringData>().GetString(UI_REWARDS_TEXT);
        }

        /// <summary>
        /// Undoes ShowClearableReward and recomputes the wording with the same test LoadUIElements
        /// uses. A locked chunk next to an unlocked one gets the requirements text; any other chunk
        /// gets the unreachable text.
        /// </summary>
        private void HideClearableReward()
        {
            uiAnimator.SetBool("rewardsShow", false);
            // Show reward info buttons
            SetGameObjectState(REWARD_INFO_BUTTON, true);

            SetGameObjectState(REQUIREMENT_BUTTON, false);

            if (chunk.IsLocked && chunk.HasUnlockedNeighbor)
                requirementText.text = Service.Get<StringData>().GetString(UI_REQUIREMENTS_TEXT_UID);
            else
                requirementText.text = Service.Get<StringData>().GetString(UI_UNREACHABLE_TEXT_UID);
        }

        /// <summary>
        /// Unlike the base context menu, an empty first entry is not skipped: the loop parses only
        /// the first entry and stops. With no cost list, costAmount stays 0 and costType stays
        /// null.
        /// </summary>
        private void LoadCostVariables()
        {
            if (chunk.Item.Cost == null)
            {
                return;
            }
            // Only using the first item in costs.
            foreach (string costString in chunk.Item.Cost)
            {
                GameData.ScalarOperation operation;
                GameData.ParseReward(costString, out costAmount, out costType, out operation);

                break;
            }
        }

        protected override void OnScreenLoaded()
        {
            // Cleared so Close can run again for this load.
            closed = false;
            LoadUIElements();
            base.OnScreenLoaded();
        }

        private void LoadUIElements()
        {
            Text unlockAmount = GetElement<Text>(UNLOCK_AMOUNT_TEXT);
            Text unlockLevel = GetElement<Text>(UNLOCK_LEVEL_TEXT);
            Text title = GetElement<Text>(NAME_TEXT);

            title.text = chunk.Item.Title;
            
            // Optional element: requirementText stays null when it is missing, hence the null
            // checks below.
            TryGetElement(REQUIREMENT_TEXT, out requirementText);
            
            timerText = GetElement<Text>(UNLOCK_CHUNK_TIME_TEXT);
            timerText.text = Utilities.FormatTimeLargestMeasurementOnly(chunk.Item.ChunkUnlockTime);

            Button unlockButton = GetElement<Button>(UNLOCK_CHUNK_BUTTON);
            Button closeButton = GetElement<Button>(CLOSE_BUTTON);
            
            GameObject lockBackground;
            GameObject unlockBackground;

            // The backgrounds are only touched when both exist; both are hidden first, then
            // exactly one is shown.
            if (TryGetElement(CHUNK_LOCK_BG, out lockBackground) && TryGetElement(CHUNK_UNLOCK_BG, out unlockBackground))
            {
                lockBackground.SetActive(false);
                unlockBackground.SetActive(false);

                if (chunk.IsLocked && chunk.HasUnlockedNeighbor)
                {
                    unlockBackground.SetActive(true);
                    if (requirementText != null)
                    {
                        requirementText.text = Service.Get<StringData>().GetString(UI_REQUIREMENTS_TEXT_UID);
                    }
                }
                else
                {
                    lockBackground.SetActive(true);
                    if (requirementText != null)
                    {
                        requirementText.text = Service.Get<StringData>().GetString(UI_UNREACHABLE_TEXT_UID);
                    }
                }
            }

            Button secondaryCloseButton;
            // The secondary close button is optional and, like the main one, closes with a false
            // result, so nothing unlocks.
            if (TryGetElement(CLOSE_BUTTON2, out secondaryCloseButton))
            {
                secondaryCloseButton.onClick.AddListener(()=>Close(false));
            }

            // The level caption is the localized prefix followed by the chunk's unlock level,
            // separated by a space.
            unlockLevel.text = string.Format("{0} {1}", Service.Get<StringData>().GetString(REACH_LEVEL_STRING_UID), chunk.Item.UnlockLevel);
            unlockAmount.text = costAmount.ToString();

            // The cost icon is shown only when costType resolves to a GameItem with a non-empty
            // Icon. Such an item with no icon hides the image; a failed lookup or a non-GameItem
            // leaves the image as the prefab had it.
            BaseItem item;
            Service.Get<GameData>().TryGetItem(costType, out item);

            if (item != null)
            {
                GameItem gameItem = item as GameItem;
                
                if (gameItem != null)
                {
                    Image image;

                    if (TryGetElement(UNLOCK_SOFT_ICON, out image))
                    {
                        if (string.IsNullOrEmpty(gameItem.Icon))
                        {
                            image.gameObject.SetActive(false);
                        }
                        else
                        {
                            image.gameObject.SetActive(true);
                            LoadIcon(image, "UI/Textures/Icons/" + gameItem.Icon);
                        }
                    }
                }
            }

            Image invalidImage = GetElement<Image>(UNLOCK_CHUNK_INVALID_IMAGE);
            // The unlock button gets a listener only when the chunk can unlock without paying;
            // otherwise the invalid overlay is shown and clicks do nothing.
            if (chunk.CanUnlockWithoutPaying)
            {
                invalidImage.gameObject.SetActive(false);
                unlockButton.onClick.AddListener(UnlockChunk);
            }
            else
            {
                invalidImage.gameObject.SetActive(true);
            }
            
            closeButton.onClick.AddListener(delegate
                                               {
                                                   Close(false);
                                               });

            // Order matters: the grid must be fetched before LoadRewardGridItems fills it, and the
            // animator must be found before InitializeRewardInfoButtons may play on it.
            LoadRewardGrid();
            SetCheckMarks();

            InitializeUIChunkUnlockAnimator();
            InitializeRewardInfoButtons();

            LoadRewardGridItems();
        }

        /// <summary>
        /// Starts the container explicitly before use and empties it.
        /// </summary>
        private void LoadRewardGrid()
        {
            rewardContainer = GetElement<ItemContainer>(REWARD_GRID);
            rewardContainer.Start();
            rewardContainer.Clear();
        }

        /// <summary>
        /// Clears again, so a repeated call does not duplicate items. A missing module or list
        /// leaves the grid empty. Each id appends the loop index to the entity UID by string
        /// concatenation, so two entities sharing UID tree become tree0 and tree1 and get distinct
        /// prefixed element names.
        /// </summary>
        private void LoadRewardGridItems()
        {
            rewardContainer.Clear();

            EntityChunkModule chunkModule = owner.GetModule<EntityChunkModule>();

            if (chunkModule == null)
            {
                return;
            }

            var clearableEntities = chunkModule.GetClearableEntities();

            if (clearableEntities == null)
            {
                return;
            }

            for (int i = 0; i < clearableEntities.Count; i++)
            {
                UXClearableRewardItem clearableRewardItem = new UXClearableRewardItem(rewardContainer, this, clearableEntities[i].UID + i);
                rewardContainer.AddItem(clearableRewardItem);
            }
            rewardContainer.FitContents();
        }

        /// <summary>
        /// A missing element logs a warning and is skipped instead of throwing.
        /// </summary>
        private void SetGameObjectState(string elementName, bool state)
        {
            GameObject gameObject;

            if (!TryGetElement(elementName, out gameObject))
            {
                Log.Warning("Unable to find object {0}", elementName);
                return;
            }
            gameObject.SetActive(state);
        }

        /// <summary>
        /// The left check mark shows only when the cost can be paid, and the right one only when
        /// HasUnlockLevelRequirement is true.
        /// </summary>
        private void SetCheckMarks()
        {
            PlayerData playerData = Service.Get<PlayerData>();
            int playerLevel = playerData.GetScalar("level");

            Image leftImage = GetElement<Image>(CHECK_LEFT);
            Image rightImage = GetElement<Image>(CHECK_RIGHT);

            leftImage.gameObject.SetActive(chunk.CanPayCost);
            rightImage.gameObject.SetActive(chunk.HasUnlockLevelRequirement);
        }

        /// <summary>
        /// Rechecks the condition at click time before closing with a true result.
        /// </summary>
        public void UnlockChunk()
        {
            if (chunk.CanUnlockWithoutPaying)
            {
                Close(true);
            }
        }

        /// <summary>
        /// resultModal is unboxed as bool, so callers pass true or false: true from UnlockChunk and
        /// false from the close buttons. On true, the indicator is created only if the cost can be
        /// paid. The speed-up screen opens for the owner when the tutorial scalar equals 1. Both
        /// happen before the base close.
        /// </summary>
        public override void Close(object resultModal)
        {
            if (!closed)
            {
                closed = true;
                if((bool)resultModal)
                {
                    if (chunk.CanPayCost)
                    { 
                        chunk.CreateChunkUnlockIndicator();
                    }
                    if (Service.Get<PlayerData>().GetScalar("tutorial_show_speedup_screen") == 1)
                         Service.Get<ScreenManager>().ShowSpeedUpScreen(owner);
                }
                base.Close(resultModal);
            }
        }

        // UI ELEMENT CLASSES -------------------------------------------------
        public class UXClearableRewardItem : ContainerItem<ChunkContextMenu>
        {
            private const string CLEARABLE_ITEM_PREFIX = "clearable_reward_item_";
            private const string REWARD_ICON = "entity_item_reward_icon";
            private const string REWARD_ICON_RESOURCE = "mysteryReward";

            public UXClearableRewardItem(ItemContainer itemGrid, ChunkContextMenu screen, string uid) : 
                base(CLEARABLE_ITEM_PREFIX + uid, itemGrid, screen)
            {

            }

            /// <summary>
            /// Every reward item shows the same mystery reward icon, whatever the entity; only the
            /// element id differs.
            /// </summary>
            protected override void BuildMainElements()
            {
                Image image = Container.GetSubElement<Image>(elementId, REWARD_ICON);
                LoadIcon(image, "UI/Textures/Icons/" + REWARD_ICON_RESOURCE);
            }
        }
    }
}
