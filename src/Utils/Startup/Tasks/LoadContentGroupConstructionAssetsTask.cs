/*
 * Loads all construction patch assets through the GameData service and completes when GameData
 * reports them loaded. TotalSteps is fixed at one for progress accounting. If GameData is missing,
 * the task logs an error and completes instead of failing.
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
    public class LoadContentGroupConstructionAssetsTask : StartupTask
    {
        public override int TotalSteps
        {
            get { return 1; } // Content group patch count must match up below
        }

        public override void Start()
        {
            GameData gameData = Service.Get<GameData>();
            // Missing game data only logs an error and completes, so startup continues without the
            // construction assets.
            if (gameData == null)
            {
                Log.Error("Missing game data");
                Complete();
                return;
            }

            // Completion is deferred to AllAssetsLoadedCallback, so the task stays open until
            // GameData finishes loading every construction patch asset.
            gameData.LoadAllConstructionPatchAssets(AllAssetsLoadedCallback);
        }

        private void AllAssetsLoadedCallback()
        {
            Complete();
        }
    }
}
