/*
 * Copies every MovieItem's movie asset into a Movies folder under persistentDataPath. Each copy
 * gets a ".hash" JSON file that records the asset's bundle hash. A movie is loaded again only when
 * its file or hash file is missing, or when the stored hash no longer matches the current bundle
 * hash. The loadingCount counter is shared by Start, the asset-load callbacks and
 * CompleteIfAllDone, and the task completes when it drops to zero.
 */
using System;
using System.Collections;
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
using System.Collections.Generic;

namespace Princess.Utils.Startup.Tasks
{
    public class CacheMoviesStartupTask : StartupTask
    {
        /// <summary>
        /// Holds the number of pending loads plus one guard. For example, with two movies of which
        /// one is already cached: the guard sets it to 1 and the uncached movie raises it to 2. The
        /// load callback and the final call in Start each subtract 1, so Complete runs on whichever
        /// happens second, in either order.
        /// </summary>
        private int loadingCount;

        public override void Start()
        {
            this.Description = "Caching Movies";
            
            const string moviesPath = "Movies";
            // Movies are written to persistentDataPath + "/Movies". The folder is created first so
            // the later file writes have a target directory.
            string localPersistentMovieFolder = Application.persistentDataPath + "/" + moviesPath;
            if (Directory.Exists(localPersistentMovieFolder) == false)
            {
                Directory.CreateDirectory(localPersistentMovieFolder);
            }
            
            IEnumerable<MovieItem> movieItems = Service.Get<GameData>().GetItemsAs<MovieItem>();
            loadingCount = 1; // add a safe guard that it won't complete until all movies have started loading.
            foreach (MovieItem movieItem in movieItems)
            {
                // The same Filename gives two paths. "Movies/{name}" is the asset path used with
                // AssetManager, and the persistent-folder path is where the copy is written.
                string movieAssetPath = string.Format("Movies/{0}", movieItem.Filename);

                string movieLocalPath = localPersistentMovieFolder + "/" + movieItem.Filename;
                CacheMovieFile(movieAssetPath, movieLocalPath);
            }

            CompleteIfAllDone();
        }

        private void CacheMovieFile(string movieAssetPath, string movieLocalPath)
        {
            // The sidecar file is the movie path with ".hash" appended. It holds a JSON object
            // whose "bundleHash" value identifies the bundle the copy came from.
            string hashFilePath = movieLocalPath + ".hash";
            bool alreadyCached = false;
            // Both files must exist to skip a copy. If either is missing, alreadyCached stays
            // false and the movie is loaded again.
            if (File.Exists(movieLocalPath) && File.Exists(hashFilePath))
            {
                string hashFileContents = File.ReadAllText(hashFilePath);
                try
                {
                    JSONObject jsonObject = JSONObject.Parse(hashFileContents, false);
                    string storedBundleHash = jsonObject.GetString("bundleHash");
                    AssetManager assetManager = Service.Get<AssetManager>();
                    // The current bundle hash is compared as a string with the stored one. A
                    // different value means the bundle changed since the copy was made, so the
                    // movie is cached again.
                    string actualFileHash = assetManager.GetBundleHashForAsset(movieAssetPath).ToString();
                    if (actualFileHash.Equals(storedBundleHash))
                    {
                        alreadyCached = true;
                    }
                }
                catch
                {
                    // A parse or hash-lookup exception is only logged. alreadyCached stays false,
                    // so the movie is copied again and a fresh hash file replaces the bad one.
                    Log.Error("Failed to parse movie json file: {0} - {1} - {2}", hashFilePath, movieAssetPath, movieLocalPath);
                }
            }

            if (alreadyCached == false)
            {
                // The increment happens before LoadAsset, so a callback that runs synchronously
                // cannot bring the count to zero while other movies remain in the loop.
                ++loadingCount;
                Service.Get<AssetManager>().LoadAsset<TextAsset>(movieAssetPath, (AssetEntry assetEntry, TextAsset asset) =>
                {
                    if (asset == null)
                    {
                        // When the asset manager returns no asset, the movie is looked up in
                        // Resources through MediaPlayerCtrl.
                        asset = MediaPlayerCtrl.LoadMovieFromResources<TextAsset>(movieAssetPath);
                    }

                    if (asset != null)
                    {
                        // The movie bytes are written before the hash file, so a hash is only
                        // recorded after its movie has been written.
                        Utilities.WriteAllBytesWithoutBackup(movieLocalPath, asset.bytes);
                        JSONObject jsonObject = new JSONObject();
                        jsonObject["bundleHash"] = Service.Get<AssetManager>().GetBundleHashForAsset(movieAssetPath).ToString();
                        Utilities.WriteAllTextWithoutBackup(hashFilePath, jsonObject.ToStringFormatted(0));
                        Log.Info("cached movie file: {0}", movieLocalPath);
                    }
                    else if (movieLocalPath.Contains(".ogv") == false)
                    {
                        // it's okay if ogv fails, but log an error otherwise since we're going to be breaking soon after
                        Log.Error("failed to cache movie: {0}", movieLocalPath);
                    }

                    // The asset is unloaded whether or not it was found, since its bytes are no
                    // longer needed after copying.
                    Service.Get<AssetManager>().UnloadAsset(movieAssetPath, true);

                    // Each load callback decrements the counter once, matching the single
                    // increment made before its LoadAsset call.
                    CompleteIfAllDone();
                });
            }
            else
            {
                Log.Info("movie file already cached: {0}", movieLocalPath);
            }
        }

        private void CompleteIfAllDone()
        {
            --loadingCount; // remove the safeguard that was added to ensure this couldn't complete immediately
            // The test uses <= 0 rather than == 0, so the task also completes if the counter ever
            // drops below zero.
            if (loadingCount <= 0)
            {
                Complete();
            }
        }
    }
}
