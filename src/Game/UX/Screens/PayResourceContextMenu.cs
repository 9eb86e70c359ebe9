/*
 * A pay context menu that can show a countdown and recalculates its speed-up cost as game time
 * passes. When showTimer is set, loading draws the timer once and then subscribes UpdateTimer to
 * GameTimeUpdate. Each tick computes the remaining time as endTime minus the game time, updates
 * the text and the progress slider, and looks the cost up again in SpeedUpCostTable, redrawing the
 * amount only when it changes. Once the remaining time runs out, the menu closes itself. Close is
 * guarded by a flag, so unsubscribing and the base close happen once per load, and the flag is
 * reset on each load.
 */
using Princess.Game.Data;
using Princess.Game.Data.Tables;
using Princess.Game.Events;
using Princess.Game.UX.Screens.ContextMenu;
using Princess.Game.World;
using UnityEngine;
using UnityEngine.UI;
using Princess.Utils;
using System.Collections.Generic;
namespace Princess.Game.UX.Screens
{
    public class PayResourceContextMenu : AbstractPayContextMenu
    {
        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_context_menu";

        private const string TIMER_CONTAINER = "timer_container";

        private const string TIMER_TEXT = "timer_text";

        private const string TIMER_PROGRESS = "timer_progress";

        protected GameObject timerContainer;

        private Text timerText;

        private Slider timerProgress;

        private bool showTimer;

        /// <summary>
        /// Absolute end time on the same clock as GameEvents.GameTime. It is not a duration.
        /// </summary>
        private float endTime;

        /// <summary>
        /// Set on the first Close so that later calls do nothing. Cleared in OnScreenLoaded.
        /// </summary>
        private bool closed;

        /// <summary>
        /// Full duration of the timer, used as the denominator of the progress fraction.
        /// </summary>
        private float totalTime;

        public PayResourceContextMenu(IContextMenuContainer owner, IEnumerable<string> cost, bool showTargetIcon = false, bool showTimer = false, float totalTime = 0f, float endTime = 0f) : base(owner, "UI/Prefab/contextual/ui_context_menu", cost, showTargetIcon, showTimer, endTime)
        {
            this.showTimer = showTimer;
            this.endTime = endTime;
            this.totalTime = totalTime;
        }

        public override string ScreenTypeName
        {
            get
            {
                return "PayResourceContextScreen";
            }
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();
            // Resetting here lets a reloaded screen close again.
            this.closed = false;
            this.LoadUIElements();
            this.SetTimer();
        }

        private void LoadUIElements()
        {
            this.timerContainer = base.GetElement("timer_container");
            this.timerContainer.gameObject.SetActive(this.showTimer);
            this.timerText = base.GetElement<Text>("timer_text");
            this.timerProgress = base.GetElement<Slider>("timer_progress");
            if (this.showTimer)
            {
                // Drawing immediately fills in the timer before the first tick arrives. If the
                // time has already run out, this call can close the menu at once.
                this.UpdateTimer(Service.Get<GameEvents>().GameTime);
            }
        }

        private void SetTimer()
        {
            if (this.showTimer)
            {
                // Every subscription made here must be removed in UnSetTimer. Close is the only
                // place that does so.
                Service.Get<GameEvents>().GameTimeUpdate += new GameEvents.GameTimeUpdateHandler(this.UpdateTimer);
            }
        }

        /// <summary>
        /// Example: with endTime 100, gameTime 70 and totalTime 60, the remaining time is 30, so
        /// the text shows 30 seconds, the slider is 1 - 30/60 = 0.5, and the cost is looked up for
        /// 30.
        /// </summary>
        public void UpdateTimer(float gameTime)
        {
            float remainingTime = this.endTime - gameTime;
            if (this.showTimer && remainingTime > 0f)
            {
                if (this.timerText != null)
                {
                    this.timerText.text = Utilities.FormatTimeShort((int)remainingTime);
                }
                if (this.timerProgress != null)
                {
                    this.timerProgress.value = 1f - remainingTime / this.totalTime;
                }
                this.UpdateCost(remainingTime);
                return;
            }
            // Reached when the timer is hidden or the remaining time is not above 0. With the
            // timer shown, a remaining time of 0.5 still takes the branch above, so the close
            // happens once the remaining time reaches 0 or below. With the timer hidden, the menu
            // closes as soon as less than 1 remains.
            if (remainingTime < 1f)
            {
                this.Close(false);
            }
        }

        private void UpdateCost(float remainingTime)
        {
            // The cast truncates, so 29.8 seconds looks up the cost for 29. Only the parsed amount
            // is used; the uid and the operation are ignored.
            string speedUpCost = SpeedUpCostTable.GetSpeedUpCost((int)remainingTime);
            string costUid;
            GameData.ScalarOperation scalarOperation;
            int newCostAmount;
            GameData.ParseReward(speedUpCost, out newCostAmount, out costUid, out scalarOperation);
            // Redrawing only on change avoids rewriting the amount text on every tick.
            if (newCostAmount != this.costAmount)
            {
                this.costAmount = newCostAmount;
                base.UpdateAmountText();
            }
        }

        private void UnSetTimer()
        {
            if (this.showTimer)
            {
                // A new delegate for the same method and instance compares equal to the one added,
                // so this removes the earlier subscription.
                Service.Get<GameEvents>().GameTimeUpdate -= new GameEvents.GameTimeUpdateHandler(this.UpdateTimer);
            }
        }

        public override void Close(object resultModal)
        {
            // The guard matters because Close can come from the timer and then again from
            // elsewhere. Without it, the base close and the unsubscribe would run twice.
            if (!this.closed)
            {
                this.closed = true;
                this.UnSetTimer();
                base.Close(resultModal);
            }
        }
    }
}
