/*
 * Performs the first startup step. It applies fixed Unity runtime settings, registers the core
 * client services in the Service locator, and registers every plugin together with its config
 * type. Service registration must come before RegisterPlugins, because that method fetches
 * GameConfig and PluginManager through Service.Get. EnablePerformanceTracking adds profiling
 * support, but its calls exist only in builds that define one of its conditional symbols.
 */
using System;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Utils;
using Princess.Game.Asset;
using UnityEngine;
using Princess.Game.Config;
using ExcaliburUnity.Dot2Dot;
using Princess.Utils.Json;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Plugin;
using Boomlagoon.JSON;
using Princess.Plugin.HockeyApp;
using Princess.Plugin.Kochava;
using Princess.Plugin.ElvofenAnalytics;
using Princess.Plugin.Swrve;
using Princess.Plugin.IAP;
using Princess.Game.UX.Screens;
using Princess.Game;
using Princess.Game.Cameras;
using Princess.Utils.Startup.Tasks;
using Princess.Game.UserInput;
using Princess.Utils.Startup;
using Princess.Game.Data.Util;
using Princess.Game.UX;
using Princess.Game.Server.Commands;
using static Princess.Game.Server.Utils.ANDIHelper;
using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils.Diagnostics.WatchDog;
using Princess.Utils.Localization;
using Princess.Game.Player.Items;
using Princess.Plugin.Social;
using Princess.Plugin.GameServices;
using Princess.Plugin.ReferralStore;
using Princess.Plugin.ComScore;
using Princess.Game.Abtest;
using Princess.Game.Data.PatchPipeline;
using Princess.Plugin.LocalNotification;
using Princess.Plugin.MoPub;
using Princess.Utils.Unity;
using Princess.Utils.Diagnostics.Matrix;
using System.Diagnostics;
using Debug = UnityEngine.Debug;
using Princess.Game.Server.Utils.GcsHelper;
using Princess.Utils.Raf;
using Princess.Game.Error;
using Princess.Game.UX.Notifications;
using Princess.Game.Notifications;
using Serializer = ProtoBuf.Serializer;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Reward;
using FastEditor;
using ProtoBuf;
using Princess.Utils.Device;
using Princess.Utils.Analytics;
using Princess.Game.BILogging;
using Princess.Utils.Diagnostics.Perforce;
using FastEditor.Core;
using Princess.Game.Inventory;
using Princess.Game.Player.Stats;
using Princess.Game.World;

namespace Princess.Utils.Startup.Tasks
{
    public class BootstrapStartupTask : StartupTask
    {
        #region Public methods
        public override void Start()
        {
            // A fixed seed of 0 makes UnityEngine.Random produce the same sequence on every launch
            // until something reseeds it.
            UnityEngine.Random.seed = 0;
            Application.targetFrameRate = 30;
            // Unity honours targetFrameRate only when vSyncCount is 0, so disabling vSync keeps
            // the 30 fps cap in effect.
            QualitySettings.vSyncCount = 0;
            // Low priority lets asynchronous asset loading run in the background with less impact
            // on the frame time of the running game.
            Application.backgroundLoadingPriority = ThreadPriority.Low;
            // 512 * 1024 * 1024 evaluates to 536,870,912 bytes, which still fits in an int.
            Caching.maximumAvailableDiskSpace = 512 * 1024 * 1024; // Set our cache size to 512 megabytes
            // 30 * 24 * 60 * 60 evaluates to 2,592,000 seconds.
            Caching.expirationDelay = 30 * 24 * 60 * 60; // Cache for at most 30 days

            // The order of these Set calls matters only where a later step reads a service.
            // RegisterPlugins reads GameConfig and PluginManager, so both must be set before it is
            // called.
            Service.Set(new Cheats());
            Service.Set(new UXCamera());
            Service.Set(new UXScreenUpdater());
            Service.Set(new UserInputManager());
            Service.Set(new BackButtonManager());
            Service.Set(new GameWorld());
            Service.Set(new PluginManager());
            Service.Set(new GameConfig());
            Service.Set(new PrincessPrefs());
            Service.Set(new LocalNotificationManager());
            Service.Set(new ClientSettings());
            Service.Set(new ReleasePerformance());
            Service.Set(new SpriteManager());
            Service.Set(new NetworkConnectionRetryHandler());
            Service.Set(new SaveDataManager());

            // This call must stay after the Set calls above, or the Service.Get calls inside it
            // would run before GameConfig and PluginManager are registered.
            RegisterPlugins();

            Complete();
        }

