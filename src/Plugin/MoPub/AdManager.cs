/*
 * Wraps a rewarded-video ad binding for the game: it maps ad unit names to ids in both directions,
 * forwards event subscriptions to MCAdsManager, and requests, checks and shows videos by name. The
 * constructor initializes the binding and hooks game events, so the player's view limit is set up
 * on location loads and a timeout constant is read once game data is ready. SetVideoAdEligibility
 * decides EligibleForVideoAds from age, level and payer constants. When the player is eligible, it
 * registers failure handlers and, on the next location load, marks four device-suffixed units
 * active and requests them. Limit changes, load successes and failures all lead to
 * UpdateInGameObjectVisibility, which shows or hides each "e_video_ad" entity in the current
 * location and manages its indicator.
 */
using Princess.Game.Data;
using Cytera.MobileConnector.Ads;
using Princess.Utils;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Utils.Diagnostics;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.BILogging;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Princess.Plugin.MoPub
{
    public class AdManager
    {
        /// <summary>
        /// Set only by SetVideoAdEligibility and false until then, which blocks ShowVideoAdScreen
        /// and makes UpdateInGameObjectVisibility compute hidden.
        /// </summary>
        public bool EligibleForVideoAds { get; private set; }
        /// <summary>
        /// Starts true in the constructor. UpdateInGameObjectVisibility compares the old value with
        /// the new one to choose a transition, so the first update that computes false runs the
        /// hide path for the entities.
        /// </summary>
        public bool IsVideoAdGameObjectVisible { get; private set; }
        /// <summary>
        /// Holds the clear callback returned by the last AddIndicator call. Only one is kept, and
        /// ClearInGameObjectIndicator runs it and resets it to null.
        /// </summary>
        private Action clearIndicatorAction;

        /// <summary>
        /// Readable by anyone but backed by staleLoadingTimeout, which only GameDataLoaded raises
        /// above its initial 5.
        /// </summary>
        public float StaleLoadingTimeout { get { return staleLoadingTimeout; } private set { staleLoadingTimeout = value; } }

        private const string VIDEO_AD_ENTITY = "e_video_ad";
        /// <summary>
        /// Zero means the speed-up constant has not been read yet, so EligibleForSpeedUp retries
        /// the lookup while it stays 0.
        /// </summary>
        private int maxSpeedUpTime = 0;

        private string appId = null;

        /// <summary>
        /// Replaced by the constructor's dictionary reference. Lookups by name therefore see later
        /// changes to the caller's dictionary, but adUnitIdToName does not.
        /// </summary>
        private Dictionary<string, string> adUnitNameToIds = new Dictionary<string, string>();
        /// <summary>
        /// Inverse of adUnitNameToIds, built once in the constructor. Two names sharing one id
        /// would make Dictionary.Add throw there.
        /// </summary>
        private Dictionary<string, string> adUnitIdToName = new Dictionary<string, string>();
        private List<string> validAdUnitNames = new List<string>();
        /// <summary>
        /// Names currently treated as usable: added when requested on location load or when found
        /// ready, removed when loading or playing fails.
        /// </summary>
        private List<string> activeAdUnitNames = new List<string>();
        /// <summary>
        /// Names with a request outstanding: added by RequestVideoAd even if the id lookup then
        /// fails, removed by PlayVideoAd and on failure.
        /// </summary>
        public List<string> adUnitVideosRequested = new List<string>();
        

        private float staleLoadingTimeout = 5f;

        public AdManager(Dictionary<string, string> videoAdDictionary, string appId, string tapJoyId = "", string tapJoySecret = "")
        {
            IsVideoAdGameObjectVisible = true;
            this.appId = appId;
            // Stored by reference, not copied.
            adUnitNameToIds = videoAdDictionary;

            foreach(KeyValuePair<string, string> entry in adUnitNameToIds)
            {
                adUnitIdToName.Add(entry.Value, entry.Key);
            }

            // The binding is initialized before any game event handlers are added, so later
            // requests go to an initialized binding.
            MCAdsBinding.InitializeTapjoy(tapJoyId, tapJoySecret);
            MCAdsBinding.InitializeRewardedVideo();
            // This handler is never removed, so it runs on every location load. The one-time flag
            // keeps the limit reset to the first load for a player, and the scalar watcher makes
            // any change to the limit refresh the world object.
            Service.Get<Princess.Game.Events.GameEvents>().AddEventHandler(Princess.Game.Events.GameEventType.LOCATION_LOADED, (obj) =>
            {
                var playerData = Service.Get<PlayerData>();

                if (playerData == null)
                {
                    Log.Error("No player data found when setting up AdManager");
                    return;
                }

                // A value of 0 means the flag was never set, so the limit gets its initial value
                // once and the flag is then set to 1.
                if (playerData.GetScalar("video_ad_first_setup") == 0)
                {
                    ResetVideoAdLimits();
                    playerData.SetScalar("video_ad_first_setup", 1);
                }
                playerData.RegisterScalarUpdate("video_ad_limit", (string newValue, string oldValue, string updateUid, int bindId) =>
                {
                    UpdateInGameObjectVisibility();
                });
            });

            Princess.Game.Events.GameEvents gameEvents = Service.Get<Princess.Game.Events.GameEvents>();

            if (gameEvents != null)
            {
                // Declared before the call so the lambda captures the variable. It is assigned the
                // returned id, which the lambda reads when it fires, and the handler removes
                // itself after its first run.
                int gameLoadedCallbackId = 0;

                gameLoadedCallbackId = gameEvents.AddEventHandler(Princess.Game.Events.GameEventType.LOADING_GAME_DATA_READY, (args) =>
                                                                  {
                    GameDataLoaded();
                    gameEvents.RemoveEventHandler(Princess.Game.Events.GameEventType.LOADING_GAME_DATA_READY, gameLoadedCallbackId);
                });
            }
        }

        private void GameDataLoaded()
        {
            GameData gameData = Service.Get<GameData>();

            ConstantItem constantItem;

            if (gameData != null && gameData.TryGetItem<ConstantItem>("PREPARING_VIDEO_AD_TIMEOUT", out constantItem))
            {
                // The constant can only lengthen the timeout: a value of 3 keeps 5, a value of 8
                // gives 8.
                staleLoadingTimeout = Mathf.Max(staleLoadingTimeout, constantItem.FloatValue);
            }
        }

        /// <summary>
        /// Appends the device suffix used in the configured names, e.g. "SpeedUp" becomes
        /// "SpeedUpTablet" on a tablet and "SpeedUpPhone" otherwise.
        /// </summary>
        public string CreateAdUnitName(string baseName)
        {
            if (Utilities.IsTablet())
            {
                return baseName + "Tablet";
            }
            else
            {
                return baseName + "Phone";
            }
        }

        public string GetAdUnitIdWithAdUnitName(string adUnitName)
        {
            string adUnitId = string.Empty;
            
            // On a miss TryGetValue sets the out value to null, overwriting string.Empty, so
            // callers test with IsNullOrEmpty.
            adUnitNameToIds.TryGetValue(adUnitName, out adUnitId);

            return adUnitId;
        }

        public string GetAdUnitNameWithAdUnitId(string adUnitId)
        {
            string adUnitName = string.Empty;

            // Same pattern: an unknown id yields null, which VideoFailedToCache and
            // ShouldShowInGameObject check before using the name.
            adUnitIdToName.TryGetValue(adUnitId, out adUnitName);

            return adUnitName;
        }

        /// <summary>
        /// Each Add/Remove pair forwards to a static MCAdsManager event. A subscription lasts until
        /// the same delegate is removed, and this class's own handlers treat the string argument as
        /// an ad unit id.
        /// </summary>
        public void AddVideoAdRewardCompletedCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdShouldRewardEvent += callback;
        }

        public void RemoveVideoAdRewardCompletedCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdShouldRewardEvent -= callback;
        }

        public void AddVideoLoadedSuccessCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidLoadAdEvent += callback;
        }

        public void RemoveVideoLoadedSuccessCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidLoadAdEvent -= callback;
        }

        public void AddVideoLoadedFailureCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidFailToLoadEvent += callback;
        }

        public void RemoveVideoLoadedFailureCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidFailToLoadEvent -= callback;
        }

        public void AddVideoPlayFailureCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidFailToPlayEvent += callback;
        }

        public void RemoveVideoPlayFailureCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidFailToPlayEvent -= callback;
        }

        /// <summary>
        /// This and AddVideoAdDidDisappearEventCallback subscribe to the same event, so a delegate
        /// added through both runs twice per close.
        /// </summary>
        public void AddVideoAdClosedCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidDisappearEvent += callback;
        }

        public void RemoveVideoAdClosedCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidDisappearEvent -= callback;
        }

        public void AddVideoAdDidDisappearEventCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidDisappearEvent += callback;
        }

        public void RemoveVideoAdDidDisappearEventCallback(Action<string> callback)
        {
            MCAdsManager.rewardedVideoAdDidDisappearEvent -= callback;
        }

        public void RequestVideoAd(string adUnitName)
        {
            // The name is recorded before the id lookup, so HasVideoAdUnitBeenRequested reports
            // true even when the name has no configured id.
            if (!adUnitVideosRequested.Contains(adUnitName))
            {
                adUnitVideosRequested.Add(adUnitName);
            }

            var adUnitId = GetAdUnitIdWithAdUnitName(adUnitName);
            if (string.IsNullOrEmpty(adUnitId))
            {
                Log.Error("Failed to get the ad unit ID for ad unit name {0}", adUnitName);
                return;
            }
            // The request goes to the binding by id with an empty second argument. Success or
            // failure arrives later through the MCAdsManager events.
            MCAdsBinding.RequestRewardedVideo(adUnitId, ""); 
        }

        public bool IsVideoAdReady(string adUnitName)
        {
            var adUnitId = GetAdUnitIdWithAdUnitName(adUnitName);
            if (string.IsNullOrEmpty(adUnitId))
            {
                Log.Error("Failed to get the ad unit ID for ad unit name {0}", adUnitName);
                return false;
            }

            // An unknown name logs an error and counts as not ready rather than reaching the
            // binding.
            return MCAdsBinding.IsRewardedVideoReady(adUnitId);
        }

        public void ReportConversionTracking()
        {
            MCAdsBinding.ReportApplicationOpen(appId);
        }

        public void PlayVideoAd(string adUnitName)
        {
            var adUnitId = GetAdUnitIdWithAdUnitName(adUnitName);
            if (string.IsNullOrEmpty(adUnitId))
            {
                Log.Error("Failed to get the ad unit ID for ad unit name {0}", adUnitName);
                return;
            }
            // Showing consumes the request, so a new RequestVideoAd is needed before the unit
            // counts as requested again. The view limit is not touched here; DecrementVideoAdLimit
            // does that separately.
            adUnitVideosRequested.Remove(adUnitName);
            MCAdsBinding.ShowRewardedVideo(adUnitId);
        }

        public bool AdTypeActive(string typeActiveConstantUid)
        {
            GameData gameData = Service.Get<GameData>();

            ConstantItem constantItem;

            if (gameData != null && gameData.TryGetItem<ConstantItem>(typeActiveConstantUid, out constantItem))
            {
                return constantItem.BoolValue;
            }

            // A missing constant or missing game data leaves the ad type switched on.
            return true;
        }

        /// <summary>
        /// Guards run in order: eligibility, player data, remaining views, screen manager, then no
        /// VideoAdScreen already open. Only when all pass is a new screen created and loaded.
        /// </summary>
        public void ShowVideoAdScreen(string adUnit)
        {
            if (!EligibleForVideoAds)
            {
                return;
            }

            PlayerData playerData = Service.Get<PlayerData>();

            if (playerData == null)
            {
                Log.Error("No player data when attempting to show video ad screen");
                return;
            }

            if (playerData.GetScalar("video_ad_limit") <= 0)
            {
                Log.Warning("No more video ads allowed today");
                return;
            }

            ScreenManager screenManager = Service.Get<ScreenManager>();

            if (screenManager == null)
            {
                Log.Error("No screen manager");
                return;
            }

            if (screenManager.GetScreen<VideoAdScreen>() != null)
            {
                Log.Error("Video ad screen is already opened");
                return;
            }

            VideoAdScreen videoAdScreen = new VideoAdScreen(adUnit);

            videoAdScreen.Load();
        }

        public void SetVideoAdEligibility(int age, int level, bool payer, string language)
        {
            // Guest attributes go to the binding before any eligibility check, even when game data
            // is unavailable.
            MCAdsBinding.SetGuestAge(age);
            MCAdsBinding.SetGuestIsPayer(payer);
            MCAdsBinding.SetGuestPreferredLanguage(language);

            var gameData = Service.Get<GameData>();

            // Without game data, EligibleForVideoAds keeps its previous value and no callbacks or
            // requests are set up.
            if (gameData != null)
            {
                ConstantItem constantItem;

                var ageMet = false;

                // A missing age or level constant leaves that requirement unmet and the player
                // ineligible. The payer constant only excludes payers when it is true. Example:
                // with min age 13, min level 5 and the payer rule true, age 15 at level 7
                // qualifies as a non-payer but not as a payer.
                if (gameData.TryGetItem<ConstantItem>("MOPUB_VIDEO_AD_REQUIREMENT_MIN_AGE", out constantItem))
                {
                    ageMet = age >= constantItem.IntValue;
                }

                var levelMet = false;

                if (gameData.TryGetItem<ConstantItem>("MOPUB_VIDEO_AD_REQUIREMENT_MIN_LEVEL", out constantItem))
                {
                    levelMet = level >= constantItem.IntValue;
                }

                var nonPayer = true;

                if (gameData.TryGetItem<ConstantItem>("MOPUB_VIDEO_AD_REQUIREMENT_IS_PAYER", out constantItem))
                {
                    if (constantItem.BoolValue)
                    {
                        nonPayer = !payer;
                    }
                }

                var gameEvents = Service.Get<Princess.Game.Events.GameEvents>();
                EligibleForVideoAds = ageMet && levelMet && nonPayer;
                if (EligibleForVideoAds)
                {
                    // Load failures and play failures share one handler, which drops the unit from
                    // the active list and the requested list.
                    AddVideoLoadedFailureCallback(VideoFailedToCache);
                    AddVideoPlayFailureCallback(VideoFailedToCache);

                    var deviceSuffix = Utilities.IsTablet() ? "Tablet" : "Phone";

                    validAdUnitNames.Add("IapStore" + deviceSuffix);
                    validAdUnitNames.Add("InGameObject" + deviceSuffix);
                    validAdUnitNames.Add("SpeedUp" + deviceSuffix);
                    validAdUnitNames.Add("QuestCarousel" + deviceSuffix);

                    if (gameEvents != null)
                    {
                        int locationLoadedCallbackId = 0;
                        // One-shot on the next location load: it first watches for the
                        // world-object unit to load, then marks every valid unit active before its
                        // load result is known and requests it.
                        locationLoadedCallbackId = gameEvents.AddEventHandler(Princess.Game.Events.GameEventType.LOCATION_LOADED, (args) =>
                        {
                            AddVideoLoadedSuccessCallback(ShouldShowInGameObject);

                            foreach (var adUnit in validAdUnitNames)
                            {
                                if (!activeAdUnitNames.Contains(adUnit))
                                {
                                    activeAdUnitNames.Add(adUnit);
                                }
                                RequestVideoAd(adUnit);
                            }
                            gameEvents.RemoveEventHandler(Princess.Game.Events.GameEventType.LOCATION_LOADED, locationLoadedCallbackId);
                        });
                    }
                    Service.Get<BI>().SendMoPubAdAction("rewarded_video", "app_start", "qualified_user");
                }
                else
                {
                    // For ineligible players, the next location load refreshes the world object.
                    // Because eligibility is false and visibility starts true, this runs the hide
                    // path.
                    if (gameEvents != null)
                    {
                        int locationLoadedCallbackId = 0;
                        locationLoadedCallbackId = gameEvents.AddEventHandler(Princess.Game.Events.GameEventType.LOCATION_LOADED, (args) =>
                        {
                            UpdateInGameObjectVisibility();
                            gameEvents.RemoveEventHandler(Princess.Game.Events.GameEventType.LOCATION_LOADED, locationLoadedCallbackId);
                        }); 
                    }                   
                }
            }
        }

        /// <summary>
        /// An unknown id yields a null name, so only the requested-list removal runs, and it
        /// matches nothing.
        /// </summary>
        private void VideoFailedToCache(string adUnitId)
        {
            var adUnitName = GetAdUnitNameWithAdUnitId(adUnitId);
            if (!string.IsNullOrEmpty(adUnitName))
            {
                activeAdUnitNames.Remove(adUnitName);
                // For the world-object unit, the success watcher is dropped and visibility
                // recomputed. With the name no longer active, the object hides unless the binding
                // already reports the video ready.
                if (adUnitName == CreateAdUnitName("InGameObject"))
                {
                    RemoveVideoLoadedSuccessCallback(ShouldShowInGameObject);
                    UpdateInGameObjectVisibility();
                }
            }
            
            adUnitVideosRequested.Remove(adUnitName);
        }

        /// <summary>
        /// A ready video puts its name back in the active list. Otherwise membership decides, so a
        /// requested but not yet loaded unit counts as active until a failure removes it.
        /// </summary>
        public bool IsVideoAdUnitActive(string adUnitName)
        {
            if (!string.IsNullOrEmpty(adUnitName))
            {
                if (IsVideoAdReady(adUnitName))
                {
                    if (!activeAdUnitNames.Contains(adUnitName))
                    {
                        activeAdUnitNames.Add(adUnitName);
                    }
                    return true;
                }
                else
                {
                    return activeAdUnitNames.Contains(adUnitName);
                }
            }

            return false;
        }

        public bool HasVideoAdUnitBeenRequested(string adUnitName)
        {
            return adUnitVideosRequested.Contains(adUnitName);
        }

        /// <summary>
        /// Reacts only to the world-object unit. It refreshes visibility once and unsubscribes,
        /// while loads of other units leave the watcher in place.
        /// </summary>
        private void ShouldShowInGameObject(string adUnitId)
        {
            var adUnitName = GetAdUnitNameWithAdUnitId(adUnitId);
            if (!string.IsNullOrEmpty(adUnitName))
            {
                if (adUnitName == CreateAdUnitName("InGameObject"))
                {
                    UpdateInGameObjectVisibility();
                    RemoveVideoLoadedSuccessCallback(ShouldShowInGameObject);
                }
            }
        }

        /// <summary>
        /// The comparison is strict: with the constant at 300, 299 remaining qualifies and 300 does
        /// not. If the constant is missing, the limit stays 0 and only a negative timeRemaining
        /// qualifies.
        /// </summary>
        public bool EligibleForSpeedUp(int timeRemaining)
        {
            if (maxSpeedUpTime == 0)
            {
                GameData gameData = Service.Get<GameData>();
                ConstantItem constantItem;

                if (gameData != null && gameData.TryGetItem<ConstantItem>("MOPUB_VIDEO_AD_SPEED_UP_TIME", out constantItem))
                {
                    maxSpeedUpTime = constantItem.IntValue;
                }
            }

            if (maxSpeedUpTime > timeRemaining)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the per-player scalar on each access. Missing player data counts as no views left.
        /// </summary>
        public bool HasVideoAdViewsRemaining
        {
            get
            {
                var playerData = Service.Get<PlayerData>();

                if (playerData == null)
                {
                    return false;
                }

                return playerData.GetScalar("video_ad_limit") > 0;
            }
        }

        public void ResetVideoAdLimits()
        {
            var playerData = Service.Get<PlayerData>();
            var gameData = Service.Get<GameData>();

            if (playerData == null)
            {
                Princess.Utils.Diagnostics.Log.Error("No player data in AdManager ResetVideoAdLimits");
                return;
            }

            if (gameData == null)
            {
                Princess.Utils.Diagnostics.Log.Error("No game data in AdManager ResetVideoAdLimits");
                return;
            }

            // Fallback of 3 views when the per-interval constant is absent. Setting the scalar
            // also fires any watcher registered on it.
            var defaultLimit = 3;

            ConstantItem limitItem = null;

            if (gameData.TryGetItem<ConstantItem>("MOPUB_VIDEO_AD_ADS_PER_INTERVAL", out limitItem))
            {
                defaultLimit = limitItem.IntValue;
            }

            playerData.SetScalar("video_ad_limit", defaultLimit);
        }

        public void DecrementVideoAdLimit()
        {
            PlayerData playerData = Service.Get<PlayerData>();

            if (playerData == null)
            {
                Log.Error("No player data when decrementing video ad count");
                return;
            }

            var adsLeft = playerData.GetScalar("video_ad_limit");

            // There is no floor, so 0 becomes -1. Every check here uses > 0 or <= 0, so negative
            // values still read as no views left.
            adsLeft--;
            playerData.SetScalar("video_ad_limit", adsLeft);
        }

        public void UpdateInGameObjectVisibility()
        {
            var oldVisibility = IsVideoAdGameObjectVisible;
            
            // All four must hold: eligible, views left, world ads switched on, and the
            // world-object unit ready or still active.
            if (EligibleForVideoAds && HasVideoAdViewsRemaining && AdTypeActive("MOPUB_SHOW_WORLD_ADS") && IsVideoAdUnitActive(CreateAdUnitName("InGameObject")))
            {
                IsVideoAdGameObjectVisible = true;
            }
            else
            {
                IsVideoAdGameObjectVisible = false;
            }

            Location location = Service.Get<Location>();

            // The flag is already updated at this point, so a later call compares against the new
            // value and finds no transition to run for these entities.
            if (location == null)
            {
                return;
            }

            HashSet<int> ids = location.GetEntities(VIDEO_AD_ENTITY);

            if (ids == null)
            {
                Log.Warning("No video ad entity found");
                return;
            }

            // A missing entity or indicator module ends the whole update, so ids later in the set
            // are not processed.
            foreach(int id in ids)
            {
                Entity entity = location.GetEntity(id);

                if (entity == null)
                {
                    Log.Error("Video ad entity with id '{0}' was not returned by GetEntity", id);
                    return;
                }

                EntityIndicatorModule indicatorModule = entity.GetModule<EntityIndicatorModule>();

                if (indicatorModule == null)
                {
                    Log.Error("No indicator module");
                    return;
                }

                // Three transitions: hidden to visible shows the entity with an indicator, visible
                // to hidden despawns it, and visible to visible refreshes the indicator. Hidden to
                // hidden changes nothing.
                if (!oldVisibility && IsVideoAdGameObjectVisible)
                {
                    entity.VisibilityCulling = true;
                    entity.Visible = true;
                    entity.StartTransitionIn(force : true);
                    // Clearing first keeps at most one indicator tracked. With several entities,
                    // each iteration clears the indicator added for the previous one.
                    ClearInGameObjectIndicator();
                    clearIndicatorAction = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.VideoAdReady, 0);
                }
                else if (oldVisibility && !IsVideoAdGameObjectVisible)
                {
                    ClearInGameObjectIndicator();

                    entity.SetAnimationTrigger("Despawn");

                    EntityTeleportEffectModule teleportModule = entity.GetModule<EntityTeleportEffectModule>();

                    if (teleportModule != null)
                    {
                        teleportModule.CreateTeleportDepartEffect();
                    }

                    // Visibility is turned off after 0.5 so the despawn trigger and teleport
                    // effect can play first. The entity is captured by the delayed lambda.
                    Service.Get<Princess.Game.Events.GameEvents>().StartTimedEvent(0.5f, () =>
                    {
                        entity.VisibilityCulling = false;
                        entity.Visible          = false;
                    });
                }
                else if (oldVisibility && IsVideoAdGameObjectVisible)
                {
                    ClearInGameObjectIndicator();
                    clearIndicatorAction = indicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.VideoAdReady, 0);
                }
            }
        }

        /// <summary>
        /// Runs the stored clear action at most once and then forgets it, so a second call does
        /// nothing until a new indicator is added.
        /// </summary>
        private void ClearInGameObjectIndicator()
        {
            if (clearIndicatorAction != null)
            {
                clearIndicatorAction();
                clearIndicatorAction = null;
            }
        }
    }
}
