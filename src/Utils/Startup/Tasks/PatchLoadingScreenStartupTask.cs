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
    /// <summary>
    /// Brings up the loading screen in two steps. The "loadingscreen" bundle is loaded first. Then
    /// a LoadingScreen is created, and once it has loaded, the startup splash object is removed.
    /// The two StepsComplete increments match TotalSteps of 2, and Complete comes only after the
    /// PATCHING_LOAD_SCREEN_PATCHED event has been fired.
    /// </summary>
    public class PatchLoadingScreenStartupTask : StartupTask
    {
        public override void Start()
        {
            Service.Get<AssetManager>().LoadBundle("loadingscreen", LoadingScreenBundleLoaded);
        }

        public override int TotalSteps
        {
            // Counts two steps: the bundle load and the splash removal, each adding one to
            // StepsComplete.
            get { return 2; }
        }

        private void LoadingScreenBundleLoaded(string error)
        {
            if (!string.IsNullOrEmpty(error))
            {
                // A bundle error stops the chain here, so no LoadingScreen is created and the
                // splash screen stays.
                FailedNetwork(9906u, "Failed to load loading screen bundle {0}", error);
                return;
            }

            ++StepsComplete;
            CreateLoadingScreen();
        }

        private void CreateLoadingScreen()
        {
            LoadingScreen loadingScreen = new LoadingScreen();
            // The handler is attached before Load, so it is already in place whenever the screen
            // raises ScreenLoadedEvent.
            loadingScreen.ScreenLoadedEvent += HideSplashScreen;
            loadingScreen.Load();
            loadingScreen.Visible = true;
        }

        private void HideSplashScreen()
        {
            // The handler is detached through the LoadingScreen that ScreenManager returns, which
            // assumes the new screen has been registered there. Detaching keeps a later
            // ScreenLoadedEvent from running this method again.
            Service.Get<ScreenManager>().GetScreen<LoadingScreen>().ScreenLoadedEvent -= HideSplashScreen;
            // The splash object is found by the name "ui_splash_screen". If it is not found,
            // removal is skipped, but the event and completion below still run.
            GameObject loadingSplashScreen = GameObject.Find("ui_splash_screen");
            if (loadingSplashScreen != null)
            {
                // The object is deactivated before it is destroyed, so it is hidden at once even
                // though the destroy takes effect later.
                loadingSplashScreen.SetActive(false);
                UnityEngine.Object.DestroyObject(loadingSplashScreen);
            }

            Service.Get<GameEvents>().FireEvent(GameEventType.PATCHING_LOAD_SCREEN_PATCHED);

            ++StepsComplete;

            Complete();
        }
    }
}
