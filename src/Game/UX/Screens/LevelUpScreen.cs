/*
 * Shows the level reached, the rewards for graduating from the previous level, and a capped set of
 * unlocked entities, then spawns reward doobers on close. On load it builds the reward grid from
 * the previous level's graduation data, wires the collect button to Close, and fills the unlock
 * grid by grouping unlocks into characters, buildings, landmarks and decor, taking them in that
 * order up to a shared cap. When the prefab has a reward bonus container the cap drops from three
 * to two and a hard-currency tile is appended. Close spawns the doobers only on its first call.
 */
using Fabric;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX.Elements;
using Princess.Game.UX.Elements.Container;
using Princess.Utils;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    public class LevelUpScreen : ClosableScreen
    {
        private const string PREFAB_PATH = "UI/Prefab/levelup/ui_level_up";
        private const string LEVEL_TEXT = "title_level_text";
        private const string REWARD_GRID = "reward_grid";
        private const string COLLECT_BUTTON = "collect_button";
        private const string NEW_UNLOCK_GRID = "new_unlock_grid";
        private const string LEVEL_UP_HARD_CURRENCY = "reward_bonus_container";

        private Text levelText;
        private ItemContainer rewardsContainer;
        private ItemContainer unlocksContainer;
        /// <summary>
        /// Kept for Close, which spawns one doober per reward string; stays null when the previous
        /// level has no graduation data.
        /// </summary>
        private IEnumerable<string> levelUpRewards;
        private int level;
        /// <summary>
        /// Graduation data is looked up by the level before the new one; level 5 reads the entry
        /// for 4.
        /// </summary>
        private int previousLevel;
        /// <summary>
        /// Keeps doobers from spawning again when Close runs a second time.
        /// </summary>
        private bool closed;
        /// <summary>
        /// True when the prefab has the bonus container; it lowers the unlock cap and adds the
        /// hard-currency tile.
        /// </summary>
        private bool isUpdatedVersion;
        /// <summary>
        /// Cap shared by all four unlock categories; LoadUnlockGrid lowers it to 2 in the updated
        /// layout.
        /// </summary>
        private int MAX_UNLOCKS = 3;

        public LevelUpScreen(int level) : base(PREFAB_PATH, true)
        {
            this.level = level;
            previousLevel = level - 1;
        }

        protected override DepthLayer Layer { get { return DepthLayer.WINDOW; } }
        public override string ScreenTypeName { get { return "LevelUpScreen"; } }
        protected override bool BlockCloseDuringTutorial { get { return false; } }
        public override ScreenQueueOrder ScreenQueueOrder { get { return ScreenQueueOrder.LEVEL_UP_SCREEN; } }

        /// <summary>
        /// Only the element's presence decides; the found object is not used.
        /// </summary>
        private bool FindUpdatedVersionComponents()
        {
            GameObject hardCurrencyComponent;
            if (TryGetElement(LEVEL_UP_HARD_CURRENCY, out hardCurrencyComponent))
            {
                return true;
            }

            return false;
        }
        
        private void LoadRewardGrid()
        {
            rewardsContainer = GetElement<ItemContainer>(REWARD_GRID);
            rewardsContainer.Start();
            rewardsContainer.Clear();
        }

        private void LoadUIElements()
        {
            Button collectButton = GetElement<Button>(COLLECT_BUTTON);
            // Collect only closes; the doobers come from Close.
            collectButton.onClick.AddListener(CollectRewards);
        }

        /// <summary>
        /// Each reward string is parsed into an amount, base item name and operation; the operation
        /// is not used here.
        /// </summary>
        private void LoadRewardGridItems(IEnumerable<string> rewards)
        {
            this.levelUpRewards = rewards;
            rewardsContainer.Clear();

            var data = Service.Get<GameData>();

            foreach (string reward in rewards)
            {
                int amount;
                string baseName;
                GameData.ScalarOperation op;
                // A reward whose base item is missing, or is not a GameItem, is not shown in the
                // grid, since the UXLevelUpRewardItem constructor reads its Uid.
                GameData.ParseReward(reward, out amount, out baseName, out op);

                BaseItem baseItem;
                data.TryGetItem(baseName, out baseItem);
                GameItem gameItem = baseItem as GameItem;
                if (gameItem == null)
                {
                    continue;
                }

                UXLevelUpRewardItem item = new UXLevelUpRewardItem(rewardsContainer, this, gameItem, amount);
                rewardsContainer.AddItem(item);
            }

            rewardsContainer.FitContents(true);
        }

        /// <summary>
        /// Category order sets priority: characters fill the cap first, then buildings, landmarks
        /// and decor. Example: cap 3 with 1 character and 4 buildings shows the character and the
        /// first 2 buildings.
        /// </summary>
        private void LoadUnlockableItems(int unlockLevel)
        {
            unlocksContainer = GetElement<ItemContainer>(NEW_UNLOCK_GRID);
            unlocksContainer.Start();
            unlocksContainer.Clear();

            IEnumerable<EntityItem> unlockItems = EntityTable.GetUnlockableBuildings(unlockLevel);
            List<EntityItem> characterList = new List<EntityItem>();
            List<EntityItem> buildingsList = new List<EntityItem>();
            List<EntityItem> landmarkList = new List<EntityItem>();
            List<EntityItem> decorList = new List<EntityItem>();
            int count = 0;

            foreach (EntityItem item in unlockItems)
            {
                // An item whose CharacterIcon is not the empty string, null included, counts as a
                // character whatever its EntityType; items of other types land in no list.
                if (!string.Empty.Equals(item.CharacterIcon))
                {
                    characterList.Add(item);
                }
                else if ("et_buildable".Equals(item.EntityType))
                {
                    buildingsList.Add(item);
                }
                else if ("et_landmark".Equals(item.EntityType))
                {
                    landmarkList.Add(item);
                }
                else if ("et_decor".Equals(item.EntityType))
                {
                    decorList.Add(item);
                }
            }

            // Must run before LoadUnlockGrid, which reads it to set the cap.
            isUpdatedVersion = FindUpdatedVersionComponents();

            LoadUnlockGrid(characterList, ref count);
            LoadUnlockGrid(buildingsList, ref count);
            LoadUnlockGrid(landmarkList, ref count);
            LoadUnlockGrid(decorList, ref count);
            
            // The currency tile comes after the unlocks and does not count against the cap, so the
            // updated layout shows at most 2 unlocks plus it.
            if (isUpdatedVersion)
            {
                UXHardCurrencyItem currencyItem = new UXHardCurrencyItem(unlocksContainer, this);
                unlocksContainer.AddItem(currencyItem);
            }
            unlocksContainer.FitContents(true);
        }

        /// <summary>
        /// count carries across calls so the cap covers all categories together; once reached, each
        /// later list adds nothing.
        /// </summary>
        private void LoadUnlockGrid(List<EntityItem> list, ref int count)
        {
            if (isUpdatedVersion)
            {
                // Assigned on every call; the field stays 2 once set.
                MAX_UNLOCKS = 2;
            }
            if (list.Count > 0 && count < MAX_UNLOCKS)
            {
                for (int i = 0; i < list.Count && count < MAX_UNLOCKS; i++)
                {
                    UXLevelUnlockItem unlockItem = new UXLevelUnlockItem(unlocksContainer, this, list[i]);
                    unlocksContainer.AddItem(unlockItem);
                    count += 1;
                    if (count == MAX_UNLOCKS)
                    {
                        break;
                    }
                }
            }
        }

        private void CollectRewards()
        {
            Close();
        }

        public IEnumerable<string> GetRewards(LevelGraduationItem levelItem)
        {
            return levelItem.Rewards;
        }

        protected override void OnScreenLoaded()
        {
            Service.Get<AudioManager>().PlaySound( "UI/LevelUp", "#18 Levelup Screen" );
            
            base.OnScreenLoaded();
            closed = false;

            LoadRewardGrid();
            LoadUIElements();

            levelText = GetElement<Text>(LEVEL_TEXT);

            LevelGraduationItem levelItem;
            // Without graduation data the level text keeps its prefab value and the reward grid
            // stays empty.
            if ( Service.Get<GameData>().TryGetLevelGraduationData( previousLevel, out levelItem ) )
            {
                levelText.text = this.level.ToString();
                IEnumerable<string> rewards = GetRewards( levelItem );
                LoadRewardGridItems( rewards );
            }

            // Unlocks use the new level itself, while rewards use previousLevel.
            LoadUnlockableItems(this.level);
            tutorialSegmentCompleted = true;
            
            //Play screen close button click sound. Derived class can override and reset the value. ex. Lootbox
            WillPlayCloseButtonClick = true;
        }

        /// <summary>
        /// The first call spawns one doober per reward string from the reward grid's transform;
        /// later calls skip that but still reach base.Close.
        /// </summary>
        public override void Close(object modalResult = null)
        {
            if ( !closed )
            {
                closed = true;

                //And the rest is just grading animations to make you feel all warm inside.
                var dooberCount = 0;

                if (this.levelUpRewards != null)
                {
                    foreach (var rewardPath in this.levelUpRewards )
                    {
                        // Each doober gets the raw reward string, not the parsed item.
                        Service.Get<ScreenManager>().CreateUiDoober( rewardsContainer.gameObject.transform, rewardPath );
                        dooberCount += 1;
                    }
                }
            }

            base.Close(modalResult);
        }
            
        /// <summary>
        /// Reward tile; its element id is the prefix plus the item uid.
        /// </summary>
        public class UXLevelUpRewardItem : ContainerItem<LevelUpScreen>
        {
            private const string LEVEL_UP_ITEM_PREFIX = "level_up_reward_item_";
            private const string REWARD_ICON = "reward_icon";
            private const string CHARACTER_ICON = "new_unlock_character_icon";
            private const string REWARD_TEXT = "reward_count";

            private GameItem rewardItem;
            private int amountRewarded;

            public UXLevelUpRewardItem(ItemContainer itemGrid, LevelUpScreen screen, GameItem rewardItem, int amountRewarded)
                : base(LEVEL_UP_ITEM_PREFIX + rewardItem.Uid, itemGrid, screen)
            {
                this.rewardItem = rewardItem;
                this.amountRewarded = amountRewarded;
            }
            
            protected override void BuildMainElements()
            {
                Image rewardIcon = Container.GetSubElement<Image>(this.elementId, REWARD_ICON);
                // A missing icon hides the image; the amount is always shown.
                if (string.IsNullOrEmpty(rewardItem.Icon))
                {
                    rewardIcon.gameObject.SetActive(false);
                }
                else
                {
                    LoadIcon(rewardIcon, "UI/Textures/Icons/" + rewardItem.Icon);
                }
                
                Text amountText = Container.GetSubElement<Text>(this.elementId, REWARD_TEXT);
                amountText.text = amountRewarded.ToString();
                amountText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Bonus tile with a fixed element id, tied to no item.
        /// </summary>
        public class UXHardCurrencyItem : ContainerItem<LevelUpScreen>
        {
            private const string LEVEL_UP_HARD_CURRENCY = "level_up_unlock_hardCurrency";
            private const string UNLOCK_ICON = "new_unlock_icon";
            private const string HARD_CURRENCY_ICON_ASSET = "hard_currency";
            private const string REWARD_BONUS_CONTAINER = "reward_bonus_container";
            private const string REWARD_BONUS = "reward_bonus";
            private const string BONUS_TEXT = "bonus_text";

            public UXHardCurrencyItem(ItemContainer itemGrid, LevelUpScreen screen)
                : base(LEVEL_UP_HARD_CURRENCY, itemGrid, screen)
            {
                
            }

            protected override void BuildMainElements()
            {
                // Hides the normal unlock icon, shows the bonus icon's parent and loads the hard
                // currency texture into it; missing elements are skipped.
                Image iconElement = Container.GetSubElement<Image>(this.elementId, UNLOCK_ICON);
                if (iconElement != null)
                {
                    iconElement.gameObject.SetActive(false);
                }
                Image hardCurrencyIcon = Container.GetSubElement<Image>(this.elementId, REWARD_BONUS);
                if(hardCurrencyIcon != null)
                {
                    hardCurrencyIcon.gameObject.transform.parent.gameObject.SetActive(true);
                    LoadIcon(hardCurrencyIcon, "UI/Textures/Icons/" + HARD_CURRENCY_ICON_ASSET);
                }
            }
        }

        public class UXLevelUnlockItem : ContainerItem<LevelUpScreen>
        {
            private const string LEVEL_UP_UNLOCK_PREFIX = "level_up_unlock_";
            private const string UNLOCK_ICON = "new_unlock_icon";
            private const string CHARACTER_ICON = "new_unlock_character_icon";
            private const string UNLOCK_TEXT = "new_unlock_title";

            private GameItem unlockItem;

            public UXLevelUnlockItem(ItemContainer itemGrid, LevelUpScreen screen, GameItem unlockItem)
                : base(LEVEL_UP_UNLOCK_PREFIX + unlockItem.Uid, itemGrid, screen)
            {
                this.unlockItem = unlockItem;
            }

            protected override void BuildMainElements()
            {
                Image iconElement = Container.GetSubElement<Image>(this.elementId, UNLOCK_ICON);
                Text unlockText = Container.GetSubElement<Text>(this.elementId, UNLOCK_TEXT);

                // With no icon the image hides and the title is not set either.
                if (string.IsNullOrEmpty(unlockItem.Icon))
                {
                    iconElement.gameObject.SetActive(false);
                }
                else
                {
                    LoadIcon(iconElement, "UI/Textures/Icons/" + unlockItem.Icon);
                    unlockText.text = unlockItem.Title;
                }

                // Tiles here come from EntityTable as EntityItems, so the cast succeeds for each
                // of them.
                InitCharacterIcon(unlockItem as EntityItem);
            }

            /// <summary>
            /// Shows the character image only when CharacterIcon is not empty, then loads the
            /// portrait of the character reward's default outfit; a missing reward, character or
            /// outfit leaves the image shown without a new texture.
            /// </summary>
            private void InitCharacterIcon( EntityItem unlockItem )
            {
                Image characterIcon = Container.GetSubElement<Image>( this.elementId, CHARACTER_ICON);

                if (string.Empty.Equals(unlockItem.CharacterIcon))
                {
                    characterIcon.gameObject.SetActive(false);
                }
                else
                {
                    characterIcon.gameObject.SetActive(true);
                    GameData gameData = Service.Get<GameData>();
                    
                    if (unlockItem == null || string.IsNullOrEmpty(unlockItem.CharacterReward))
                    {
                        return;
                    }
                    CharacterItem characterReward = gameData.GetItem<CharacterItem>(unlockItem.CharacterReward);
                    if (characterReward == null)
                    {
                        return;
                    }
                    // Get default outfit for this character so we can load its portrait, if available
                    OutfitItem defaultOutfit = gameData.GetItem<OutfitItem>(characterReward.DefaultOutfit);
                    if (defaultOutfit != null && !string.IsNullOrEmpty(defaultOutfit.FullPortrait))
                    {
                        LoadIcon(characterIcon, "UI/Textures/ui_character/" + defaultOutfit.LowResPortrait);
                    }
                }
            }
        }
    }
}
