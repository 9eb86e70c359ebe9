/*
 * Drives the full-screen loading UI: a progress slider, an optional secondary bundle slider, a
 * version label, localized branding and rotating quote text. Progress is pushed in from outside
 * through Progress, and only takes effect once the screen reports IsLoaded. In non-dev builds a
 * timed event cycles shuffled quote strings through the loading text with a fade out and fade in.
 * In other non-production, non-stage builds, debug buttons inject request errors, restart asset
 * patching or toggle a bundle completion delay.
 */
using Fabric;
using Princess.Game.Asset;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Princess.Game.UX.Screens {
    public class LoadingScreen : ScreenBase {
        private const string LOADING_BAR = "meter_slider";
        private const string SECONDARY_LOADING_BAR = "secondary_meter_slider";
        private const string LOADING_TEXT = "meter_text";
        private const string VERSION_TEXT = "version_text";
        private const string INJECT_ERROR_BUTTON = "debug_inject_error_button";
        private const string RESTART_PATCH_BUTTON = "debug_restart_patch_task";
        private const string TOGGLE_PATCH_COMPLETION_DELAY_BUTTON = "debug_toggle_bundle_completion_delay";
        private const string COMPLETION_DELAY_TEXT = "completion_delay_text";

        /// <summary>
        /// Matched with Contains, so any string-table key holding this text anywhere counts as a
        /// quote.
        /// </summary>
        private const string CYTERA_QUOTE_TEXT = "str_loading_random_cytera_quote_";
        /// <summary>
        /// Seconds per fade, so a full quote swap (out then in) takes about 0.6 seconds.
        /// </summary>
        private const float QUOTE_TEXT_TWEEN_TIME = 0.3f;
        private Slider loadingSlider;
        private Slider secondaryLoadingSlider;
        private Text loadingText;
        private Text versionText;
        private List<string> cyteraQuotesStringIds;
        private TimedEvent cyteraQuoteUpdateEvent;
        private int quoteIndex = 0;

        public LoadingScreen() : base("UI/Prefab/LoadingScreen/ui_app_loading_screen", true) { }

        protected override DepthLayer Layer { get { return DepthLayer.LOADING; } }
        public override string ScreenTypeName { get { return "LoadingScreen"; } }
        protected override bool RenderWorld { get { return false; } }
        protected override bool LoadAsResource { get { return true; } }

        protected override void OnScreenLoaded() {
            ClientSettings clientSettings = Service.Get<ClientSettings>();
            if (clientSettings != null) {
                // A missing language falls back to "en_us", which leaves the default branding
                // untouched.
                string language = clientSettings.GetLanguage() == null ? "en_us" : clientSettings.GetLanguage();

                Image englishBranding;
                Image languageBranding;
                // The swap happens only when both the English and the language-specific images
                // exist, so a language without its own branding keeps the English one.
                if (language != "en_us" && TryGetElement<Image>("en_us", out englishBranding)
                    && TryGetElement<Image>(language, out languageBranding)) {
                    englishBranding.gameObject.SetActive(false);
                    languageBranding.gameObject.SetActive(true);
                }
            }

            versionText = GetElement<Text>(VERSION_TEXT);
            if (versionText != null) {
                versionText.text = Utilities.VersionString();
                // The version string is always written but only displayed in the dev environment.
                versionText.enabled = GameConfig.IsDevEnvironment; 
            }

            loadingSlider = GetElement<Slider>(LOADING_BAR);
            loadingSlider.value = 0;

            loadingText = GetElement<Text>(LOADING_TEXT);
            // The secondary slider is optional in the prefab; Progress checks it for null before
            // use.
            if (TryGetElement(SECONDARY_LOADING_BAR, out secondaryLoadingSlider)) {
                secondaryLoadingSlider.value = 0;
            } 

            // Quotes and Progress descriptions share loadingText; dev builds skip quotes so only
            // descriptions appear there.
            if (ShowQuotes()) {
                InitializeCyteraQuotes();
                InitializeCyteraQuoteTimedEvent();
            }

            InitializeDebugElements();

            // Called last, after every element reference is cached.
            base.OnScreenLoaded();
        }

        private void InitializeDebugElements() {
            if (GameConfig.IsProductionEnvironment || GameConfig.IsStageEnvironment) {
                return;
            }

            var dispatcher = Service.Get<ICore>().NetDispatcher;
            if (dispatcher == null) {
                Log.Warning("LoadingScreen - no request dispatcher");                
            } else {
                // This button is wired only when a dispatcher exists; the other two debug buttons
                // are wired regardless.
                AddOnClickActionToButton(INJECT_ERROR_BUTTON, () => dispatcher.InjectErrorsToActiveRequests("Loading Screen Injected Error"));
            }
            
            AddOnClickActionToButton(RESTART_PATCH_BUTTON, Utils.Startup.Tasks.PatchAssetsStartupTask.DebugForceRestart);
            AddOnClickActionToButton(TOGGLE_PATCH_COMPLETION_DELAY_BUTTON, ToggleBundleCompletionDelay);
        }

        private void ToggleBundleCompletionDelay() {
            if (GameConfig.IsProductionEnvironment || GameConfig.IsStageEnvironment) {
                return;
            }

            // Flips between 0 and 5 seconds; after enabling, the label reads "Delay = 5".
            if (Cheats.BundleCompletionDelay == 0) {
                Cheats.BundleCompletionDelay = 5.0f;
            } else {
                Cheats.BundleCompletionDelay = 0;
            }

            Text completionDelayText;
            if (TryGetElement(COMPLETION_DELAY_TEXT, out completionDelayText)) {
                completionDelayText.text = string.Format("Delay = {0}", Cheats.BundleCompletionDelay);
            }
        }

        #region Cytera Quotes
        /// <summary>
        /// Shuffles in place from the back: each pass swaps a random index below n with index n-1.
        /// With 3 items, the first pass swaps a pick from 0..2 into slot 2, the second a pick from
        /// 0..1 into slot 1.
        /// </summary>
        private void ShuffleList<T>(IList<T> list) {
            int n = list.Count;
            System.Random rng = new System.Random();
            while (n > 1) {
                int k = (rng.Next(0, n)) % n;
                n--;
                T value = list[k];
                list[k] = list[n];
                list[n] = value;
            }
        }

        private void InitializeCyteraQuotes() {
            StringData stringData = Service.Get<StringData>();
            if (stringData != null) {
                // The list is created only when StringData is available.
                cyteraQuotesStringIds = new List<string>();

                foreach (KeyValuePair<string, string> pair in stringData.TableData) {
                    if (pair.Key.Contains(CYTERA_QUOTE_TEXT)) {
                        cyteraQuotesStringIds.Add(pair.Key);
                    }
                }

                // Shuffling is skipped for zero or one quote since order cannot change.
                if (cyteraQuotesStringIds.Count > 1) {
                    ShuffleList(cyteraQuotesStringIds);
                }

                if (loadingText != null) {
                    loadingText.text = GetCyteraQuote();
                }
            }
        }

        private void InitializeCyteraQuoteTimedEvent() {
            // The handle is kept so Close can stop this same event.
            cyteraQuoteUpdateEvent = Service.Get<GameEvents>().StartTimedEvent(Constants.UI.CYTERA_QUOTE_TIME, true, UpdateCyteraQuote);
        }

        private void UpdateCyteraQuote() {
            // Ticks while the screen is hidden change nothing, so the timer can keep running.
            if(!Visible) {
                return;
            }

            // The text is replaced inside the fade-out callback, so the new quote is set while
            // fully transparent and then faded back in.
            TweenQuoteTextAlpha(0, () => {
                if (loadingText != null) {
                    loadingText.text = GetCyteraQuote();
                }

                TweenQuoteTextAlpha(1, null);
            });
        }

        private void TweenQuoteTextAlpha(float finalValue, Action onComplete) {
            if (loadingText.gameObject == null) {
                return;
            }

            // The getter reads the current alpha as the tween start; the setter rebuilds the
            // colour keeping RGB and changing only alpha.
            AwesomeTweenFloat.Create(loadingText.gameObject,
                    finalValue,
                    QUOTE_TEXT_TWEEN_TIME, 
                    AwesomeTweenFloat.Method.Linear, 
                    () => { return loadingText.color.a; },
                    val => {
                        Color finalColor = new Color(loadingText.color.r, loadingText.color.g, loadingText.color.b, val);
                        loadingText.color = finalColor;
                    },
                    onComplete);
        }

        private string GetCyteraQuote() {
            // With no quote keys the text is cleared rather than indexing an empty list.
            if (cyteraQuotesStringIds.Count == 0) {
                return string.Empty;
            }

            string quoteResult = Service.Get<StringData>().GetString(cyteraQuotesStringIds[quoteIndex++]);
            // Cycles round-robin: with 3 ids the sequence is 0, 1, 2, 0, 1, and so on, repeating
            // the shuffled order.
            if (quoteIndex > cyteraQuotesStringIds.Count - 1) {
                quoteIndex = 0;
            }

            return quoteResult;
        }

        public override void Close(object modalResult = null) {
            // Uses the same ShowQuotes check as OnScreenLoaded, so the event is stopped only in
            // builds where it was started.
            if (ShowQuotes()) {
                Service.Get<GameEvents>().StopTimedEvent(cyteraQuoteUpdateEvent);
            }

            base.Close(modalResult);
        }
        #endregion

        public override void OnDestroyElement() {
            Unload("loading_screen");
            base.OnDestroyElement();
        }

        public void Progress(float value, string description) {
            // Calls before the prefab has loaded are dropped, because the sliders are not cached
            // yet.
            if (IsLoaded) {
                loadingSlider.value = value;
                // Descriptions overwrite loadingText only in dev and QA; in QA the quote timer can
                // replace them on its next tick.
                if (GameConfig.IsDevEnvironment || GameConfig.IsQaEnvironment) {
                    loadingText.text = description;

                    AssetManager assetManager = Service.Get<AssetManager>();
                    if (assetManager != null && secondaryLoadingSlider != null) {
                        // The secondary slider shows the current bundle's progress only while
                        // assets report NOT_LOADED, and is hidden in any other load state.
                        if (assetManager.LoadState == Princess.Game.Asset.Loader.AssetLoadState.NOT_LOADED) {
                            secondaryLoadingSlider.gameObject.SetActive(true);
                            secondaryLoadingSlider.value = assetManager.CurrentBundleProgress;
                        } else {
                            secondaryLoadingSlider.gameObject.SetActive(false);
                        }
                    }
                }
            }
        }

        private bool ShowQuotes() {
            return !GameConfig.IsDevEnvironment;
        }
    }
}
