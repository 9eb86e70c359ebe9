/*
 * A progress bar shown in the world at a transform. It fills from empty to its prefab width over
 * durationTime of game time and closes itself CLOSE_DELAY after filling. The constructor records
 * the start time. OnScreenLoaded measures the full bar size, draws the current fill and subscribes
 * OnProgressUpdate to GameTimeUpdate. RemoveProgressUpdate unsubscribes at most once, and Close
 * always calls it. CompleteProgress shortens the duration to the time elapsed so far.
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX.Elements;
using Princess.Utils;
using UnityEngine;
using UnityEngine.UI;
using Princess.Game.Events;
using Princess.Game.View;
using Princess.Game.View.UX.UI;
using Princess.Game.Player;
using Princess.Utils.Diagnostics;

namespace Princess.Game.UX.Screens
{
    /// <summary>
    /// World screen used to display progress (time) in the screen.
    /// </summary>
    public class ProgressScreen : WorldScreen
    {
        private const float CLOSE_DELAY = 2.0f; //2 SECONDS

        private const string PREFAB_PATH = "UI/Prefab/contextual/ui_progress_timer";
        private const string BAR_IMAGE = "bar_image";

        private Image progressBarImage;

        private float finalBarWidth;
        private float finalBarHeight;

        /// <summary>
        /// True only while subscribed to GameTimeUpdate, so the handler is removed once even when
        /// both OnProgressUpdate and Close call RemoveProgressUpdate.
        /// </summary>
        private bool updateActive  = false;

        private float startTime = 0;
        private float durationTime;

        protected Image barImage;

        /// <summary>
        /// Initializes a new instance of the <see cref="ProgressScreen"/> class.
        /// </summary>
        public ProgressScreen(Transform transform, float durationTime = 0)
            : base(PREFAB_PATH, transform, false)
        {
            // The start time is taken at construction, not when the prefab finishes loading, so
            // loading time counts toward the progress.
            startTime = Service.Get<GameEvents> ().GameTime;
            this.durationTime = durationTime;
        }

        public override string ScreenTypeName
        {
            get { return "ProgressScreen"; }
        }

        public void RemoveProgressUpdate()
        {
            if (updateActive)
            {
                updateActive = false;
                Service.Get<GameEvents>().GameTimeUpdate -= OnProgressUpdate;
            }
        }

        public override void Close(object modalResult)
        {
            RemoveProgressUpdate();

            base.Close(modalResult);
        }

        protected override void OnScreenLoaded()
        {
            base.OnScreenLoaded();

            progressBarImage = GetElement<Image>(BAR_IMAGE);

            // The prefab's bar size is taken as the full-progress size; the bar is then resized
            // from zero width up to it.
            finalBarWidth = progressBarImage.GetComponent<RectTransform>().rect.width;
            finalBarHeight = progressBarImage.GetComponent<RectTransform>().rect.height;

            OnProgressUpdate(Service.Get<GameEvents>().GameTime);
            Service.Get<GameEvents>().GameTimeUpdate += OnProgressUpdate;
            updateActive = true;
        }

        public void OnProgressUpdate(float currentTime)
        {
            var progressTime = currentTime - startTime;
            // Width grows in proportion to elapsed time: with start 10, duration 4 and now 12, the
            // bar is at half the full width, and from 14 on the width is clamped to full.
            float newBarWidth = finalBarWidth * (progressTime / durationTime);

            if(newBarWidth > finalBarWidth)
            {
                newBarWidth = finalBarWidth;
            }
              
            progressBarImage.rectTransform.sizeDelta = new Vector2 (newBarWidth, finalBarHeight);

            // In that example, the screen closes on the first update after time 16, once progress
            // has passed the duration by more than CLOSE_DELAY.
            if((progressTime - durationTime) > CLOSE_DELAY)
            {
                RemoveProgressUpdate();
                Close(true);
            }
        }

        public void CompleteProgress()
        {
            var currTime = Service.Get<GameEvents>().GameTime;
            var newDurationTime = currTime - startTime;

            // Setting the duration to the elapsed time fills the bar now and makes the automatic
            // close happen CLOSE_DELAY after this call.
            durationTime = newDurationTime;
            progressBarImage.rectTransform.sizeDelta = new Vector2(finalBarWidth, finalBarHeight);
        }
    }
}
