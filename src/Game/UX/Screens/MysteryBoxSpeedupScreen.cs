/*
 * Shows a window for an entity's running timed action that lets the player pay to finish it early,
 * or collect it once its timer has run out. The constructor captures the action's end time.
 * OnScreenLoaded fills the title, buy button, reward preview, a mini currency display and a grid
 * of possible weighted rewards, then subscribes UpdateTimer to game time updates. UpdateTimer
 * recomputes the remaining time, its speed-up cost and the currency icon on each tick. When the
 * time runs out it sets timerComplete and swaps the buy container for the complete text. A buy
 * click either opens the not-enough screen, or plays a reward animation and then finishes or
 * collects through the entity's state machine before closing.
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.Tables;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX.Elements.Container;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens
{
    public class MysteryBoxSpeedupScreen : ClosableScreen
    {
        public MysteryBoxSpeedupScreen(Entity owner)
            : base(PREFAB_PATH)
        {
            this.owner = owner;

            // The end time is read once; if the owner, its state machine or its active action is
            // null it stays 0, so the first UpdateTimer sees no remaining time and marks the timer
            // complete.
            if (this.owner != null && this.owner.StateMachine != null && this.owner.StateMachine.activeAction != null)
            {
                ownerSequenceEndTime = this.owner.StateMachine.activeAction.EndTime;
            }
        }

        protected override DepthLayer Layer
        {
            get { return DepthLayer.WINDOW; }
        }

        //-----------
		// PATHS
		//
        private const string PREFAB_PATH = "UI/Prefab/Entity/ui_mystery_box";

        //-----------
		// ELEMENTNAMES
		//
        private const string TITLE_TEXT = "mystery_box_title_text";
        private const string MAIN_ICON = "mystery_box_icon";
        private const string ANIMATION_GIFT_ICON = "gift_image";
        private const string TIMER_TEXT = "mystery_box_time_text";
        private const string BUY_BUTTON = "mystery_box_buy_button";
        private const string BUY_BUTTON_BUY_CONTAINER = "mystery_box_buy_container";
        private const string BUY_BUTTON_CURRENCY_ICON = "mystery_box_buy_currency_icon";
        private const string BUY_BUTTON_AMOUNT_TEXT = "mystery_box_buy_currency_amount_text";
        private const string COMPLETE_TEXT = "mystery_box_buy_complete_text";
        private const string POTENTIAL_REWARD_GRID = "mystery_box_grid";
        private const string ANIMATION_CONTAINER = "mystery_box_switch_animation_container";
        private const string REWARD_ANIMATION = "mysteryBoxRewardState";
        private const string REWARD_IMAGE = "mystery_box_animation_reward_icon";
        private const string REWARD_TITLE = "mystery_box_animation_reward_title_text";
        private const string REWARD_AMOUNT = "mystery_box_animation_reward_amount_text";
        private const string SOFT_HUD_ICON = "soft_currency_icon";
        private const string SOFT_HUD_TEXT = "soft_currency_text";
        private const string HARD_HUD_ICON = "hard_currency_icon";
        private const string HARD_HUD_TEXT = "hard_currency_text";

        //-----------
		// INTERNALS
        //
        private Entity owner;
        private Button buyButton;
        private GameObject buyContainer;
        private Text amountText;
        private Text timerText;
        private Text completeText;
        private Image speedupImage;
        private ItemContainer potentialRewardContainer;
        private float ownerSequenceEndTime;
        private bool timerComplete;

        /// <summary>
        /// Uid of the currency last shown on the buy icon; the icon is reloaded only when the cost
        /// switches to a different currency. It starts empty, so the first cost always loads an
        /// icon.
        /// </summary>
        private string currentSpeedUpCostUid = string.Empty;

        //--------------
        // Screen
        //
        
        public override string ScreenTypeName
        {
            get { return "MysteryBoxSpeedupScreen"; }
        }

        public override ScreenQueueOrder ScreenQueueOrder
        {
            get { return global::Princess.Game.UX.ScreenQueueOrder.SPEEDUP_SCREEN; }
        }

        /// <summary>
        /// Hides the HUD before loading and registers a modal-result handler that shows it again,
        /// so the HUD returns however the screen closes. If no ScreenManager exists the screen is
        /// not loaded at all.
        /// </summary>
        public override void Load()
        {
            ScreenManager screenManager = Service.Get<ScreenManager>();
            if (screenManager == null)
            {
                return;
            }
            
            HUD hud = screenManager.GetScreen<HUD>();

            if (hud != null)
            {
                hud.PlayHideAnimation();
            }

            OnModalResult += (result, cookie) =>
            {
                if (hud != null)
                {
                    hud.PlayShowAnimation();
                }
            };
            
            base.Load();
        }

        /// <summary>
        /// Order matters: SetPurchaseAndTimerFields fills the text fields SetTimer checks, and
        /// LoadPotentialRewardGrid assigns the container that LoadPotentialRewardGridItems fills.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            SetTitleFields();
            SetPurchaseAndTimerFields();
            LoadRewardImage();
            SetupMiniHud();
            LoadPotentialRewardGrid();
            LoadPotentialRewardGridItems();
            SetTimer();
        }

        private void SetTitleFields()
        {
            Text titleText;
            if(TryGetElement(TITLE_TEXT, out titleText))
            {
                titleText.text = this.owner.Item.Title;
            }
            Image mainIcon;
            if(TryGetElement(MAIN_ICON, out mainIcon))
            {
                LoadIcon(mainIcon, "UI/Textures/Icons/" + this.owner.Item.Icon, true);
            }
        }

        /// <summary>
        /// The buy button, icon and text fields stored here are used later by UpdateTimer and
        /// OnBuyButtonClicked. The complete text starts hidden and the buy container shown;
        /// UpdateTimer reverses both when time runs out.
        /// </summary>
        private void SetPurchaseAndTimerFields()
        {
            if(TryGetElement(BUY_BUTTON, out buyButton))
            {
                buyButton.onClick.AddListener(OnBuyButtonClicked);
            }

            TryGetElement(BUY_BUTTON_CURRENCY_ICON, out speedupImage);
            TryGetElement(TIMER_TEXT, out timerText);
            TryGetElement(BUY_BUTTON_AMOUNT_TEXT, out amountText);

            if(TryGetElement(COMPLETE_TEXT, out completeText))
            {
                completeText.gameObject.SetActive(false);
            }

            if(TryGetElement(BUY_BUTTON_BUY_CONTAINER, out buyContainer))
            {
                buyContainer.SetActive(true);
            }
        }

        /// <summary>
        /// Only the first reward of the current sequence step is previewed; the operation parsed
        /// from it is not used. A missing step or empty reward list returns quietly. A uid with no
        /// item, or an item that is not a GameItem, logs an error and leaves the preview elements
        /// unchanged.
        /// </summary>
        private void LoadRewardImage()
        {
            if (this.owner.CurrentSequenceStep == null ||
                this.owner.CurrentSequenceStep.Rewards == null ||
                this.owner.CurrentSequenceStep.Rewards.Count == 0)
                return;

            string rewardUid;
            int amount;
            GameData.ScalarOperation op;
            GameData.ParseReward(this.owner.CurrentSequenceStep.Rewards[0], out amount, out rewardUid, out op);

            //  Get UID from game item
            var gameData = Service.Get<GameData>();
            if (gameData == null)
                return;
            BaseItem baseItem;
            if (!gameData.TryGetItem(rewardUid, out baseItem))
            {
                Log.Error("Unable to find base item for rewardUid: ", rewardUid);
                return;
            }
            var item = baseItem as GameItem;
            if (item == null)
            {
                Log.Error("Unable to convert to game item for rewardUid: ", rewardUid);
                return;
            }

            //  Set icon from game item
            Image rewardIcon;
            if (TryGetElement(REWARD_IMAGE, out rewardIcon))
            {
                LoadIcon(rewardIcon, "UI/Textures/Icons/" + item.Icon, true);
            }

            //  Set title from game item
            Text rewardTitleText;
            if (TryGetElement(REWARD_TITLE, out rewardTitleText))
            {
                rewardTitleText.text = item.Title;
            }

            //  Set amount from reward
            Text rewardAmountText;
            if (TryGetElement(REWARD_AMOUNT, out rewardAmountText))
            {
                rewardAmountText.text = amount.ToString();
            }
        }

        /// <summary>
        /// Each currency pair is filled only when its PlayerScalarItem exists, and shows the icon
        /// with the player's current balance for that scalar.
        /// </summary>
        private void SetupMiniHud()
        {
            GameData gameData = Service.Get<GameData>();
            PlayerData playerData = Service.Get<PlayerData>();
            if (gameData == null || playerData == null)
            {   
                return;
            }

            PlayerScalarItem hardItem;
            if (gameData.TryGetItem("hard", out hardItem))
            {
                Image hardIcon;
                if (TryGetElement(HARD_HUD_ICON, out hardIcon))
                {
                    LoadIcon(hardIcon, "UI/Textures/Icons/" + hardItem.Icon, true);
                }

                Text hardText;
                if (TryGetElement(HARD_HUD_TEXT, out hardText))
                {
                    hardText.text = playerData.GetScalar("hard").ToString();
                }
            }

            PlayerScalarItem softItem;
            if (gameData.TryGetItem("soft", out softItem))
            {
                Image softIcon;
                if (TryGetElement(SOFT_HUD_ICON, out softIcon))
                {
                    LoadIcon(softIcon, "UI/Textures/Icons/" + softItem.Icon, true);
                }

                Text softText;
                if (TryGetElement(SOFT_HUD_TEXT, out softText))
                {
                    softText.text = playerData.GetScalar("soft").ToString();
                }
            }
        }

        /// <summary>
        /// Both text fields are required before subscribing. The immediate call with the current
        /// GameTime fills the timer and cost before the first tick arrives.
        /// </summary>
        private void SetTimer()
        {
            if (timerText == null || amountText == null)
            {
                Log.Error("No timer textfield or amount textfield in MysteryBoxSpeedupScreen");
                return;
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents == null)
            {
                Log.Error("No GameEvents in MysteryBoxSpeedupScreen");
                return;
            }

            gameEvents.GameTimeUpdate += UpdateTimer;
            UpdateTimer(gameEvents.GameTime);
        }

        public void UpdateTimer(float gameTime)
        {
            // Example: end time 1000 and game time 880 give 120 seconds remaining. If StringData
            // is missing the method returns before the completion check, so nothing on the screen
            // changes on that tick.
            float remainingTime = ownerSequenceEndTime - gameTime;

            StringData stringData = Service.Get<StringData>();
            if (stringData == null)
            {   
                return;
            }
            
            if (remainingTime <= 0.0f)
            {
                // Completion sets the amount to 0 and hides the buy container. UpdateTimer then
                // unsubscribes itself, so the screen stops updating after this.
                timerComplete = true;
                if (timerText != null)
                {
                    timerText.text = stringData.GetString("ui_entity_status_timer_complete");
                }

                if (amountText != null)
                {
                    amountText.text = "0";
                }

                if (buyContainer != null)
                {
                    buyContainer.SetActive(false);
                }

                if (completeText != null)
                {
                    completeText.gameObject.SetActive(true);
                }

                GameEvents gameEvents = Service.Get<GameEvents>();
                if (gameEvents == null)
                {
                    return;
                }

                gameEvents.GameTimeUpdate -= UpdateTimer;
            }
            else
            {
                // The cast truncates, so 59.9 s is priced as 59. The cost string is parsed into an
                // amount and a currency uid, the same way rewards are.
                var cost = SpeedUpCostTable.GetSpeedUpCost((int)remainingTime);
                string rewardUid;
                int amount;
                GameData.ScalarOperation op;
                GameData.ParseReward(cost, out amount, out rewardUid, out op);

                if (timerText != null)
                {
                    timerText.text = string.Format("{0}{1}", Utilities.FormatTimeShort((int)remainingTime), stringData.GetString("str_ui_speed_up_remaining"));
                }
                if (amountText != null)
                {
                    amountText.text = amount.ToString();
                }

                if (rewardUid != currentSpeedUpCostUid)
                {
                    if (speedupImage != null)
                    {
                        // Get UID from game item
                        var gameData = Service.Get<GameData>();
                        BaseItem baseItem;
                        if (gameData != null && gameData.TryGetItem(rewardUid, out baseItem))
                        {
                            var item = baseItem as GameItem;
                            if (item != null)
                            {
                                LoadIcon(speedupImage, "UI/Textures/Icons/" + item.Icon, true);
                            }
                        }
                    }
                }

                // Updated even when no icon could be loaded for this uid, so the load is not
                // retried until the currency changes.
                currentSpeedUpCostUid = rewardUid;
            }
        }

        private void LoadPotentialRewardGrid()
        {
            if(!TryGetElement(POTENTIAL_REWARD_GRID, out potentialRewardContainer))
            {
                Log.Error("No ItemContainer named {0} in MysteryBoxSpeedupScreen!", POTENTIAL_REWARD_GRID);
                return;
            }

            // The container is started and emptied before any items are added.
            potentialRewardContainer.Start();
            potentialRewardContainer.Clear();
        }

        /// <summary>
        /// Adds one cell per weighted reward, using the parsed uid and amount of each key; the
        /// weights themselves are not used here. FitContents runs once after all cells are added.
        /// </summary>
        private void LoadPotentialRewardGridItems()
        {
            potentialRewardContainer.Clear();

            WeightedRewardItem weightedRewardItem = this.owner.Item.WeightedRewardItem;
            if(weightedRewardItem == null)
            {
                Log.Error("Entity {0} opened MysteryBoxSpeedupScreen but does not have a WeightedRewardItem", this.owner.UID);
                return;
            }

            for (int i = 0; i < weightedRewardItem.WeightedRewards.Count; ++i)
            {
                string rewardUid;
                int amount;
                GameData.ScalarOperation op;
                GameData.ParseReward(weightedRewardItem.WeightedRewards[i].Key, out amount, out rewardUid, out op);

                UXPotentialRewardItem uxPotentialRewardItem = new UXPotentialRewardItem(potentialRewardContainer, this, rewardUid, amount);
                potentialRewardContainer.AddItem(uxPotentialRewardItem, false);
            }
            potentialRewardContainer.FitContents();
        }

        /// <summary>
        /// Grid cell for one possible reward. Its element id is the prefix plus the reward uid, and
        /// it fills the icon and title from the base class's Item along with the amount given at
        /// construction.
        /// </summary>
        public class UXPotentialRewardItem : ContainerItem<MysteryBoxSpeedupScreen>
        {
            private const string POTENTIAL_REWARD_PREFIX = "potential_reward_item_";
            private const string MAIN_ICON = "mystery_box_reward_icon";
            private const string TITLE_TEXT = "mystery_box_reward_title_text";
            private const string AMOUNT_TEXT = "mystery_box_reward_amount_text";

            private int amount;

            public UXPotentialRewardItem(ItemContainer itemContainer, MysteryBoxSpeedupScreen screen, string uid, int amount)
                : base(POTENTIAL_REWARD_PREFIX + uid, uid, itemContainer, screen)
            {
                this.amount = amount;
            }

            protected override void BuildMainElements()
            {
                Image mainIcon;
                if (Container.TryGetSubElement(elementId, MAIN_ICON, out mainIcon))
                {
                    LoadIcon(mainIcon, "UI/Textures/Icons/" + Item.Icon);
                }

                Text titleText;
                if (Container.TryGetSubElement(elementId, TITLE_TEXT, out titleText))
                {
                    titleText.text = Item.Title;
                }

                Text amountText;
                if (Container.TryGetSubElement(elementId, AMOUNT_TEXT, out amountText))
                {
                    amountText.text = amount.ToString();
                }
            }
        }

        private void OnBuyButtonClicked()
        {
            // Disabled first so further clicks are ignored while the not-enough screen opens or
            // the reward animation plays.
            buyButton.interactable = false;

            AudioUtils.PlaySound("UI/Button");

            // If the timer is not complete, and the user does not have enough hard currency, they cannot perform the action
            if (!timerComplete && !owner.StateMachine.CanPaySpeedUpCost)
            {
                List<string> speedUpCost = new List<string>();
                speedUpCost.Add(owner.StateMachine.SpeedUpCost);

                UXUtils.ShowNotEnoughScreen(speedUpCost.AsReadOnly(), owner.Item.Sequence.Uid, true);

                Close();
                return;
            }

            PlayCompletionAnimation();
        }

        /// <summary>
        /// When the container, its Animator or GameEvents is missing, the screen finishes at once.
        /// Otherwise FinishSpeedupAndCollect is scheduled after the reward clip's length, so the
        /// state change happens after the animation ends.
        /// </summary>
        private void PlayCompletionAnimation()
        {
            //  Set icon from game item
            Image animationGiftIcon;
            if (TryGetElement(ANIMATION_GIFT_ICON, out animationGiftIcon))
            {
                LoadIcon(animationGiftIcon, "UI/Textures/Icons/" + owner.Item.Icon, true);
            }

            GameObject buttonContainer;
            Animator switchAnimator = null;
            if (TryGetElement(ANIMATION_CONTAINER, out buttonContainer))
            {
                switchAnimator = buttonContainer.GetComponent<Animator>();
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            if (switchAnimator == null || gameEvents == null)
            {
                FinishSpeedupAndCollect();
                return;
            }
            
            switchAnimator.Play(REWARD_ANIMATION);

            gameEvents.StartTimedEvent(Utilities.GetAnimationClipLength(switchAnimator, REWARD_ANIMATION), FinishSpeedupAndCollect);
        }

        /// <summary>
        /// A completed timer is collected as if the player clicked the entity at its centre;
        /// otherwise the state machine is asked to pay and finish the action. Both paths then close
        /// the screen.
        /// </summary>
        private void FinishSpeedupAndCollect()
        {
            if (timerComplete)
            {
                owner.StateMachine.UserClicked(owner.EntityCenterWorld);
            }
            else
            {
                owner.StateMachine.PayToFinishAction();
            }

            Close();
        }

        /// <summary>
        /// Removing the button listener and the timer handler first stops callbacks from reaching
        /// the closed screen. Removing a handler that was never added has no effect.
        /// </summary>
        public override void Close(object modalResult = null)
        {
            if (buyButton != null)
            {
                buyButton.onClick.RemoveListener(OnBuyButtonClicked);
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                gameEvents.GameTimeUpdate -= UpdateTimer;
            }

            base.Close(modalResult);
        }
    }
}
