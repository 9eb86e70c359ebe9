/*
 * Creates the GCS bucket on AssetManager, then sends a GetContentCommand to the registered
 * IServerAPI for the current player. The response callback sets CDN root, manifest URL and patch
 * list on GameConfig, and copies the manifest URL to AssetManager. With a simulated server, a
 * non-null patch stack override from ICore replaces the server's patches. Completion and failure
 * both happen inside the callback.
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
using System.Collections.Generic;
using Princess.Game.Server.Veltanor;

namespace Princess.Utils.Startup.Tasks
{
    public class ServerGetContentConfigTask : StartupTask
    {
        public override void Start()
        {
            Service.Get<AssetManager>().CreateGcsBucket();

            // The player id is read from IServerAPI, so this task needs a server API registered
            // earlier, as ServerAPIStartupTask does.
            string playerId = Service.Get<IServerAPI>().PlayerId;

            GetContentCommand cachedCommand = new GetContentCommand(false, playerId, delegate(Princess.Game.Server.Commands.GetContentResponse response)
            {
                if (response.Status != 0)
                {
                    // A non-zero status reports the failure and returns, leaving GameConfig
                    // unchanged.
                    FailedNetwork(9902u, "Failed to get content from the server. Response Code: {0}", response.Status);
                    return;
                }

                GameConfig gameConfig = Service.Get<GameConfig>();
                // When UseConfigContentUrls is set, CdnRoot and ManifestURL keep their configured
                // values. Otherwise both come from this response.
                if (!gameConfig.UseConfigContentUrls)
                {
                    // Only the first CDN root is used, so CdnRoots must contain at least one
                    // entry.
                    gameConfig.CdnRoot = response.CdnRoots[0];
                    if (gameConfig.UseAkamai)
                    {
                        // With UseAkamai, the manifest path is appended to the CDN root. A root
                        // "R" and a manifest "M" give "R/M". Otherwise the manifest value is used
                        // as given.
                        gameConfig.ManifestURL = gameConfig.CdnRoot + "/" + response.Manifest;
                    }
                    else
                    {
                        gameConfig.ManifestURL = response.Manifest;
                    }
                }
                // AssetManager receives the manifest URL in both branches, whether it came from
                // the config or from this response.
                Service.Get<AssetManager>().ManifestURL = gameConfig.ManifestURL;
                gameConfig.Patches = response.Patches;

                // The patch stack override is applied only for ServerAPISimulation. A real
                // server's patch list is never replaced here.
                if (Service.Get<IServerAPI>() is ServerAPISimulation)
                {
                    // If the local override stack is set, go ahead and set it.
                    System.Collections.Generic.List<string> overridenPatchStack = Service.Get<ICore>().PatchStackOverride;
                    if (overridenPatchStack != null)
                        gameConfig.Patches = overridenPatchStack;
                }

                Complete();
            });

            // The command and its callback are built before Sync, so the response handler is
            // attached by the time the command is sent.
            Service.Get<IServerAPI>().Sync(cachedCommand);
        }
    }
}
