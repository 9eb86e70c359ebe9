/*
 * Checks the locally stored ANDI app data at startup and, when a player id registration was left
 * half done, replaces that id with a new one before writing the data back. GetAppData fills an
 * ANDIAppData object, and SetAppData writes it back. The write happens only when the read failed
 * or the id was reset. The task completes synchronously in every path.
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
using System.IO;
using Princess.Game.Events;
using Princess.Plugin;
using Boomlagoon.JSON;
using Princess.Plugin.HockeyApp;
using Princess.Plugin.Kochava;
using Princess.Plugin.ElvofenAnalytics;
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
using Princess.Utils.Json.Legacy;
using FastEditor;
using ProtoBuf;
using FastEditor.Core;

namespace Princess.Game.Startup.Tasks
{
    public class CreatePlayerIdTask : StartupTask
    {
        public override void Start()
        {
            // Check for missing playerid and restore it if still exists on dvice
            ANDIAppData andiData = new ANDIAppData();
            // GetAppData fills andiData in place and reports whether it succeeded. On failure the
            // object stays as constructed, and the block further down writes exactly that state
            // back.
            bool success = ANDIHelper.GetAppData(andiData);

            // The reset runs only for a successful read whose flags say the send side is done but
            // the receive side is still pending. For example, NeedToSend=false with
            // NeedToReceive=true resets the id, while NeedToSend=true leaves the stored data
            // untouched.
            if (success && !andiData.NeedToSendPlayerIdRegistration &&
                           andiData.NeedToReceivePlayerIdRegistration)
            {
                // found app receipts match but no local game, reregister to get playerId with app
                string badPlayerID = andiData.PlayerId;
                // The old id is captured first because Create replaces the PlayerId read later in
                // the log call. The log line therefore shows both the old id and the new one.
                andiData.Create();

                // Clearing success reuses the failed-read path below, so the regenerated data is
                // written back with SetAppData.
                success = false;
                Log.Error("Incomplete PlayerId Registration found on startup, resetting to a new playerid.  Old id: {0} => new id: {1}",
                            badPlayerID, andiData.PlayerId);
            }

            if (!success)
            {
                ANDIHelper.SetAppData(andiData);
            }

            Complete();
        }
    }
}
