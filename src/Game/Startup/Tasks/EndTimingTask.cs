/*
 * Ends a named BI timer as one step of a startup sequence. The timer name and context are fixed
 * when the task is built and used unchanged when it runs. Placing this task after the work being
 * measured sets where the timing stops. The task completes synchronously right after the EndTimer
 * call.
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

namespace Princess.Game.Startup.Tasks
{
    public class EndTimingTask : StartupTask
    {
        #region Private Variables
        /// <summary>
        /// Timer to close. It is passed to EndTimer as both its first and its third argument.
        /// </summary>
        string timerName;
        /// <summary>
        /// Context passed as the second argument to EndTimer, alongside the timer name.
        /// </summary>
        string context;
        #endregion

        #region Constructor
        /// <summary>
        /// Both values are stored as given, with no check for null or empty. Whatever the caller
        /// supplies reaches EndTimer unchanged when Start runs.
        /// </summary>
        public EndTimingTask(string timerName, string context)
        {
            this.timerName = timerName;
            this.context = context;
        }
        #endregion

        #region Public methods
        public override void Start()
        {
            // The final false is passed to EndTimer as is. No callback is awaited, so the task
            // completes as soon as the call returns.
            Service.Get<BI>().EndTimer(timerName, context, timerName, false);
            Complete();
        }
        #endregion
    }
}
