/*
 * Fires the PATCHING_START event, starts asset bundle patching on AssetManager, and completes in
 * the same call. DebugForceRestart builds a separate StartupTaskController holding one new task of
 * this type. It does nothing in production and stage environments.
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
using Princess.Game.UX.Notifications;
using Princess.Game.Notifications;
using Serializer = ProtoBuf.Serializer;

namespace Princess.Utils.Startup.Tasks
{
    public class PatchAssetsStartupTask : StartupTask
    {
        public override int TotalSteps
        {
            get { return 1; } // Content group patch count must match up below
        }

        public override void Start()
        {
            // The event is fired before PatchBundles, so listeners hear that patching has started
            // before any bundle work begins.
            Service.Get<GameEvents>().FireEvent(GameEventType.PATCHING_START);
            Description = "Patching Asset Bundles";

            AssetManager assetManager = Service.Get<AssetManager>();
            assetManager.PatchBundles();

            // Complete follows PatchBundles directly, with no callback awaited.
            Complete();
        }

        /// <summary>
        /// Outside production and stage, this builds a controller with null arguments and adds one
        /// PatchAssetsStartupTask to it.
        /// </summary>
        public static void DebugForceRestart()
        {
            if (GameConfig.IsProductionEnvironment || GameConfig.IsStageEnvironment)
            {
                return;
            }

            // local playing around to force playing of these assets made easier but used for testing
            StartupTaskController debugForcePlayer = new StartupTaskController(null, null, false);
            debugForcePlayer.AddTask(new PatchAssetsStartupTask());
        }
    }
}
