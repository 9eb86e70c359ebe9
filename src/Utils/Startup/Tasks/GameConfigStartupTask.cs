/*
 * Loads the encrypted "config" resource into the registered GameConfig service through a coroutine
 * on ICore. When loading finishes, ConfigLoaded may apply a server override chosen in PlayerPrefs,
 * then marks the config as loaded and completes. Overrides are skipped entirely in production.
 * Otherwise the "ServerOverride" value either points the server URL at a user-supplied address or
 * copies server and GCS fields from another config resource. GameConfig must already be registered
 * before Start runs, as BootstrapStartupTask does.
 */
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
using System.Text;
using Princess.Game.UX.Notifications;
using Princess.Game.Notifications;
using Serializer = ProtoBuf.Serializer;

namespace Princess.Utils.Startup.Tasks
{
    public class GameConfigStartupTask : StartupTask
    {
        #region Private Variables
        private GameConfigOption configOption;
        #endregion

        #region Constructor
        public GameConfigStartupTask(GameConfigOption configOption)
        {
            this.configOption = configOption;
        }
        #endregion

        #region Public methods
        public override void Start()
        {
            LoadConfig("config");
        }
        #endregion

        #region Private methods
        private void AdjustConfig()
        {
            // In production the config stays exactly as loaded from the encrypted resource.
            if (GameConfig.IsProductionEnvironment)
            {
                return; // No adjustments for stage or real release
            }

            // Find out the enviroment that we should be using compared to what we are completed compiled with
            if (!PlayerPrefs.HasKey("ServerOverride"))
            {
                Log.Info("AdjustConfig() - No override specified, skipping overrides.");
                return;
            }

            // Values acted on below are "default", "userip", "dev", "qa", "qa2", "stage" and
            // "prod". "default" leaves the config as loaded.
            string serverOverride = PlayerPrefs.GetString("ServerOverride");
            if (serverOverride == "default")
            {
                Log.Info("AdjustConfig() - Default override specified, skipping overrides.");
                return;
            }

            Log.Info("AdjustConfig() - Setting override environment to {0}", serverOverride);

            GameConfig currentConfig = Service.Get<GameConfig>();
            // For "userip", ServerUrl is taken from the "ServerOverrideUserIP" preference, and the
            // three GCS fields are emptied. No resource file is read in this branch.
            if (serverOverride == "userip")
            {
                // Set the url to the server string
                currentConfig.ServerUrl = PlayerPrefs.GetString("ServerOverrideUserIP");

                // Clear cert and account infor so we get the one from the server
                currentConfig.GcsCertificate = string.Empty;
                currentConfig.GcsServiceAccount = string.Empty;
                currentConfig.GcsBucket = string.Empty;
                return;
            }

            // Load the spceific config file
            string configToLoad = string.Empty;
            // Override names map to resource names: dev to "ci", qa to "qa", qa2 to "qa2", stage
            // to "st" and prod to "rc". For example, "stage" reads the "st" resource.
            if (serverOverride == "dev")
            {
                configToLoad = "ci";
            }
            else if (serverOverride == "qa")
            {
                configToLoad = "qa";
            }
            else if (serverOverride == "qa2")
            {
                configToLoad = "qa2";
            }
            else if (serverOverride == "stage")
            {
                configToLoad = "st";
            }
            else if (serverOverride == "prod")
            {
                configToLoad = "rc";
            }

            // The override is loaded into a separate GameConfig, so only the four fields copied
            // below change. Every other value in the current config stays as loaded.
            GameConfig overrideConfig = new GameConfig();
            // A failed load returns before any field is copied, so a missing resource never leaves
            // the config partly overridden.
            if (!JsonUtils.LoadResourceFile(configToLoad, overrideConfig))
            {
                // Needed file is missing so the config will remain what the app was compiled with
                Log.Info("AdjustConfig() - Unable to load resource file, aborting overrides");
                return;
            }

            Log.Info("AdjustConfig() - Setting ServerUrl to {0}", overrideConfig.ServerUrl);
            currentConfig.ServerUrl = overrideConfig.ServerUrl;

            Log.Info("AdjustConfig() - Setting GcsCertificate");
            currentConfig.GcsCertificate = overrideConfig.GcsCertificate;

            Log.Info("AdjustConfig() - Setting GcsServiceAccount to {0}", overrideConfig.GcsServiceAccount);
            currentConfig.GcsServiceAccount = overrideConfig.GcsServiceAccount;

            Log.Info("AdjustConfig() - Setting GcsBucket to {0}", overrideConfig.GcsBucket);
            currentConfig.GcsBucket = overrideConfig.GcsBucket;
        }

        private void LoadConfig(string path)
        {
            GameConfig gameConfig = Service.Get<GameConfig>();
            // LoadResourceFileEncrypted runs as a coroutine on ICore. It fills the GameConfig
            // instance in place using GameConfig.Salt() and then calls ConfigLoaded with an error
            // string.
            Service.Get<ICore>().StartCoroutine(JsonUtils.LoadResourceFileEncrypted(path, gameConfig, GameConfig.Salt(), ConfigLoaded));
        }

        private void ConfigLoaded(string error)
        {
            GameConfig gameConfig = Service.Get<GameConfig>();

            // On error the task fails and HasLoaded stays unset, so AdjustConfig never runs.
            if (!string.IsNullOrEmpty(error))
            {
                Failed("Failed to load game config file");
                return;
            }

            // Overrides are applied after the base config is loaded, so they replace the loaded
            // values instead of being overwritten by them.
            AdjustConfig();

            // HasLoaded is set only after the overrides are applied, so anything that checks it
            // sees the final values.
            gameConfig.HasLoaded = true;
            Complete();
        }
        #endregion
    }
}
