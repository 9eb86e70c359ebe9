/*
 * Sets the SaveDataManager's SavingEnabled flag to a value chosen when the task is built, then
 * completes synchronously. The same task type can therefore turn saving on or off at a chosen
 * point in a startup sequence.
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
    public class SaveDataManagerEnableTask : StartupTask
    {
        #region Public Variables
        /// <summary>
        /// Value written to SavingEnabled when the task runs. The field is public, so it can be
        /// changed after construction and before Start.
        /// </summary>
        public bool enableSaving;
        #endregion

        #region Public methods
        public SaveDataManagerEnableTask(bool enableSaving)
        {
            this.enableSaving = enableSaving;
        }

        public override void Start()
        {
            // SavingEnabled is set on whatever SaveDataManager is registered, such as the one
            // BootstrapStartupTask sets.
            Service.Get<SaveDataManager>().SavingEnabled = enableSaving;
            Complete();
        }
        #endregion
    }
}
