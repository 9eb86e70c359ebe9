/*
 * Shows the loading screen, sends the player to the default location, and completes when the
 * location reports that it has loaded. Two GameEvents handlers are registered at Start and their
 * ids are kept in fields, so LocationLoaded can remove both before completing. Loading-progress
 * events in between are forwarded to the LoadingScreen. DEFAULT_LOCATION comes from game data,
 * with a fixed fallback when that value is empty.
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
    public class LoadLocationStartupTask : StartupTask
    {
        #region Private Variables
        /// <summary>
        /// Id returned when the LOCATION_LOADED handler is added. It is needed to remove that exact
        /// handler later.
        /// </summary>
        int locationLoadedEvent;
        /// <summary>
        /// Id of the LOADING_UPDATE handler, removed together with the location handler once
        /// loading ends.
        /// </summary>
        int loadingUpdateListenerId;
        #endregion

        #region Public methods
        public override void Start()
        {
            Service.Get<ScreenManager>().ShowLoadingScreen();

            // Both handlers are added before Travel is called, so any loaded or progress events
            // raised during the travel are not missed.
            locationLoadedEvent = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOCATION_LOADED, LocationLoaded);
            loadingUpdateListenerId = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOADING_UPDATE, HandleLoadingUpdateEvent);

            string location = Service.Get<GameData>().GetItem<ConstantItem>("DEFAULT_LOCATION").Value;
            if (string.IsNullOrEmpty(location))
            {
                // An empty or null DEFAULT_LOCATION value falls back to "loc_fairytales".
                location = "loc_fairytales";
            }
            Service.Get<GamePlayer>().Travel(location, null, false);
        }
        #endregion

        #region Private methods
        private void LocationLoaded(object[] args)
        {
            // Both handlers are removed by their stored ids before completing, so later location
            // loads do not call back into this finished task.
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, locationLoadedEvent);
            Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_UPDATE, loadingUpdateListenerId);
            Complete();
        }

        private void HandleLoadingUpdateEvent(object[] eventData)
        {
            // Progress is dropped when no LoadingScreen is registered with the ScreenManager.
            LoadingScreen loadingScreen = Service.Get<ScreenManager>().GetScreen<LoadingScreen>();
            if (loadingScreen == null)
            {
                return;
            }

            string parentFilter = string.Empty;

            // A second event value is used as the parent filter only in the dev environment.
            // Elsewhere the filter stays empty.
            if (eventData.Length > 1 && GameConfig.IsDevEnvironment)
            {
                parentFilter = (string)eventData[1];
            }

            // eventData[0] must hold a boxed float, because unboxing a boxed double or int to
            // float throws InvalidCastException.
            loadingScreen.Progress((float)eventData[0], parentFilter);
        }
        #endregion
    }
}
