/*
 * A debug overlay that shows frame time, frames per second and memory figures, and refreshes them
 * on a timer. OnScreenLoaded registers one PerformanceTextItem per metric text, runs Update once,
 * then starts a GameEvents timed event that calls Update until Close stops it. Update colours the
 * process memory reading against a fixed budget. It then lets each PerformanceTextItem write its
 * metric, showing the value, average, min or max and tinting the text when it exceeds its limit.
 * The details button adds or destroys an InGameDebugGUIWindow component on the screen root.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Princess.Game.Events;
using Princess.Utils.Diagnostics;
using Princess.Utils;

namespace Princess.Game.UX.Screens
{
    public class PerformanceScreen : ScreenBase
    {
        private const string FRAMETIME_TEXT = "frameTime_text";
        private const string FRAMETIMEMAX_TEXT = "frameTimeMax_text";
        private const string FRAMETIME_SLIDER = "frametime_slider";
            
        private const string FPS_TEXT = "fps_text";

        private const string ASSETMEMUSED_TEXT = "assetMemUsed_text";

        private const string MEMUSED_TEXT = "memUsed_text";
        private const string MEMRES_TEXT = "memFree_text";
        private const string ASSETCOUNT_TEXT = "assetCount_text";
        private const string MEMUSED_SLIDER = "memory_used_limit_slider";
        private const string MEMRES_SLIDER = "memory_reserved_slider";

        private const string PROCUSEDMEM_TEXT = "totalMemQuick_text";

        /// <summary>
        /// Filled only in OnScreenLoaded, with entries only for text elements found in the prefab
        /// while a Performance service is registered.
        /// </summary>
        private List<PerformanceTextItem> performanceItems = new List<PerformanceTextItem>();

        private Image memoryUsedFill;

        private Text procUsedMemText;

        private Button detailsButton;
        private TimedEvent updateEvent;

        public PerformanceScreen()
            : base("UI/Prefab/util/ui_performance", true)
        {
        }

        protected override DepthLayer Layer
        {
            get { return DepthLayer.ERROR; }
        }

        public override string ScreenTypeName
        {
            get { return "PerformanceScreen"; }
        }

        protected override bool LoadAsResource
        {
            get { return true; }
        }

        public override bool FilterEntityInputWhenOpen
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// max is the limit above which the text is tinted; the default of float.MaxValue means the
        /// text is never tinted.
        /// </summary>
        private void AddPerformanceItem(string metric, string itemName, MetricType metricType = MetricType.Value, float max = float.MaxValue)
        {
            Text text = GetElement<Text>(itemName);
            if (text == null || !Service.IsSet<Performance>())
            {
                return;
            }

            var item = new PerformanceTextItem(metric, text, metricType, max);
            performanceItems.Add(item);
        }

        /// <summary>
        /// Fired when the scren is fully loaded. Should be where controls get
        /// set up.
        /// </summary>
        protected override void OnScreenLoaded()
        {
            // Frame time is judged against the service's target frame time. Without a Performance
            // service the limit falls back to 0, but AddPerformanceItem then skips the item
            // anyway.
            AddPerformanceItem("FrameTime", FRAMETIME_TEXT, MetricType.Average, Service.Get<Performance>()?.TargetFrameTime ?? 0f);
            AddPerformanceItem("FramesPerSecond", FPS_TEXT, MetricType.Average, float.MaxValue);

            // The same text element also receives the process memory string in Update. When this
            // item exists it runs afterwards, and its text and colour replace that string.
            AddPerformanceItem("TotalMemoryUsed", PROCUSEDMEM_TEXT, MetricType.Value, 512.0f);
            procUsedMemText = GetElement<Text>(PROCUSEDMEM_TEXT);

            // Called once directly so that values appear before the first timed tick.
            Update();

            updateEvent = Service.Get<GameEvents>()
                .StartTimedEvent(1, true, Update);

            detailsButton = GetElement<Button>("details_button");
            detailsButton.onClick.AddListener(OnDetailsClicked);

            base.OnScreenLoaded();
        }

        private InGameDebugGUIWindow detailsWindow;

        /// <summary>
        /// Toggles the details window: the first click adds the component to Root, and the next
        /// disables and destroys it. A destroyed component compares equal to null, so a third click
        /// adds a new one.
        /// </summary>
        private void OnDetailsClicked()
        {
            if(detailsWindow == null)
            {
                detailsWindow = Root.AddComponent<InGameDebugGUIWindow>();
            }
            else
            {
                detailsWindow.enabled = false;
                UnityEngine.Object.DestroyImmediate(detailsWindow);
            }
        }

        public override void Close(object modalResult)
        {
            // Stops the timer before the base close, so Update no longer runs against the closed
            // screen's elements.
            if (updateEvent != null)
            {
                Service.Get<GameEvents>()
                    .StopTimedEvent(updateEvent);
                updateEvent = null;
            }

            base.Close(modalResult);
        }

        private enum MetricType
        {
            Value,
            Average,
            Min,
            Max,

        }

        /// <summary>
        /// Update this instance.
        /// </summary>
        private void Update()
        {
            long procMem = 0;
            var perf = Service.Get<ReleasePerformance>();
            if (perf != null)
            {
                // Bytes become whole megabytes by integer division: 150,000,000 bytes gives 143.
                procMem = perf.GetProcessUsedBytes() / (1024 * 1024);

                procUsedMemText.text = string.Format("{0:0.#} MB", procMem);
                // The share of a 180 MB budget picks the colour: 100 MB is 0.56 and green, 130 MB
                // is 0.72 and yellow, and 160 MB is 0.89 and red.
                float percent = (procMem / 180.0f);
                if (percent < 0.66f)
                    procUsedMemText.color = Color.green;
                else if (percent < 0.85f)
                    procUsedMemText.color = Color.yellow;
                else
                    procUsedMemText.color = Color.red;
            }

            // Metric items need the Performance service; without it, only the process memory text
            // is refreshed.
            var performance = Service.Get<Performance>();
            if (performance == null)
            {
                return;
            }

            foreach (var item in performanceItems)
            {
                item.Update();
            }
        }

        /// <summary>
        /// Binds one named Performance metric to one text element, along with the statistic to show
        /// and the limit for tinting.
        /// </summary>
        private class PerformanceTextItem
        {
            private float Max;
            private MetricType metricType;

            public Utils.Diagnostics.Performance.Metric Metric { get; private set; }

            public UnityEngine.UI.Text Text { get; private set; }

            public PerformanceTextItem(string metric, Text text, MetricType type, float max)
            {
                metricType = type;
                // The metric is looked up by name once, here; Update does nothing if it was not
                // found.
                Metric = Service.Get<Utils.Diagnostics.Performance>().GetMetric(metric);
                Text = text;
                Max = max;
            }

            public void Update()
            {
                if (Text == null)
                {
                    return;
                }

                if (Metric == null)
                {
                    return;
                }

                // The Value case compares Metric.Value with Max; the other cases replace val with
                // the statistic they display, so the colour and the text agree.
                float val = Metric.Value;
                switch (metricType)
                {
                    case MetricType.Value:
                        Text.text = Metric.ValueFormatted;
                        break;
                    case MetricType.Average:
                        Text.text = Metric.AverageFormatted;
                        val = Metric.Average;
                        break;
                    case MetricType.Min:
                        Text.text = Metric.MinFormatted;
                        val = Metric.Min;
                        break;
                    case MetricType.Max:
                        Text.text = Metric.MaxFormatted;
                        val = Metric.Max;
                        break;
                }

                // Above the limit, the text turns light orange; otherwise it is set back to white,
                // writing only when the colour differs. For example, an average frame time of 40
                // against a target of 33 tints the text.
                if(val > Max)
                {
                    Text.color = new Color(1f, 0.8f,0.5f);
                }
                else if(Text.color != Color.white)
                {
                    Text.color = Color.white;
                }
            }
        }
    }
}
