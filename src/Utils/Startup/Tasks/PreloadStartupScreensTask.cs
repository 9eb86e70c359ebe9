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
    /// Creates and loads the common startup screens, leaving each hidden. Completion is tied to the
    /// CoppaScreen's ScreenLoadedEvent alone. The Sunset, Title, Loading and story menu screens
    /// start loading here, but the task does not wait for them.
    /// </summary>
    public class PreloadStartupScreensTask : StartupTask
    {
        public override void Start()
        {
            // common startup screens
            SunsetScreen sunsetScreen = new SunsetScreen();
            sunsetScreen.Load();
            sunsetScreen.Visible = false;

            CoppaScreen coppaScreen = new CoppaScreen();
            // Complete is attached before Load, so the task finishes as soon as the COPPA screen
            // reports that it has loaded, however soon that happens.
            coppaScreen.ScreenLoadedEvent += Complete;
            coppaScreen.Load();
            coppaScreen.Visible = false;

            TitleScreen titleScreen = new TitleScreen();
            titleScreen.Load();
            titleScreen.Visible = false;

            LoadingScreen loadingScreen = new LoadingScreen();
            loadingScreen.Load();
            loadingScreen.Visible = false;

            // Show(false) can return null, in which case there is no story menu to hide.
            StoryMenuScreen storySelection = StoryMenuScreen.Show(false);
            if (storySelection != null)
            {
                storySelection.Visible = false;
            }
        }
    }
}