        /// <summary>
        /// The method is public and static, so it can be called outside Start, provided GameConfig
        /// and PluginManager are already registered. For each of the eleven plugins it adds a
        /// config creator under that plugin's ConfigId and then registers the plugin under the same
        /// id. The shared id is what ties each plugin to its config.
        /// </summary>
        public static void RegisterPlugins()
        {
            GameConfig gameConfig = Service.Get<GameConfig>();
            PluginManager pluginManager = Service.Get<PluginManager>();

            // HockeyApp
            gameConfig.AddPluginConfigCreator<HockeyAppPluginConfig>(HockeyAppPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<HockeyAppPlugin>(HockeyAppPluginConfig.ConfigId);

            // Kochava
            gameConfig.AddPluginConfigCreator<KochavaPluginConfig>(KochavaPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<KochavaPlugin>(KochavaPluginConfig.ConfigId);

            // ELVOFEN Analytics
            gameConfig.AddPluginConfigCreator<ELVOFENAnalyticsPluginConfig>(ELVOFENAnalyticsPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<ELVOFENAnalyticsPlugin>(ELVOFENAnalyticsPluginConfig.ConfigId);

            // Swrve
            gameConfig.AddPluginConfigCreator<SwrvePluginConfig>(SwrvePluginConfig.ConfigId);
            pluginManager.RegisterPlugin<SwrvePlugin>(SwrvePluginConfig.ConfigId);

            // IAP
            gameConfig.AddPluginConfigCreator<IAPPluginConfig>(IAPPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<IAPPlugin>(IAPPluginConfig.ConfigId);

            // Social
            gameConfig.AddPluginConfigCreator<FacebookPluginConfig>(FacebookPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<FacebookPlugin>(FacebookPluginConfig.ConfigId);

            // GameServices
            gameConfig.AddPluginConfigCreator<GameServicesPluginConfig>(GameServicesPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<GameServicesPlugin>(GameServicesPluginConfig.ConfigId);

            // Local Notifications
            gameConfig.AddPluginConfigCreator<LocalNotificationPluginConfig>(LocalNotificationPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<LocalNotificationPlugin>(LocalNotificationPluginConfig.ConfigId);

            // MoPub
            gameConfig.AddPluginConfigCreator<MoPubPluginConfig>(MoPubPluginConfig.ConfigId);
            pluginManager.RegisterPlugin<MoPubPlugin>(MoPubPluginConfig.ConfigId);

            // Referral Store
            gameConfig.AddPluginConfigCreator<ReferralStorePluginConfig>(ReferralStorePluginConfig.ConfigId);
            pluginManager.RegisterPlugin<ReferralStorePlugin>(ReferralStorePluginConfig.ConfigId);

            // comScore
            gameConfig.AddPluginConfigCreator<ComScorePluginConfig>(ComScorePluginConfig.ConfigId);
            pluginManager.RegisterPlugin<ComScorePlugin>(ComScorePluginConfig.ConfigId);
        }

        /// <summary>
        /// Because of the two Conditional attributes, calls to this method are compiled only when
        /// PRINCESS_PERF_PROFILING or UNITY_EDITOR is defined. When present, it registers a
        /// Performance service, logs that profiling is on, and loads a PerformanceScreen.
        /// </summary>
        [Conditional("PRINCESS_PERF_PROFILING")]
        [Conditional("UNITY_EDITOR")]
        static void EnablePerformanceTracking()
        {
            Service.Set(new Performance());
            Log.Info("Performance profiling enabled");
            var perfScreen = new PerformanceScreen();
            perfScreen.Load();
        }
        #endregion
    }
}
