/*
 * Downloads, tracks and unloads Unity asset bundles and the assets inside them, and reports
 * loading metrics to the server. Patching runs in a fixed order: LoadManifestUrl resolves the
 * manifest location, LoadManifest fills Options.Manifest with URLs, sizes and versions,
 * LoadManifestBundle loads the AssetBundleManifest, and PatchBundles then requests bundles in
 * priority order. The Bundles and Assets dictionaries hold the state shared by all of these steps.
 * Each finished bundle registers its assets, which LoadAsset later loads asynchronously through
 * loadDispatcher. Update must be called every frame; it adjusts download concurrency, sends
 * metrics, pauses loading while Unity frees unused assets, and unloads released assets once their
 * wait time has passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Boomlagoon.JSON;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server.Commands;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Dispatcher;
using Princess.Utils.GUI;
using UnityEngine;

namespace Princess.Game.Asset.Loader
{
	/// <summary>
	/// Keeps two registries keyed by lowercase name: Bundles for downloaded bundles and Assets for
	/// the assets found inside them. The network dispatcher comes from ICore, while loadDispatcher
	/// handles asset loads from bundles that are already in memory.
	/// </summary>
	public class BundledAssetLoader : Utils.IDebugGUI, IDisposable
	{
		/// <summary>
		/// Uses unscaled real time as its clock, so request timing is not affected by
		/// Time.timeScale.
		/// </summary>
		protected RequestDispatcher loadDispatcher = new RequestDispatcher(() => Time.realtimeSinceStartup);
		/// <summary>
		/// Set to false while Resources.UnloadUnusedAssets runs. UpdateAllowLoading copies this
		/// value into loadDispatcher.AllowRequestStarting every frame.
		/// </summary>
		private bool allowLoading = true;
		/// <summary>
		/// Seconds between retries while LoadAsset waits for the bundle that holds a fetched asset
		/// to arrive.
		/// </summary>
		private const float FETCH_ASSET_UPDATE_DELAY = 0.1f;
	    /// <summary>
	    /// Bundle-name prefixes that GetBundleKeys always treats as unlocked, whatever the player's
	    /// progress, so these bundles are requested first.
	    /// </summary>
	    public static readonly string[] BASE_BUNDLE_KEYS = new[] { "ui/window", "ui/icon", "ui/texture", "system", "entity", "chunk", "animation" };



		/// <summary>
		/// Null until LoadManifestBundleDone loads it. Most size, progress and state queries return
		/// zero, an empty result or NOT_LOADED while it is null.
		/// </summary>
		protected AssetBundleManifest bundleManifest = null;
		/// <summary>
		/// Lowercase cleaned asset path mapped to its entry, filled by AddAssetEntryFromBundle when
		/// bundles load and by LoadAsset for assets it is still waiting for.
		/// </summary>
		protected Dictionary<string, AssetEntry> Assets = new Dictionary<string, AssetEntry>();
		/// <summary>
		/// Manifest bundle name mapped to its entry. The platform manifest bundle is also stored
		/// here under AssetManager.CurrentPlatform.
		/// </summary>
		protected Dictionary<string, AssetEntry> Bundles = new Dictionary<string, AssetEntry>();
		protected bool errorDuringPatching = false;
		/// <summary>
		/// Stored by PatchBundles. OnAllBundlesLoaded calls it once for each bundle failure and
		/// once with null when every bundle has loaded.
		/// </summary>
		protected Action<string> patchCompletionCallback = null;
		/// <summary>
		/// Set to the full bundle count at the start of UpdateBundleLoading and decremented for
		/// each bundle already loaded or newly recorded. UpdateLoadState treats zero or less as all
		/// bundles loaded.
		/// </summary>
		private int bundlesRemainingToLoadCount = 0;

		/// <summary>
		/// Assets waiting to be unloaded, keyed by their DeleteTime in whole seconds.
		/// </summary>
		private PriorityQueue<int, AssetEntry> pendingUnloads = new PriorityQueue<int, AssetEntry>();
        /// <summary>
        /// Real time of the last scheduled Resources.UnloadUnusedAssets, which limits that call to
        /// once every ten seconds.
        /// </summary>
        private float lastFlush = 0;
		private float nextLoadingMetricsUpdateTime = 0f;
		/// <summary>
		/// Counts uncached bundle downloads that have not yet been sent to the server.
		/// LoadBundleDone increments it and UploadBundleLoadingMetrics reduces it.
		/// </summary>
		private int    numDownloadedBundles = 0;
		/// <summary>
		/// Counts metric ticks during which nothing is left to load but unreported downloads
		/// remain. Reaching five forces an upload even if the batch is not full.
		/// </summary>
		private int    bundleStatsUpdateTickCount = 0;
		/// <summary>
		/// Lazily filled by AllAssetBundleNames. UpdateBundleLoading sorts this same array in
		/// place, so later readers see it in priority order.
		/// </summary>
		private string[] allAssetBundleNamesArray = null;

		/// <summary>
		/// True while AllRequestsCompleteEventHandler is subscribed, so the handler is never
		/// subscribed twice.
		/// </summary>
		private bool doUnloadOnAllRequestsCompleteEvent = false;
		/// <summary>
		/// The Resources.UnloadUnusedAssets operation in progress, or null when none is running.
		/// </summary>
		private AsyncOperation unloadUnusedAssets = null;

		#region IDebugGUI

		string IDebugGUI.DisplayName
		{
			get { return "Asset Loader"; }
		}

		/// <summary>
		/// Draws the debug panel. The Allow Loading and unload-flag toggles are displayed, but
		/// their returned values are not written back, so the panel cannot change them.
		/// </summary>
		void IDebugGUI.DrawGUI()
		{
			DebugGUI.BeginPanel();

            showCached = DebugGUI.ToggleField("Show Cached", showCached);
			// Passes AssetSizeFromUrl so each download row can show the manifest size of the
			// bundle behind its URL.
			RequestDispatcherUtils.DrawRequestGUI("Download Requests", Service.Get<ICore>().NetDispatcher, AssetSizeFromUrl);
			RequestDispatcherUtils.DrawRequestGUI("Load Requests", loadDispatcher, null);
			DebugGUI.Field("Waiting Unloads", this.pendingUnloads.Count);
			DebugGUI.ToggleField("Allow Loading", allowLoading);
			DebugGUI.ToggleField("doUnloadOnAllRequestsCompleteEvent", this.doUnloadOnAllRequestsCompleteEvent);
			DrawAssetsGUI("Assets", this.Assets);
			DrawAssetBundlesGUI("Bundles", this.Bundles);

			DebugGUI.EndPanel();
		}

		/// <summary>
		/// When false, the debug tables hide entries in the Cached state, which are bundle assets
		/// that are known but not loaded.
		/// </summary>
		private bool showCached = false;


		private DebugGUI.Table assetsTable;
		private DebugGUI.Table bundlesTable;
		/// <summary>
		/// The bundle row whose contents are expanded in the debug panel, toggled by clicking its
		/// name.
		/// </summary>
		private AssetEntry assetBundleDetail = null;
		private DebugGUI.Table bundleContentsTable;

		#endregion // IDebugGUI

		#region Utilities

		/// <summary>
		/// Bundle-name prefixes the player may use now, set by PrioritizeBundles. UpdateLoadState
		/// and GetUnlockedDownloadSize read it, so PrioritizeBundles must run before either of
		/// them.
		/// </summary>
		public string[] unlockedAssetPriorityKeys { get; private set; }
		/// <summary>
		/// Prefixes of content the player has not unlocked. They are only used to order requests
		/// after the unlocked ones.
		/// </summary>
		public string[] lockedAssetPriorityKeys { get; private set; }
        public AssetManager Owner { get; set; }
        public AssetManager.Options Options { get; set; }
        public virtual AssetLoadState LoadState { get; private set; }
		public string LastPatchedAssetName { get; private set; }

	    /// <summary>
	    /// Returns the relative URL the manifest stores for a bundle name. Callers treat an empty
	    /// result as a bundle missing from the manifest.
	    /// </summary>
	    public virtual string GetAssetUrl(string name)
	    {
		    return Options.Manifest.Entry(name);
	    }

	    public long AssetSize(string name)
	    {
		    return Options.Manifest.EntrySize(name);
	    }

		/// <summary>
		///  Pass in a URL from a Request
		///  Find the asset name the URL belongs to
		///  Look up the asset name size in the manifest
		/// </summary>
		public long AssetSizeFromUrl(string url)
		{
			// Returns 0 when the URL matches no manifest bundle or the bundle manifest is not
			// loaded yet.
			string assetName = GetAssetNameFromUrl(url);
			if (!string.IsNullOrEmpty(assetName))
			{
				return AssetSize(assetName);
			}

			return 0L;
		}

		/// <summary>
		/// Finds the bundle name whose manifest URL is a suffix of the given URL. For example, a
		/// request for a full CDN address ending in a bundle's relative path maps back to that
		/// bundle. This is a linear scan over every bundle, and the first match wins.
		/// </summary>
		private string GetAssetNameFromUrl(string url)
		{
			if (bundleManifest == null)
			{
				return string.Empty;
			}

			// Request names can be escaped, while manifest URLs are compared unescaped.
			url = WWW.UnEscapeURL(url);

			foreach (string bundleName in this.AllAssetBundleNames)
			{
				if (url.FastEndsWith(this.GetAssetUrl(bundleName)))
				{
					return bundleName;
				}
			}
			return string.Empty;
		}


		/// <summary>
		/// Turns a bundle asset path into the key used in Assets. For example,
		/// "assets/data/ui/icon/star.png" becomes "ui/icon/star": the 12-character "assets/data/"
		/// prefix and everything after the last dot are removed.
		/// </summary>
		protected static string CleanAssetPath(string path)
		{
			if ( path.FastStartsWith("assets/data/"))
				path = path.Substring(12);
			int idx = path.LastIndexOf('.');
			if (idx > -1)
				path = path.Substring(0, idx);
			return path;
		}

		/// <summary>
		/// A bundle that is Loading, NotLoaded or missing counts as not loaded.
		/// </summary>
		public bool IsBundleLoaded(string bundleName)
		{
			return Bundles!=null && Bundles.ContainsKey(bundleName) && Bundles[bundleName].State == AssetEntry.LoadState.Loaded;
		}

		/// <summary>
		/// Check to see if there are slow bundles
		/// check to see if a download is stuck
		/// </summary>
		public void CheckForStuckOrSlowBundleDownload()
		{
			// Building this list also refreshes each entry's transfer stats from its web request.
			List<AssetEntry> activeBundleDownloads = GetActiveDownloadBundles();

			if (null == activeBundleDownloads || activeBundleDownloads.Count == 0)
			{
				return;
			}

			float maxDownloadTimeAllowed = 0.0f;

			ConstantItem constantItem;

			if (!Service.Get<GameData>().TryGetItem("LOADING_METRICS_CHECK_FOR_SLOW_DL_TIME", out constantItem) || constantItem.IntValue == 0)
			{
				return;
			}

			maxDownloadTimeAllowed = constantItem.FloatValue;

			float now = Time.realtimeSinceStartup;

			for (int i = 0; i < activeBundleDownloads.Count; i++)
			{
				AssetEntry bundle = activeBundleDownloads[i];

				float dlTime = (now - bundle.StartTime);

				if (dlTime < maxDownloadTimeAllowed)
				{
					continue;
				}

				// If we've already reported an error, wait twice as long and report again (if still downloading)
				if (bundle.ReportedFlags.IsSetInt(8))
				{
					// Flag 8 marks a bundle that has already been reported as slow. With a
					// 30-second threshold, a bundle already reported is reported again only once
					// its last report is more than 60 seconds old. This doubled value stays in
					// place for the later bundles in the loop.
					maxDownloadTimeAllowed *= 2;
				}

				if (now - bundle.LastReportTime > maxDownloadTimeAllowed)
				{
					JSONObject serverData = new JSONObject();
					JSONObject bundleInfo = new JSONObject();

					bundleInfo["name"] = bundle.Name;
					bundleInfo["size"] = bundle.Size.ToString("0000000000");
					bundleInfo["bytesXfer"] = bundle.BytesTransferred.ToString("0000000000");
					bundleInfo["time"] = dlTime.ToString("0000.#");
					// Bytes per second divided by 1024. For example, 2,048,000 bytes in 10 seconds
					// gives 200.
					bundleInfo["xferRate"] = ((bundle.BytesTransferred / dlTime) / 1024).ToString("0000000.#");
					serverData["slowDownload"] = bundleInfo;

					PlayerClientLogCommand.SendToServer(serverData);


					bundle.ReportedFlags.SetInt(8);
					bundle.LastReportTime = now;
				}
			}
		}
		
		/// <summary>
		/// Sends transfer stats for uncached bundles that loaded since the last report. It sends a
		/// batch once LOADING_METRICS_NUM_BUNDLES_TO_UPLOAD downloads have built up, or after five
		/// quiet ticks with nothing left to load. A zero or missing constant turns it off.
		/// </summary>
		public void UploadBundleLoadingMetrics()
		{
			int numBundlesToSend = 0;
			
			ConstantItem constantItem;

			if (!Service.Get<GameData>().TryGetItem("LOADING_METRICS_NUM_BUNDLES_TO_UPLOAD", out constantItem) || constantItem.IntValue == 0)
			{
				return;
			}
			
			numBundlesToSend = constantItem.IntValue;
			
			// The tick count only grows while nothing is left to load. Any bundle still loading
			// resets it to zero.
			if (bundlesRemainingToLoadCount == 0 && numDownloadedBundles > 0)
			{
				bundleStatsUpdateTickCount++;
			}
			else
			{
				bundleStatsUpdateTickCount = 0;
			}
			
			// update logic
			// any of them reach a 'Loaded' state, 
			// report
			if ((numDownloadedBundles >= numBundlesToSend) 
				|| 
				(numDownloadedBundles > 0 && bundleStatsUpdateTickCount >= 5))
			{
				bundleStatsUpdateTickCount = 0;
			
				// 1 grab all non-reported stats
				// get all the entries from the hashMap
				List<AssetEntry> nonReportedStats = new List<AssetEntry>(); 

				// Picks Loaded, non-empty and uncached bundles that do not yet carry flag 1, and
				// stops at the batch size.
				foreach(KeyValuePair<string, AssetEntry> kvp in Bundles)
				{
					AssetEntry bundleInfo = kvp.Value;
					
					if (null == bundleInfo)
					{
						continue;
					}

					if (bundleInfo.State != AssetEntry.LoadState.Loaded)
					{
						continue;
					}

					if (bundleInfo.Size == 0)
					{
						continue;
					}

					if (bundleInfo.ReportedFlags.IsSetInt(1))
					{
						continue;
					}

					// skip cached bundles, we only want to report on bundles we dl'ed
					if (bundleInfo.IsCached == true)
					{
						continue;
					}

					nonReportedStats.Add(bundleInfo);

					if (nonReportedStats.Count >= numBundlesToSend)
					{
						break;
					}
				}

				// if the array is empty, set numDownloadedBundles to 0 and return
				if (nonReportedStats.Count == 0)
				{
					// Nothing is eligible, so the counter is cleared to stop further attempts
					// until LoadBundleDone counts new downloads.
					if (numDownloadedBundles > 0)
					{
						numDownloadedBundles = 0;
					}

					return;
				}
				
				// process
				// collect stats
				int numBundlesToReport = nonReportedStats.Count > numBundlesToSend ? numBundlesToSend : nonReportedStats.Count;

				// A very large starting value, so the first bundle's rate always becomes the
				// minimum.
				float minDlRate = 10000000000000f;
				float maxDlRate = 0f;
				float totalRate = 0f;

				JSONObject bundles = new JSONObject();
				
				// build object
				for (int i = 0; i < numBundlesToReport; i++)
				{
					AssetEntry entry = nonReportedStats[i];

					// Rate in KB per second. For example, 1,024,000 bytes loaded in 4 seconds
					// gives 250.
					float xferRate = ((entry.Size / entry.LoadTime) / 1024);
					
					totalRate += xferRate;

					if (xferRate < minDlRate)
					{
						minDlRate = xferRate;
					}

					if (xferRate > maxDlRate)
					{
						maxDlRate = xferRate;
					}
					
					JSONObject bundle = new JSONObject();
					bundle["size"] = entry.Size.ToString();
					bundle["time"] = entry.LoadTime.ToString(".#");
					bundle["rate"] = xferRate.ToString(".#");

					// Retry details are only added for bundles that needed more than one start
					// attempt.
					if (entry.RequestStartAttempts > 1)
					{
						bundle["attempts"] = entry.RequestStartAttempts.ToString();
						bundle["max"] =  Service.Get<ICore>().NetDispatcher.MaxStartAttempts.ToString();
						bundle["retryTime"] = Service.Get<ICore>().NetDispatcher.GetNextRetryTime(entry.RequestStartAttempts).ToString(".#");
					}
						
					bundles[entry.Name] = bundle;
					
					// mark the bundle as reported
					entry.ReportedFlags.SetInt(1);
				}

				JSONObject rootObject = new JSONObject();
				rootObject["bundles"] = bundles;

				JSONObject stats = new JSONObject();
				stats["numBundles"] = numBundlesToReport.ToString("00");
				stats["minXferRate"] = minDlRate.ToString("0000000.#");
				stats["avgXferRate"] = (totalRate/(float)numBundlesToReport).ToString("0000000.#");
				stats["maxXferRate"] = maxDlRate.ToString("0000000.#");
				
				rootObject["stats"] = stats;

                PlayerClientLogCommand.SendToServer(rootObject);

				// For example, with 7 counted downloads and a batch of 5, 2 remain for the next
				// upload. The value is clamped at zero.
				numDownloadedBundles = numDownloadedBundles - numBundlesToReport;

				if (numDownloadedBundles < 0)
				{
					numDownloadedBundles = 0;
				}
			}
		}

		/// <summary>
		/// Runs the slow-download check and the stats upload once every LOADING_METRICS_UPDATE_TIME
		/// seconds. When that constant is missing or zero, it checks again one second later.
		/// </summary>
		public void LoadingMetricsUpdate()
		{
			if (Service.Get<GameData>() == null)
			{
				return;
			}

			float now = Time.realtimeSinceStartup;

			if (now >= nextLoadingMetricsUpdateTime)
			{
				// look up time
				ConstantItem constantItem;

				// lookup frequency
				if (!Service.Get<GameData>().TryGetItem("LOADING_METRICS_UPDATE_TIME", out constantItem) || constantItem.IntValue == 0)
				{
					nextLoadingMetricsUpdateTime = now + 1f;
					return;
				}

				nextLoadingMetricsUpdateTime = now + constantItem.FloatValue;

				CheckForStuckOrSlowBundleDownload();
				UploadBundleLoadingMetrics();
			}
		}

		#region Update
		/// <summary>
		/// Runs once per frame: sets download concurrency, sends metrics, decides whether asset
		/// loads may start, then unloads assets that are due.
		/// </summary>
		public void Update()
		{
			UpdateDownloadThreads();
			LoadingMetricsUpdate();
			UpdateAllowLoading();
			UnloadAssets();
		}

		private static void UpdateDownloadThreads()
		{
			ICore core = Service.Get<ICore>();

			if (core == null || core.NetDispatcher == null)
			{
				return;
			}

			var sm = Service.Get<ScreenManager>();
			LoadingScreen loadingScreen = null;
			if (sm != null)
			{
				loadingScreen = sm.GetScreen<LoadingScreen>();
			}
			bool isLoading = loadingScreen != null && loadingScreen.Visible && !loadingScreen.IsClosed;

			// increment thread count when loading screen is visible
			core.NetDispatcher.MaxActiveRequests = (isLoading ? 3 : 1);
		}
		#endregion 
	   
		#region Patching States

		/// <summary>
		/// Resolves the URL of the content manifest and passes it to the callback. It passes an
		/// empty string on failure, and does nothing at all when the callback is null. With
		/// UseAkamai set, the configured ManifestURL is used directly. Otherwise the mapping file
		/// is downloaded from the GcsBucket and its default.n value is taken.
		/// </summary>
		public virtual void LoadManifestUrl(string mappingFile, Action<string> callback)
		{
			if (callback == null)
			{
				return;
			}

            if (Service.Get<GameConfig>().UseAkamai)
            {
                callback(Service.Get<GameConfig>().ManifestURL);
                return;
            }

			var bucket = Service.Get<AssetManager>().GcsBucket;
			Service.Get<ICore>().NetDispatcher.Start(new GcsFileRequest(mappingFile, bucket, request =>
			{
				WebRequest webRequest = (WebRequest)request;

				if (!string.IsNullOrEmpty(request.Error))
				{
					Log.Error("Unable to download: {0}, reason: {1}, tries: {2}", webRequest.Url, request.Error, request.StartAttempts);
					callback(string.Empty);
					return;
				}

				JSONObject result = webRequest.ResultJson;
				if (result != null)
				{
					callback(result["default"].Obj["n"].Str);
				}
				else
				{
					callback(string.Empty);
				}
			}));
		}

		/// <summary>
		/// Replaces Options.Manifest with an empty manifest for the current platform before
		/// downloading. The callback then receives null on success or an error message.
		/// </summary>
		public virtual void LoadManifest(string manifestUrl, Action<string> callback)
		{
            GameConfig gameConfig = Service.Get<GameConfig>();
			Options.Manifest = new CpipeManifest(AssetManager.CurrentPlatform);

            if (gameConfig.UseAkamai)
            {
                Service.Get<ICore>().NetDispatcher.Start(new WebRequest(manifestUrl,
                    request =>
                    {
                        this.LoadManifestDone(request, callback);
                    }));
                return;
            }

			var bucket = Service.Get<AssetManager>().GcsBucket;
			Service.Get<ICore>().NetDispatcher.Start(new GcsFileRequest(manifestUrl, bucket, request =>
			{
				this.LoadManifestDone(request, callback);
			}));
		}

		/// <summary>
		/// Fills Options.Manifest from the downloaded JSON. The callback is told about both
		/// download errors and a missing JSON body.
		/// </summary>
		private void LoadManifestDone(RequestDispatcher.IRequest request, Action<string> callback)
		{
			string error = null;

			WebRequest webRequest = (WebRequest)request;
			if (!string.IsNullOrEmpty(request.Error))
			{
				error = string.Format("Unable to download: {0}, reason: {1}, tries: {2}", webRequest.Url, request.Error, request.StartAttempts);
			}
			else
			{
				JSONObject result = webRequest.ResultJson;
				if (result != null)
				{
					Options.Manifest.FromJson(result);
				}
				else
				{
					error = string.Format("Downloaded manifest is invalid: {0}", request.Name);
				}
			}

			if (callback != null)
			{
				callback(error);
			}
		}

		#endregion

		#endregion // Utilities



		public int PendingUnloadCount { get { return this.pendingUnloads.Count; } }
		public int ActiveLoadRequests { get { return this.loadDispatcher.ActiveRequestCount; } }
		public int QueuedLoadReqests { get { return this.loadDispatcher.QueuedRequestCount; } }
		public int ActiveDownloadRequests { get { return Service.Get<ICore>().NetDispatcher.ActiveRequestCount; } }
		public int QueuedDownloadReqests { get { return Service.Get<ICore>().NetDispatcher.QueuedRequestCount; } }

		#region Bundle Manifest

		/// <summary>
		/// Marks a bundle as requested. An entry in the NotLoaded state becomes Loading, while
		/// Loading and Loaded entries are left as they are. A new entry stores its manifest size
		/// and its dependencies from the bundle manifest, or none if that manifest is not loaded.
		/// </summary>
		public void AddLoadingBundleEntry(string name)
		{
			if (Bundles.ContainsKey(name))
			{
				if (Bundles[name].State == AssetEntry.LoadState.NotLoaded)
				{
					Bundles[name].State = AssetEntry.LoadState.Loading;
				}
				return;
			}

			AssetEntry bundleEntry = new AssetEntry();
			string[] dependencies = (bundleManifest != null) ? bundleManifest.GetAllDependencies(name) : new string[0];
			bundleEntry.Name = name;
			bundleEntry.Bundle = null;
			bundleEntry.Size = AssetSize(name);
			bundleEntry.asset = null;
			bundleEntry.State = AssetEntry.LoadState.Loading;
			bundleEntry.Dependencies.AddRange(dependencies);
			Bundles.Add(name, bundleEntry);
		}

		/// <summary>
		/// Records whether the download will be served from Unity's cache. The metrics code uses
		/// this to separate cached loads from downloads.
		/// </summary>
		public void SetBundleEntryIsCached(string name, bool isCached)
		{
			if (!Bundles.ContainsKey(name))
			{
				Log.Error("UpdateLoadedBundleEntry has been called for a bundle that has never been added: " + name);
				return;
			}

			AssetEntry bundleEntry = Bundles[name];
			if (bundleEntry == null)
			{
				Log.Error("No bundle AssetEntry found for: " + name);
				return;
			}

			bundleEntry.IsCached = isCached;
		}

		/// <summary>
		/// Stores the loaded bundle and registers each asset inside it in Assets, which lets
		/// waiting LoadAsset calls find their bundle.
		/// </summary>
		public void SetBundleEntryToLoaded(string name, AssetBundle bundle)
		{
			if (!Bundles.ContainsKey(name))
			{
				Log.Error("UpdateLoadedBundleEntry has been called for a bundle that has never been added: " + name);
				return;
			}

			AssetEntry bundleEntry = Bundles[name];
			if (bundleEntry == null)
			{
				Log.Error("No bundle AssetEntry found for: " + name);
				return;
			}

			bundleEntry.Bundle = bundle;
			bundleEntry.asset = bundle;
			bundleEntry.State = AssetEntry.LoadState.Loaded;
			AddBundleAssets(bundle);
		}

		private void AddBundleAssets(AssetBundle bundle)
		{
			if (bundle == null)
			{
				return;
			}

			foreach (string assetNameInBundle in bundle.GetAllAssetNames())
			{
				AddAssetEntryFromBundle(assetNameInBundle, bundle);
			}
		}

		/// <summary>
		/// If the name already exists, logs an error and returns the existing entry without
		/// changing its state.
		/// </summary>
		protected AssetEntry AddAssetEntry(string assetName, AssetEntry.LoadState state)
		{
			if (Assets.ContainsKey(assetName))
			{
				Log.Error("Duplicate asset name {0} being fetched", assetName);
				return Assets[assetName];
			}

			AssetEntry assetEntry = new AssetEntry();
			assetEntry.Name = assetName;
			assetEntry.Bundle = null;
			assetEntry.State = state;
			Assets.Add(assetEntry.Name, assetEntry);
			return assetEntry;
		}

		/// <summary>
		/// Binds an asset to the bundle that contains it and marks it Cached, meaning it can be
		/// loaded from memory. An entry created earlier by LoadAsset in the Fetching state gets its
		/// bundle here, which ends UpdateFetchedAsset's polling. If the name is already bound to a
		/// different bundle, the first binding is kept.
		/// </summary>
		protected void AddAssetEntryFromBundle(string assetNameInBundle, AssetBundle bundle)
		{
			string assetName = CleanAssetPath(assetNameInBundle.ToLower());
			string bundleName = (bundle == null) ? "null bundle" : bundle.name;

			AssetEntry assetEntry;
			if (Assets.ContainsKey(assetName))
			{
				assetEntry = Assets[assetName];
				if (assetEntry.Bundle != null && bundle != null && assetEntry.Bundle != bundle)
				{
					Log.Error("Duplicate asset name {0} in bundle: {1}", assetName, bundleName);
					return;
				}
			}
			else
			{
				assetEntry = AddAssetEntry(assetName, AssetEntry.LoadState.Cached);
			}

			assetEntry.Bundle = bundle;
			assetEntry.State = AssetEntry.LoadState.Cached;
			assetEntry.AssetNameInBundle = assetNameInBundle;
		}

		/// <summary>
		/// Downloads the platform bundle that holds the AssetBundleManifest. The callback receives
		/// null on success or an error message. It fails early if the manifest has no URL for the
		/// platform name.
		/// </summary>
		public virtual void LoadManifestBundle(Action<string> callback)
		{
			string manifestBundle = AssetManager.CurrentPlatform;
			string url = GetAssetUrl(manifestBundle);
			if (string.IsNullOrEmpty(url))
			{
				if (callback != null)
				{
					callback(string.Format("Bundle \"{0}\" not found in manifest", manifestBundle));
				}
				return;
			}

			if (Service.Get<GameConfig>().UseAkamai)
			{
				// With UseAkamai set, the relative manifest URL is placed under the configured
				// CdnRoot.
				url = string.Format("{0}/{1}", Service.Get<GameConfig>().CdnRoot, url);
				Service.Get<ICore>().NetDispatcher.Start(new WebRequest(url,
					request => LoadManifestBundleDone(request, manifestBundle, callback)));
				return;
			}

			var bucket = Service.Get<AssetManager>().GcsBucket;
			Service.Get<ICore>().NetDispatcher.Start(new GcsFileRequest(url, bucket,
				request => LoadManifestBundleDone(request, manifestBundle, callback)));
		}

		/// <summary>
		/// Registers the platform bundle as Loaded and then loads its AssetBundleManifest
		/// asynchronously. Dictionary.Add throws if the platform key already exists, so this must
		/// run only once until UnloadBundles clears Bundles.
		/// </summary>
		protected void LoadManifestBundleDone(RequestDispatcher.IRequest request, string manifestBundle, Action<string> callback)
		{
			WebRequest webRequest = (WebRequest)request;
			if (webRequest == null || !string.IsNullOrEmpty(request.Error))
			{
				if (callback != null)
				{
					callback(string.Format("Unable to download: {0}, reason: {1}, tries: {2}", manifestBundle, request.Error, request.StartAttempts));
				}
				return;
			}

			AssetBundle bundle = webRequest.DownloadBundle;
			if (bundle == null)
			{
				if (callback != null)
				{
					callback(string.Format("Unable to download: {0}, reason: {1}, tries: {2}", manifestBundle, "Bundle is null", request.StartAttempts));
				}
				return;
			}

			AssetEntry bundleEntry = new AssetEntry();
			bundleEntry.Name = manifestBundle;
			bundleEntry.Bundle = bundle;
			bundleEntry.asset = bundle;
			bundleEntry.State = AssetEntry.LoadState.Loaded;
			Bundles.Add(manifestBundle, bundleEntry);

			// bundleManifest is only set once this asynchronous load completes, so the callback
			// marks the point where patching can start.
			loadDispatcher.Start(new AssetLoadRequest("AssetBundleManifest", bundle, typeof(AssetBundleManifest), manifestRequest =>
			{
				bundleManifest = manifestRequest.Result as AssetBundleManifest;
				if (callback != null)
				{
					callback(bundleManifest == null ? "Unable to load bundle manifest" : null);
				}
			}));
		}

		/// <summary>
		/// Empty until bundleManifest exists. After that it is the cached array from
		/// GetAllAssetBundles, and UpdateBundleLoading sorts that same array in place.
		/// </summary>
		protected virtual string[] AllAssetBundleNames
		{
			get { return (bundleManifest == null) ? (new string[] { }) : ((allAssetBundleNamesArray == null) ? (allAssetBundleNamesArray = bundleManifest.GetAllAssetBundles()) : allAssetBundleNamesArray); }
		}

		/// <summary>
		/// Overall progress from 0 to 1. It is the bytes of active downloads plus the manifest
		/// sizes of loaded bundles, divided by the total size of unlocked bundles. For example, 2
		/// MB in flight plus 6 MB loaded out of 10 MB unlocked gives 0.8.
		/// </summary>
		public float Progress
		{
			get
			{
				if (bundleManifest == null)
				{
					return 0;
				}

				long unlockedDownloadSize = this.GetUnlockedDownloadSize();
				if (unlockedDownloadSize == 0)
				{
					// Didn't load the manifest yet.
					int totalBundles = this.AllAssetBundleNames.Length;
					int bundlesLoaded = totalBundles - bundlesRemainingToLoadCount;
					return (float)bundlesLoaded / totalBundles;
				}

				return (float)(this.GetDownloadsInProgressSize() + this.GetCompletedDownloadSize()) / unlockedDownloadSize;
			}
		}

        /// <summary>
        /// Progress of the downloads in flight only: bytes estimated so far divided by their
        /// combined manifest sizes. It returns 0 when nothing is downloading.
        /// </summary>
        public float CurrentBundleProgress
        {
            get
            {
                if (bundleManifest == null)
                {
                    return 0;
                }

                long currentBundleSize = this.GetDownloadsInProgressSizeWhenFinished();
                if (currentBundleSize == 0)
                {
                    return 0;
                }

                return (float)this.GetDownloadsInProgressSize() / currentBundleSize;
            }
        }

        /// <summary>
        /// Adds the manifest size of a bundle once for each unlocked prefix it starts with.
        /// </summary>
        public long GetUnlockedDownloadSize()
        {
            if (bundleManifest == null)
            {
                return 0;
            }

            long totalSize = 0;
            foreach (string assetBundleName in this.AllAssetBundleNames)
            {
                foreach (string priorityKey in this.unlockedAssetPriorityKeys)
                {
                    if (assetBundleName.FastStartsWith(priorityKey))
                    {
                        totalSize += this.AssetSize(assetBundleName);
                    }
                }
            }
            return totalSize;
        }

		public long GetTotalDownloadSize()
	    {
		    if (bundleManifest == null)
		    {
			    return 0;
		    }

		    long totalSize = 0;
		    foreach (string assetBundleName in this.AllAssetBundleNames)
		    {
			    string bundleName = assetBundleName;
			    totalSize += AssetSize(bundleName);
		    }
		    return totalSize;
	    }

		/// <summary>
		/// Sums manifest sizes, not transferred bytes, so cached loads count in full.
		/// </summary>
		public long GetCompletedDownloadSize()
	    {
		    long loadedSize = 0;
		    foreach (KeyValuePair<string, AssetEntry> kvp in this.Bundles)
		    {
			    if (kvp.Value.State == AssetEntry.LoadState.Loaded)
			    {
				    string bundleName = kvp.Key;
				    loadedSize += AssetSize(bundleName);
			    }
		    }
		    return loadedSize;
	    }

		public long GetDownloadsInProgressSize()
		{
			ICore core = Service.Get<ICore>();
			if (core == null || core.NetDispatcher == null)
			{
				return 0;
			}

			long downloadedSize = 0;
			foreach (var download in core.NetDispatcher.Active)
			{
				downloadedSize += this.GetDownloadedBytesFromAssetDownloadRequest(download);
			}
			return downloadedSize;
		}

        /// <summary>
        /// The combined manifest size of the bundles behind the active requests. Requests whose URL
        /// matches no bundle are ignored.
        /// </summary>
        public long GetDownloadsInProgressSizeWhenFinished()
        {
            ICore core = Service.Get<ICore>();
            if (core == null || core.NetDispatcher == null)
            {
                return 0;
            }

            long downloadIWhenFinishedSize = 0;
            foreach (var download in core.NetDispatcher.Active)
            {
                string assetName = this.GetAssetNameFromUrl(download.Name);
                if (!string.IsNullOrEmpty(assetName))
                {
                    downloadIWhenFinishedSize += this.AssetSize(assetName);
                }
            }
            return downloadIWhenFinishedSize;
        }

		/// <summary>
		///  Estimates the downloaded bytes from the request progress and the manifest size of the asset.
		/// </summary>
		private long GetDownloadedBytesFromAssetDownloadRequest(RequestDispatcher.IRequest download)
		{
			long downloadedBytes = 0;
			
			string assetName = GetAssetNameFromUrl(download.Name);

			if(!string.IsNullOrEmpty(assetName)) 
			{
				long assetSize = this.AssetSize(assetName);
				// For example, progress 0.25 on a 4,000,000-byte bundle counts as 1,000,000 bytes.
				downloadedBytes = (long)(download.Progress * assetSize);
			}
				
			return downloadedBytes;
		}

		/// <summary>
		/// Returns null rather than an empty list when there is no dispatcher or nothing is active.
		/// Each bundle found has its download stats refreshed from its web request before it is
		/// returned.
		/// </summary>
		private List<AssetEntry> GetActiveDownloadBundles()
		{
			ICore core = Service.Get<ICore>();

			if (core == null || core.NetDispatcher == null)
			{
				return null;
			}

			if (core.NetDispatcher.ActiveRequestCount == 0)
			{
				return null;
			}

			List<AssetEntry> activeBundles = new List<AssetEntry>(); 

			foreach (RequestDispatcher.IRequest download in core.NetDispatcher.Active)
			{
				string assetName = GetAssetNameFromUrl(download.Name);

				if (!string.IsNullOrEmpty(assetName) && Bundles.ContainsKey(assetName))
				{
					AssetEntry entry = Bundles[assetName];
					entry.UpdateBundleDownloadStatsFromWebRequest((download as WebRequest), this.AssetSize(entry.Name));
					activeBundles.Add(entry);
				}
			}
			
			return activeBundles;
		}

		/// <summary>
		/// Starts patching. The callback is stored for OnAllBundlesLoaded rather than called
		/// directly, except when the bundle manifest is missing. If background patching already
		/// started the loads inside PrioritizeBundles, they are not started a second time.
		/// </summary>
		public virtual void PatchBundles(Action<string> callback)
		{
			if (bundleManifest == null)
			{
                if (callback!=null)
                    callback("Missing bundle manifest");
                return;
			}
			
			patchCompletionCallback = callback;
			errorDuringPatching = false;
			if (!PrioritizeBundles(StoryMenuScreen.SelectedStory))
			{
				LoadRemainingBundles();
			}
		}


        /// <summary>
        /// Rebuilds the unlocked and locked prefix lists with the given content group counted as
        /// unlocked, then updates LoadState. It returns true only when background patching has
        /// already started loading.
        /// </summary>
        public bool PrioritizeBundles(string priorityContentGroupUid = "")
	    {
		    unlockedAssetPriorityKeys = this.GetBundleKeys(true, priorityContentGroupUid);
		    lockedAssetPriorityKeys = this.GetBundleKeys(false, priorityContentGroupUid);
		    this.UpdateLoadState();
		    if (Options.PatchInBackground)
		    {
			    this.LoadRemainingBundles();
			    return true;
		    }
		    return false;
	    }

		/// <summary>
		/// Builds one prefix list: the base keys, for the unlocked list only, followed by the keys
		/// for each game phase from the tutorial through act 4, in that order. This order sets
		/// request priority.
		/// </summary>
		private string[] GetBundleKeys(bool returnUnlockedBundles, string priorityContentGroupUid = "")
		{
			List<string> bundleKeys = new List<string>();

            if (returnUnlockedBundles == true)
            {
                bundleKeys.AddRange(BASE_BUNDLE_KEYS);
            }

            // For several reasons, it's more reliable (and simpler) to download everything for a completed act instead of just downloading the content groups that were seen by the player
            bundleKeys.AddRange(this.GetBundleKeysForGamePhase(GamePhase.TUTORIAL, returnUnlockedBundles, priorityContentGroupUid)); 
            bundleKeys.AddRange(this.GetBundleKeysForGamePhase(GamePhase.ACT1, returnUnlockedBundles, priorityContentGroupUid)); 
            bundleKeys.AddRange(this.GetBundleKeysForGamePhase(GamePhase.ACT2, returnUnlockedBundles, priorityContentGroupUid)); 
            bundleKeys.AddRange(this.GetBundleKeysForGamePhase(GamePhase.ACT3, returnUnlockedBundles, priorityContentGroupUid)); 
            bundleKeys.AddRange(this.GetBundleKeysForGamePhase(GamePhase.ACT4, returnUnlockedBundles, priorityContentGroupUid)); 
            
            return bundleKeys.ToArray();
		}

	    /// <summary>
	    /// For a phase the player has reached, the unlocked list gets "&lt;phase&gt;/global" and
	    /// the unlocked content groups, and the locked list gets the locked groups. For a phase not
	    /// yet reached, the unlocked list gets nothing and the locked list gets the global key plus
	    /// every content group. For example, ACT2 gives "act2/global".
	    /// </summary>
	    private List<string> GetBundleKeysForGamePhase(GamePhase gamePhase, bool returnUnlockedBundles, string priorityContentGroupUid = "")
	    {
		    var assetBundleKeys = new List<string>();
		    if (GamePlayer.HasPlayerReachedGamePhase(gamePhase))
		    {
			    if (returnUnlockedBundles)
			    {
				    assetBundleKeys.Add(gamePhase.ToString().ToLower() + "/global");
			    }
			    assetBundleKeys.AddRange(this.EnumerateContentGroupBundleKeys(gamePhase, returnUnlockedBundles, priorityContentGroupUid));
			    return assetBundleKeys;
		    }

		    if (!returnUnlockedBundles)
		    {
			    assetBundleKeys.Add(gamePhase.ToString().ToLower() + "/global");
			    assetBundleKeys.AddRange(this.EnumerateContentGroupBundleKeys(gamePhase, true, priorityContentGroupUid));
			    assetBundleKeys.AddRange(this.EnumerateContentGroupBundleKeys(gamePhase, false, priorityContentGroupUid));
		    }
		    return assetBundleKeys;
	    }

	    /// <summary>
	    /// Prefixes every content group with the phase name, whichever phase the group belongs to.
	    /// The priority group counts as unlocked only in a phase the player has reached. For
	    /// example, uid "cg_forest" in the tutorial gives "tutorial/forest" and also "forest_ui_".
	    /// </summary>
	    private List<string> EnumerateContentGroupBundleKeys(GamePhase gamePhase, bool returnUnlockedBundles, string priorityContentGroupUid = "")
	    {
		    var assetBundleKeys = new List<string>();
		    var contentGroups = Service.Get<GameData>().GetItemsByType<ContentGroupItem>();
		    foreach (ContentGroupItem contentGroup in contentGroups)
		    {
			    bool isNotLocked = !contentGroup.IsLocked;
			    if (GamePlayer.HasPlayerReachedGamePhase(gamePhase) && contentGroup.Uid == priorityContentGroupUid)
			    {
				    isNotLocked = true;
			    }

			    if (returnUnlockedBundles == isNotLocked)
			    {
				    assetBundleKeys.Add(gamePhase.ToString().ToLower() + "/" + GetBundlePrefixFromContentGroupUid(contentGroup.Uid));

				    if (gamePhase == GamePhase.TUTORIAL)
				    {
					    assetBundleKeys.Add(GetBundlePrefixFromContentGroupUid(contentGroup.Uid + "_ui_"));
				    }
			    }
		    }
		    return assetBundleKeys;
	    }

        /// <summary>
        /// Removes every "cg_" in the uid, not just a leading one.
        /// </summary>
        public static string GetBundlePrefixFromContentGroupUid(string contentGroupUid)
        {
            return contentGroupUid.Replace("cg_", string.Empty);
        }
	    
	    /// <summary>
	    /// Requests every bundle that is not loaded and not already requested, in priority order.
	    /// The remaining count is reset to the full total and then decremented for each bundle
	    /// already loaded.
	    /// </summary>
	    protected void UpdateBundleLoading()
		{
			// get rid of pending requests that have not started
			Service.Get<ICore>().NetDispatcher.ClearPendingRequests();

			// Must run after the pending requests are cleared, so that bundles whose queued
			// request was dropped go back to NotLoaded and are requested again below.
			ClearLoadingBundleEntries();

			string[] bundles = this.AllAssetBundleNames;
			bundlesRemainingToLoadCount = bundles.Length;

			List<string> allPriorityKeys = new List<string>();
			allPriorityKeys.AddRange(unlockedAssetPriorityKeys);
			allPriorityKeys.AddRange(lockedAssetPriorityKeys);
			// Sorts the cached AllAssetBundleNames array in place so the requests below start with
			// the highest-priority prefixes.
			PrioritizeBundlesContainingKeys(bundles, allPriorityKeys.ToArray());

			foreach (string bundleName in bundles)
			{
				var isBundleLoaded = IsBundleLoaded(bundleName); 
				if (isBundleLoaded)
				{
					bundlesRemainingToLoadCount--;
					UpdateLoadState();
					continue;
				}

				// Any state other than NotLoaded counts as already requested. This includes
				// Loading, while bundles reset by ClearLoadingBundleEntries are requested again.
				if (Bundles.ContainsKey(bundleName) && Bundles[bundleName].State != AssetEntry.LoadState.NotLoaded)
				{
					// Bundle request has already been issued
					continue;
				}
				
				// Unless patching runs in the background, only bundles under an unlocked prefix
				// are started. Locked bundles stay in the remaining count, so ALL_ASSETS_LOADED is
				// not reached until they load.
				bool onlyStartUnlockedBundles = !Options.PatchInBackground;
				if (GameConfig.IsDevEnvironment || GameConfig.IsQaEnvironment || GameConfig.IsQa2Environment)
				{
				    if (Service.Get<ICore>().DebugOnlyLoadUnlockedBundles)
				    {
                        onlyStartUnlockedBundles = true;
				    }
				}
			
				if (onlyStartUnlockedBundles)
				{
					bool isBundleUnlocked = false;
					foreach (string key in this.unlockedAssetPriorityKeys)
					{
						if (bundleName.FastStartsWith(key))
						{
							isBundleUnlocked = true;
							break;
						}
					}
			
					if (!isBundleUnlocked)
					{
						continue;
					}
				}
			
				LoadBundle(bundleName, RecordLoadedBundle);
			}
	    }

		/// <summary>
		/// Resets Loading entries that have no active download behind them. They are matched by URL
		/// suffix, as GetAssetNameFromUrl does.
		/// </summary>
		private void ClearLoadingBundleEntries()
		{
			List<string> loadingBundleUrls = new List<string>();
			foreach (RequestDispatcher.IRequest download in Service.Get<ICore>().NetDispatcher.Active)
			{
				// web request unescapes then escapes the url when it is downloaded for some reason
				// and we use unescaped urls in the bundles hash so unescape power rangers
				loadingBundleUrls.Add(WWW.UnEscapeURL(download.Name));
			}

			foreach (KeyValuePair<string, AssetEntry> bundle in Bundles)
			{
				if (bundle.Value.State == AssetEntry.LoadState.Loading)
				{
					bool isBundleLoading = false;
					foreach (string url in loadingBundleUrls)
					{
						if (url.FastEndsWith(GetAssetUrl(bundle.Key)))
						{
							isBundleLoading = true;
						}
					}

					if (!isBundleLoading)
					{
						// A bundle marked Loading with no active request behind it (for example,
						// after the clear above) becomes NotLoaded.
						bundle.Value.State = AssetEntry.LoadState.NotLoaded;
					}
				}
			}
		}

		/// <summary>
		/// Completion handler for bundles requested by UpdateBundleLoading. Any failure is passed
		/// to the patch callback as an error, and patching continues with the other bundles. The
		/// bundle name here is the unescaped URL set in LoadBundleDone, which is mapped back to the
		/// manifest name.
		/// </summary>
		private void RecordLoadedBundle(AssetBundle bundleAsset, string error)
		{
			if (!string.IsNullOrEmpty(error))
			{
				OnAllBundlesLoaded(error);
				return;
			}

			if (bundleAsset == null)
			{
				OnAllBundlesLoaded("Null AssetBundle in RecordLoadedBundle");
				return;
			}

			string assetName = this.GetAssetNameFromUrl(bundleAsset.name);
			if (string.IsNullOrEmpty(assetName))
			{
				string errorString = "Asset bundle with url '" + bundleAsset.name + "' was not found in bundle manifest";
				OnAllBundlesLoaded( errorString);
				return;
			}

			// Decrementing the count before UpdateLoadState lets the final bundle move the state
			// to ALL_ASSETS_LOADED.
			bundlesRemainingToLoadCount--;
			SetBundleEntryToLoaded(assetName, bundleAsset);
			LastPatchedAssetName = assetName;

			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents != null)
			{
				// Lets listeners show which asset was just patched, for example on the loading
				// screen.
				gameEvents.FireEvent(GameEventType.PATCHING_ASSET, assetName);
			}

			UpdateLoadState();
		}

		/// <summary>
		/// Does nothing once all assets are loaded. Otherwise it re-runs the request pass, which
		/// skips bundles already loaded or requested.
		/// </summary>
		protected void LoadRemainingBundles()
		{
			UpdateLoadState();

			if (LoadState == AssetLoadState.ALL_ASSETS_LOADED)
			{
				return;
			}

			UpdateBundleLoading();
		}

	    /// <summary>
	    /// A null error means patching finished. errorDuringPatching stays true after any failure,
	    /// because it is only reset by PatchBundles.
	    /// </summary>
	    private void OnAllBundlesLoaded(string error)
	    {
		    if (!string.IsNullOrEmpty(error))
		    {
			    this.errorDuringPatching = true;
		    }
		    if (this.patchCompletionCallback != null)
		    {
			    this.patchCompletionCallback(error);
		    }
	    }

		/// <summary>
		/// Sends a bundleLoadEvent when the state reaches ALL_UNLOCKED_ASSETS_LOADED or
		/// ALL_ASSETS_LOADED, split into cached loads and downloads. The LOADING_EVENT_SYSTEM_MODE
		/// constant chooses when the event is sent. A missing or out-of-range value turns it off.
		/// </summary>
		private void UpdateLoadingMetricsForStateChange(AssetLoadState loadState)
		{
			// 1 count the the number of uncached bundles
			int numCachedBundles = 0;
			// This local shadows the field of the same name. The field's count of unreported
			// downloads is not changed here.
			int numDownloadedBundles = 0;
			long totalCachedBytes = 0;
			long totalDownloadedBytes = 0;
			float totalCachedMemLoadTime = 0f;
			float totalDownloadedMemLoadTime = 0f;
			
			int loadingReportedFlags = 0;
			string loadStateString = string.Empty;

			LoadingEventSystemMode loadingEventEveryXMode = LoadingEventSystemMode.LOADING_EVENT_SYSTEM_OFF;

			ConstantItem constantItem;

			if (Service.Get<GameData>().TryGetItem("LOADING_EVENT_SYSTEM_MODE", out constantItem))
			{
				loadingEventEveryXMode = (LoadingEventSystemMode)constantItem.IntValue;

				if (loadingEventEveryXMode < LoadingEventSystemMode.LOADING_EVENT_SYSTEM_OFF ||
				    loadingEventEveryXMode > LoadingEventSystemMode.LOADING_EVENT_SYSTEM_ALL)
				{
					loadingEventEveryXMode = LoadingEventSystemMode.LOADING_EVENT_SYSTEM_OFF;
				}
			}

			if (loadingEventEveryXMode == LoadingEventSystemMode.LOADING_EVENT_SYSTEM_OFF)
			{
				return;
			}

			if (loadState == AssetLoadState.ALL_UNLOCKED_ASSETS_LOADED)
			{
				// Flag 2 marks bundles counted in the unlocked event. Flag 4 marks those counted
				// in the all event.
				loadingReportedFlags = 2;
				loadStateString = "unlocked";
			}
			else if (loadState == AssetLoadState.ALL_ASSETS_LOADED)
			{
				loadingReportedFlags = 4;
				loadStateString = "all";
			}
			else
			{
				Log.Error("Invalid state passed to UpdateLoadingMetricsForStateChange: " + loadState.ToString());
				return;
			}

			// get all the entries from the hashMap
			foreach(KeyValuePair<string, AssetEntry> kvp in Bundles)
			{
				AssetEntry bundleInfo = kvp.Value;
				
				if (null == bundleInfo)
				{
					continue;
				}
				
				if (bundleInfo.State != AssetEntry.LoadState.Loaded)
				{
					continue;
				}
				
				if (bundleInfo.Size == 0)
				{
					continue;
				}
				
				// The all event skips bundles already counted in the unlocked event, so it only
				// covers bundles loaded after that event.
				if (loadState == AssetLoadState.ALL_ASSETS_LOADED)
				{
					if (bundleInfo.ReportedFlags.IsSetInt(2))
					{
						continue;
					}
				}
				
				if (bundleInfo.IsCached == true)
				{
					numCachedBundles++;
					totalCachedBytes += bundleInfo.Size;
					totalCachedMemLoadTime += bundleInfo.LoadTime;
				}
				else
				{
					numDownloadedBundles++;
					totalDownloadedBytes += bundleInfo.Size;
					totalDownloadedMemLoadTime += bundleInfo.LoadTime;
				}
				
				// mark the bundle as reported
				bundleInfo.ReportedFlags.SetInt(loadingReportedFlags);
			}

            // We send this event once for new players
            // Once for old players who are seeing assets for the first time
            // Once for old players who have already seen assets
            if (loadingEventEveryXMode == LoadingEventSystemMode.LOADING_EVENT_SYSTEM_FIRST_TIME_PLAYERS_ONLY)
			{
			    // FIRST_TIME_PLAYERS_ONLY sends only when every counted bundle was downloaded.
			    // PARTIAL_PATCH sends only when downloads are at least as many as cached loads.
			    // ALL always sends.
			    if (numCachedBundles > 0 || numDownloadedBundles == 0)
			    {
			        return;
			    }
			}
            else if (loadingEventEveryXMode == LoadingEventSystemMode.LOADING_EVENT_SYSTEM_PARTIAL_PATCH
                    && numDownloadedBundles < numCachedBundles)
            {
                return;
            }
            
			JSONObject data = new JSONObject();
			data["type"] = loadStateString;
			data["numCached"] = numCachedBundles.ToString("000");
			if (numCachedBundles > 0)
			{
				data["cachedBytes"] = totalCachedBytes.ToString("0000000000");
				data["cachedTime"] = totalCachedMemLoadTime.ToString("0000.###");
				// Rate in KB per second. For example, 5,120,000 bytes over 4 seconds gives 1250.
				data["cachedXferRate"] = ((totalCachedBytes / 1024f) / totalCachedMemLoadTime).ToString("0000000.#");
			}
			data["numDL"] = numDownloadedBundles.ToString("000");
			if (numDownloadedBundles > 0)
			{
				data["DLBytes"] = totalDownloadedBytes.ToString("0000000000");
				data["DLTime"] = totalDownloadedMemLoadTime.ToString("0000.###");
				data["DLXferRate"] = ((totalDownloadedBytes / 1024f) / totalDownloadedMemLoadTime).ToString("0000000.#");
			}

			JSONObject rootObject = new JSONObject();
			rootObject["bundleLoadEvent"] = data;

			Princess.Game.Server.Commands.PlayerClientLogCommand.SendToServer(rootObject);
		}
		/// <summary>
		/// Moves LoadState forward: NOT_LOADED while any bundle under an unlocked prefix is
		/// missing, then ALL_UNLOCKED_ASSETS_LOADED, then ALL_ASSETS_LOADED once no bundles remain.
		/// Each step fires its event and metrics only on the transition. If the prefixes change and
		/// an unlocked bundle is missing, it can fall back to NOT_LOADED.
		/// </summary>
		private void UpdateLoadState()
		{
			if (bundleManifest == null)
			{
				this.LoadState = AssetLoadState.NOT_LOADED;
				return;
			}

			foreach (string assetBundleName in this.AllAssetBundleNames)
			{
				foreach (string priorityKey in this.unlockedAssetPriorityKeys)
				{
					if (assetBundleName.FastStartsWith(priorityKey) && !this.IsBundleLoaded(assetBundleName))
					{
						this.LoadState = AssetLoadState.NOT_LOADED;
						return;
					}
				}
			}

			// Only the move out of NOT_LOADED fires the unlocked-complete event, so repeated calls
			// do not fire it again.
			if (LoadState == AssetLoadState.NOT_LOADED)
			{
				LoadState = AssetLoadState.ALL_UNLOCKED_ASSETS_LOADED;

				Service.Get<GameEvents>().FireEvent(GameEventType.PATCHING_UNLOCKED_ASSETS_COMPLETE);
				UpdateLoadingMetricsForStateChange(LoadState);
			}

			// Needs the unlocked state first, so both steps can happen in one call when the last
			// bundle arrives. The patch callback then receives null.
			if (bundlesRemainingToLoadCount <= 0 && LoadState == AssetLoadState.ALL_UNLOCKED_ASSETS_LOADED)
			{
				Service.Get<GameEvents>().FireEvent(GameEventType.PATCHING_END);
				LoadState = AssetLoadState.ALL_ASSETS_LOADED;
				this.OnAllBundlesLoaded(null);
				UpdateLoadingMetricsForStateChange(LoadState);
			}
		}

		/// <summary>
		/// Sorts bundles by the first key in the list that only one of the two names starts with.
		/// Names that both start with the same earlier key compare equal. With keys ["ui/window",
		/// "act1/global"], "ui/window_main" sorts before "act1/global_a", which sorts before
		/// bundles that match no key.
		/// </summary>
		private static void PrioritizeBundlesContainingKeys(string[] bundles, string[] keys)
		{
			Array.Sort(bundles, (bundle1, bundle2) =>
			{
				// check if bundles contain any higher priority keys
				foreach (string key in keys)
				{
					bool containsKey1 = bundle1.FastStartsWith(key);
					bool containsKey2 = bundle2.FastStartsWith(key);
					if (containsKey1 && !containsKey2)
					{
						return -1;
					}
					if (!containsKey1 && containsKey2)
					{
						return 1;
					}
					if (containsKey1 && containsKey2)
					{
						return 0;
					}
				}

				return 0;
			});
		}

		/// <summary>
		/// Starts one bundle download and marks the entry Loading first. The callback receives
		/// either the bundle or an error, never both. The manifest version is passed so Unity's
		/// cache can serve an unchanged bundle without downloading it again.
		/// </summary>
		public virtual void LoadBundle(string name, Action<AssetBundle, string> callback)
		{
		    string url = this.GetAssetUrl(name);
			if (string.IsNullOrEmpty(url))
			{
				if (callback != null)
			    {
                    callback(null, string.Format("Bundle \"{0}\" not found in content manifest", name));
			    }
				return;
			}

			AddLoadingBundleEntry(name);

			long assetVersion = Options.Manifest.EntryVersion(name);
		    if (Service.Get<GameConfig>().UseAkamai)
		    {
		        url = string.Format("{0}/{1}", Service.Get<GameConfig>().CdnRoot, url);

				// Escapes the slashes of the bundle name inside the CDN URL. For example,
				// "ui/icon" becomes "ui%2Ficon".
				url = url.Replace(name, name.Replace("/", "%2F"));

		        // mark bundle cached/uncached
				bool isBundleCached = Caching.IsVersionCached(url, (int)assetVersion);
		        SetBundleEntryIsCached(name, isBundleCached);

		        Service.Get<ICore>().NetDispatcher.Start(new DownloadCachedVersionedRequest(
                    url, (int)assetVersion, request => LoadBundleDone(request, callback)));
		        return;
		    }

			Princess.Game.Server.Google.GcsBucket bucket = Service.Get<AssetManager>().GcsBucket;

			// mark bundle cached/uncached
			bool isBundleCached2 = Caching.IsVersionCached(bucket.GetDownloadLink(url), (int)assetVersion);
			SetBundleEntryIsCached(name, isBundleCached2);

			Service.Get<ICore>().NetDispatcher.Start(new GcsCachedFileRequest(
				url,
				bucket,
				(int)assetVersion,
				request => LoadBundleDone(request, callback)));
		}

		private string AssembleBundleLoadError(RequestDispatcher.IRequest request)
		{
			if (request == null)
			{
				return "AssembleBundleLoadError was sent a null request";
			}

			return string.Format("Unable to download bundle at '{0}', reason: {1}, tries: {2}", request.Name, request.Error, request.StartAttempts);
		}

		/// <summary>
		/// Turns a finished download request into the (bundle, error) callback. It also renames the
		/// bundle to the unescaped request URL, which RecordLoadedBundle and GetBundleNameForAsset
		/// depend on.
		/// </summary>
		protected void LoadBundleDone(RequestDispatcher.IRequest request, Action<AssetBundle, string> callback)
		{
			string error = null;
			AssetBundle bundle = null;

			WebRequest webRequest = (WebRequest)request;
			if (!string.IsNullOrEmpty(request.Error))
			{
				error = AssembleBundleLoadError(request);
			}
			else
			{
				bundle = webRequest.DownloadBundle;

				if (bundle == null)
				{
					error = "Null bundle returned for " + webRequest.Name;
				}
				else
				{
					bundle.name = WWW.UnEscapeURL(webRequest.Name);
				}
			}

			if (string.IsNullOrEmpty(error) && bundle != null)
			{
				string bundleName = GetAssetNameFromUrl(webRequest.Name);

				if (null != Bundles && Bundles.ContainsKey(bundleName))
				{
				    AssetEntry bundleInfo = Bundles[bundleName];

				    if (null != bundleInfo)
				    {
				        // Stores the final size and timing figures used by the metrics uploads.
				        bundleInfo.UpdateBundleDownloadStatsFromWebRequest(webRequest, this.AssetSize(bundleInfo.Name));

				        if (bundleInfo.IsCached == false)
				        {
				            // Only real downloads count toward the batch sent by
				            // UploadBundleLoadingMetrics.
				            ++numDownloadedBundles;
				        }
				    }
				}
			}

			if (callback != null)
			{
				callback(bundle, error);
			}
		}
		
		/// <summary>
		/// Loads a single bundle and registers its assets without changing the remaining count,
		/// LoadState or the patching events.
		/// </summary>
		public virtual void LoadBundleStandalone(string name, Action<string> callback)
		{
			LoadBundle(name, delegate(AssetBundle bundle, string error)
			{
				if (bundle != null)
				{
					this.SetBundleEntryToLoaded(name, bundle);
				}

				if (callback != null)
				{
					callback(error);
				}
			});
		}
		#endregion 
		
		#region Bundle Reference

		/// <summary>
		/// Returns the name of the bundle that holds an asset, which after LoadBundleDone is that
		/// bundle's unescaped URL. An empty result means the asset is unknown or its bundle has not
		/// arrived yet.
		/// </summary>
		public string GetBundleNameForAsset(string assetName)
		{
			AssetEntry entry = null;
			assetName = assetName.ToLower();
			if (Assets.TryGetValue(assetName, out entry) && entry.Bundle != null)
			{
				return entry.Bundle.name;
			}

			return string.Empty;
		}

		/// <summary>
		/// Finds the manifest key of the asset's bundle by comparing bundle references, then asks
		/// the bundle manifest for its hash. It returns the default Hash128 when nothing matches.
		/// </summary>
		public Hash128 GetBundleHashForAsset(string name)
		{
			AssetEntry entry = null;
			string assetName = name.ToLower();
			if (Assets.TryGetValue(assetName, out entry) && entry.Bundle != null)
			{
				foreach (KeyValuePair<string, AssetEntry> kvp in Bundles)
				{
					if (kvp.Value != null && kvp.Value.Bundle != null && kvp.Value.Bundle == entry.Bundle)
					{
						return bundleManifest.GetAssetBundleHash(kvp.Key);
					}
				}
			}

			return default (Hash128);
		}
		#endregion
		
		#region Asset Reference
		/// <summary>
		/// Gets an asset by case-insensitive name, and the callback receives the entry and the
		/// asset. It returns false only for an unknown asset when background patching is off or
		/// blockingLoad is set, in which case the callback gets two nulls. Stored assets are cast
		/// to T, so every caller of one asset must ask for the same type.
		/// </summary>
		public virtual bool LoadAsset<T>(string name, Action<AssetEntry, T> completeCallback, bool blockingLoad = false) where T : class
		{
			T asset = null;
			AssetEntry assetEntry = null;
			string lowerCaseAssetName = name.ToLower();

			if (!Assets.TryGetValue(lowerCaseAssetName, out assetEntry))
			{
				if (!Options.PatchInBackground || blockingLoad)
				{
					if (completeCallback != null)
					{
						completeCallback(null, null);
					}

					return false;
				}

				// An unknown asset during background patching may be in a bundle that has not
				// arrived yet. It is parked as Fetching and checked every FETCH_ASSET_UPDATE_DELAY
				// seconds.
				assetEntry = AddAssetEntry(lowerCaseAssetName, AssetEntry.LoadState.Fetching);

				this.ScheduleUpdateFetchedAsset<T>(lowerCaseAssetName, assetEntry);
			}

			switch (assetEntry.State)
			{
				case AssetEntry.LoadState.Fetching:
				case AssetEntry.LoadState.Loading:
					// A load is already in progress, so the callback waits for the result.
					assetEntry.AddWaitingCallback(completeCallback);
					return true;

				case AssetEntry.LoadState.Cached:
				case AssetEntry.LoadState.Unloaded:
					// The callback is queued before the load starts, so a blocking load in
					// LoadFromCache can deliver the asset to it right away.
					assetEntry.AddWaitingCallback(completeCallback);
					assetEntry.State = AssetEntry.LoadState.Loading;
					return this.LoadFromCache<T>(lowerCaseAssetName, assetEntry, blockingLoad);

				case AssetEntry.LoadState.Loaded:
				case AssetEntry.LoadState.Failed:
					assetEntry.AddWaitingCallback(completeCallback);
					// A Failed entry calls back with whatever asset it holds, which is null when
					// no load has succeeded.
					asset = (T)assetEntry.asset;
					break;

				case AssetEntry.LoadState.UnloadWait:
					assetEntry.AddWaitingCallback(completeCallback);
					// Brings back an asset that was waiting to unload. The queued unload entry is
					// skipped later because its state is no longer UnloadWait.
					assetEntry.State = AssetEntry.LoadState.Loaded;
                    asset = (T)assetEntry.asset;
					break;
			}

			// Safe callback for all loaded/failed states
			assetEntry.CallAllWaitingCallbacks(asset);
			return true;
		}

		private void ScheduleUpdateFetchedAsset<T>(string name, AssetEntry assetEntry) where T : class
		{
			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents == null)
			{
				Log.Error("Missing game events");
				return;
			}
			
			gameEvents.StartTimedEvent(FETCH_ASSET_UPDATE_DELAY, () => this.UpdateFetchedAsset<T>(name, assetEntry));
		}

		/// <summary>
		/// Polls until the asset's bundle is known. It fails the entry and calls back with null
		/// only after every bundle has loaded without the asset appearing.
		/// </summary>
		private void UpdateFetchedAsset<T>(string name, AssetEntry assetEntry) where T : class
		{
			string assetBundle = this.GetBundleNameForAsset(name);
			if (!string.IsNullOrEmpty(assetBundle))
			{
				this.CompleteFetch<T>(name, assetEntry);
				return;
			}

			// The asset is not loaded, schedule the loading for later.
			if (LoadState == AssetLoadState.ALL_ASSETS_LOADED)
			{
				// Shouldn't end up here
				Log.Error("All bundles have been loaded, but asset {0} was never found in a bundle.", name);
				T missingAsset = null;
				assetEntry.State = AssetEntry.LoadState.Failed;
				assetEntry.CallAllWaitingCallbacks(missingAsset);
				return;
			}

			this.ScheduleUpdateFetchedAsset<T>(name, assetEntry);
		}

		/// <summary>
		/// Unloaded is a state LoadFromCache can start from. The callbacks queued during Fetching
		/// receive the result.
		/// </summary>
		private void CompleteFetch<T>(string name, AssetEntry assetEntry) where T : class
		{
			if (assetEntry == null)
			{
				return;
			}

			assetEntry.State = AssetEntry.LoadState.Unloaded;
			this.LoadFromCache<T>(name, assetEntry);
		}

		/// <summary>
		/// Loads the asset from its bundle, either at once when blocking or through loadDispatcher,
		/// which can pause while unused assets are freed. In both cases the entry ends Loaded or
		/// Failed and all waiting callbacks are called. The return value is true on every path.
		/// </summary>
		protected virtual bool LoadFromCache<T>(string name, AssetEntry assetEntry, bool blockingLoad = false) where T : class
		{
			if (blockingLoad)
			{
				T asset = assetEntry.Bundle.LoadAsset(assetEntry.AssetNameInBundle) as T;

				if (asset == null)
				{
					Log.Error("Unable to load asset blocking: {0}", assetEntry.AssetNameInBundle);
					assetEntry.State = AssetEntry.LoadState.Failed;
				}
				else
				{
					assetEntry.asset = asset;
					assetEntry.State = AssetEntry.LoadState.Loaded;
				}

				assetEntry.CallAllWaitingCallbacks(asset);
				return true;
			}

			loadDispatcher.Start(new AssetLoadRequest(assetEntry.AssetNameInBundle, assetEntry.Bundle, typeof(T), request =>
			                                                                                                        {
				T asset = request.Result as T;
				if (asset == null)
				{
					Log.Error("Unable to load asset: {0}, {1}", assetEntry.AssetNameInBundle, request.Error);
					assetEntry.State = AssetEntry.LoadState.Failed;
				}
				else
				{
					assetEntry.asset = asset;
					assetEntry.State = AssetEntry.LoadState.Loaded;
				}

				assetEntry.CallAllWaitingCallbacks(asset);
			}));

			return true;
		}

		/// <summary>
		/// Loads from the built-in Resources folders and bypasses the bundle registries.
		/// </summary>
		public virtual T LoadLocalAsset<T>(string name) where T : UnityEngine.Object
		{
			return Resources.Load<T>(name);
		}

		/// <summary>
		/// Releases one use of a Loaded asset. When the entry then reports ShouldRemove, it is
		/// queued to unload Options.UnloadWaitSeconds later. For example, at second 120 with a
		/// 30-second wait, DeleteTime becomes 150. A non-zero DeleteTime keeps the entry from being
		/// queued twice.
		/// </summary>
		public virtual void UnloadAsset(string name, bool release = true)
		{
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

			AssetEntry assetEntry = null;
			string strName = name.ToLower();
			if (!Assets.TryGetValue(strName, out assetEntry) || assetEntry == null)
			{
				return;
			}

			if (assetEntry.State != AssetEntry.LoadState.Loaded)
			{
				return;
			}

			if (release)
			{
				assetEntry.Release(name);
			}

			if (assetEntry.ShouldRemove && assetEntry.State != AssetEntry.LoadState.UnloadWait && assetEntry.DeleteTime == 0)
			{
				assetEntry.State = AssetEntry.LoadState.UnloadWait;
				assetEntry.DeleteTime = (int)Service.Get<GameEvents>().RealTimeSinceStartup + Options.UnloadWaitSeconds;
				this.pendingUnloads.Enqueue(new KeyValuePair<int, AssetEntry>(assetEntry.DeleteTime, assetEntry));
			}
		}

        /// <summary>
        /// Unloads the pending entries whose wait time has passed and, at most every ten seconds,
        /// schedules Resources.UnloadUnusedAssets once the load requests are idle.
        /// </summary>
        public void UnloadAssets(bool forceUnloadAll = false, bool forceDestroy = false)
        {
            // Unloads queued assets whose DeleteTime is earlier than the current whole second.
            // With forceUnloadAll, the time check is skipped and the whole queue is drained.
            bool unloadUnusedAssets = false;

            int now = 0;
            if (!forceUnloadAll)
            {
                now = (int)Service.Get<GameEvents>().RealTimeSinceStartup;
            }

            for (; this.pendingUnloads.Count > 0; )
            {
                if (!forceUnloadAll)
                {
                    KeyValuePair<int, AssetEntry> entryToDelete = this.pendingUnloads.Peek();
                    // Stops at the first entry that is not yet due, treating the head of the queue
                    // as the earliest DeleteTime. An entry due at 150 is unloaded once the current
                    // second reaches 151.
                    if (entryToDelete.Key >= now)
                    {
                        break;
                    }
                }

                AssetEntry assetEntry = this.pendingUnloads.DequeueValue();

                // Entries that LoadAsset brought back from UnloadWait are dropped from the queue
                // without being unloaded.
                if (assetEntry == null || assetEntry.State != AssetEntry.LoadState.UnloadWait)
                {
                    continue;
                }

                // The Unload argument is true unless Options.CheckLocalResourcesFirst is set, and
                // forceDestroy makes it true in every case.
                assetEntry.Unload(!Options.CheckLocalResourcesFirst || forceDestroy);
                unloadUnusedAssets = true;
            }

            float realTime = Service.Get<GameEvents>().RealTimeSinceStartup;

            // Frees unused Unity memory at most once every ten seconds, and only after something
            // was unloaded.
            if (unloadUnusedAssets && realTime >= lastFlush + 10)
            {
                UnloadUnusedAssetsWhenIdle();
                lastFlush = realTime;
            }
        }

	    /// <summary>
	    /// Keeps loadDispatcher paused until the UnloadUnusedAssets operation finishes, then clears
	    /// that operation.
	    /// </summary>
	    private void UpdateAllowLoading()
	    {
		    if (this.unloadUnusedAssets != null)
		    {
			    this.allowLoading = this.unloadUnusedAssets.isDone;
			    if (this.allowLoading)
			    {
				    this.unloadUnusedAssets = null;
			    }
		    }
		    else
		    {
			    this.allowLoading = true;
		    }
		    this.loadDispatcher.AllowRequestStarting = this.allowLoading;
	    }

		/// <summary>
		/// Schedules Resources.UnloadUnusedAssets. If asset loads are in progress, it waits for
		/// loadDispatcher's all-complete event; otherwise it starts at once.
		/// </summary>
		public void UnloadUnusedAssetsWhenIdle()
		{
			if (this.doUnloadOnAllRequestsCompleteEvent)
			{
				return;
			}

			if (this.loadDispatcher.ActiveRequestCount != 0)
			{
				this.doUnloadOnAllRequestsCompleteEvent = true;
				this.loadDispatcher.AllRequestsCompleteEvent += this.AllRequestsCompleteEventHandler;
			}
			else
			{
				this.AllRequestsCompleteEventHandler(this.loadDispatcher);
			}
		}

		private void AllRequestsCompleteEventHandler(RequestDispatcher dispatcher)
		{
			// Removing the handler does nothing when it was not subscribed, so the direct call
			// from UnloadUnusedAssetsWhenIdle can use this same path.
			this.loadDispatcher.AllRequestsCompleteEvent -= this.AllRequestsCompleteEventHandler;
			this.doUnloadOnAllRequestsCompleteEvent = false;

			// The unload unused assets is an asyncronous operation. 
			// It will alter the contents of memory mid-load, so we need to prevent further loads until all objects have been cleaned up.
			this.loadDispatcher.AllowRequestStarting = false;
			this.allowLoading = false;
			this.unloadUnusedAssets = Resources.UnloadUnusedAssets();

			// Get rid of all references to unloaded objects.
			GC.Collect();
		}

		/// <summary>
		/// Unloads every queued and registered asset, whatever its reference count, then clears
		/// Assets and unloads every bundle.
		/// </summary>
		public void UnloadAllAssets()
		{
			while (pendingUnloads.Count > 0)
			{
				AssetEntry assetEntry = pendingUnloads.DequeueValue();
				if (assetEntry != null)
				{
					assetEntry.Unload(true);
				}
			}

			foreach (var kvp in Assets)
			{
				kvp.Value.Unload(true);
			}

			Assets.Clear();
			UnloadBundles();
		}

		/// <summary>
		/// AssetBundle.Unload(true) also destroys the objects already loaded from each bundle.
		/// Bundles is cleared afterwards, the platform manifest bundle included.
		/// </summary>
		public void UnloadBundles()
		{
			// unload all bundles manually, some bundles can fail 
			//  if they reference other bundles that are unloaded
			foreach (var kvp in Bundles)
			{
				if (kvp.Value == null) continue;
				AssetBundle bundle = kvp.Value.Bundle;
				if (bundle == null)
				{
					continue;
				}

				bundle.Unload(true);
			}

			Bundles.Clear();
		}

		/// <summary>
		/// Unsubscribes the deferred unload handler first, so a later all-complete event cannot
		/// start an unload after disposal.
		/// </summary>
		public void Dispose()
		{
			this.loadDispatcher.AllRequestsCompleteEvent -= this.AllRequestsCompleteEventHandler;
			UnloadAllAssets();
		}
		#endregion 

		#region GUI

		/// <summary>
		/// Draws one table row for each asset with its state, reference count, runtime memory and
		/// bundle, followed by a totals row. The table layout is created once and reused each
		/// frame.
		/// </summary>
		private void DrawAssetsGUI(string title, Dictionary<string, AssetEntry> assets)
		{
			DebugGUI.Space(10);

			DebugGUI.BeginBoxPanel();
			GUILayout.Label(title);

			// no table yet? Definte one.
			if (assetsTable == null)
			{
				assetsTable = new DebugGUI.Table();
				assetsTable.Indent = 28;
				assetsTable.AddColumn(0, "State", 100);
				assetsTable.AddColumn(1, "# Ref", 70);
				assetsTable.AddColumn(2, "Size", 100);
				assetsTable.AddColumn(3, "Bundle", 200);
				assetsTable.AddColumn(4, "Type", 200);
				assetsTable.AddColumn(5, "Asset", 800);
			}

			// Draw header
			assetsTable.DrawHeader();

			// Draw contents
			long totalMemory = 0;
			foreach (var kvp in assets)
			{
				var asset = kvp.Value;
				// NEVER hide the loaded assets
				if (!this.showCached && asset.State == AssetEntry.LoadState.Cached)
				{
					continue;
				}

				// Make an entry....
				assetsTable.BeginRow();

				string name = asset.Name.Replace("assets/data/", string.Empty);

				// Get all the types of cells you have.
				assetsTable.DrawColumn(0, asset.State.ToString());
				assetsTable.DrawColumn(1, asset.References.ToString());

				int assetMemory = 0x0;
				if (asset.State == AssetEntry.LoadState.Loaded)
				{
					// Profiler memory is only measured for Loaded assets. All other rows show 0.
					assetMemory = Profiler.GetRuntimeMemorySize((asset.asset as UnityEngine.Object));
				}
				
				totalMemory += assetMemory;

				assetsTable.DrawColumn(2, string.Format("{0:N0}", assetMemory));
				assetsTable.DrawColumn(3, (asset.Bundle != null) ? (asset.Bundle.name) : ("None"));
				string assetTypeAndSize = (asset.asset != null) ? (string.Format("{0}", asset.asset.GetType())) : ("0, none");
				assetsTable.DrawColumn(4, assetTypeAndSize);
				assetsTable.DrawColumn(5, name);

				assetsTable.EndRow();
			}
			
			assetsTable.BeginRow();
			assetsTable.DrawColumn(0, string.Empty);
			assetsTable.DrawColumn(1, string.Empty);
			assetsTable.DrawColumn(2, string.Format("{0:N0}", totalMemory));
			assetsTable.DrawColumn(3, string.Empty);
			assetsTable.DrawColumn(4, string.Empty);
			assetsTable.DrawColumn(5, string.Empty);
			assetsTable.EndRow();
			
			DebugGUI.EndPanel();
		}

		/// <summary>
		/// Draws one row for each bundle with its state, references, memory and manifest download
		/// size, followed by a totals row. Clicking a bundle's name expands or collapses its
		/// contents.
		/// </summary>
		private void DrawAssetBundlesGUI(string title, Dictionary<string, AssetEntry> assets)
		{
			DebugGUI.Space(10);

			DebugGUI.BeginBoxPanel();
			GUILayout.Label(title);

			// no table yet? Definte one.
			if (bundlesTable == null)
			{
				bundlesTable = new DebugGUI.Table();
				bundlesTable.Indent = 28;
				bundlesTable.AddColumn("Asset", 500);
				bundlesTable.AddColumn("Hash", 300);
				bundlesTable.AddColumn("State", 100);
				bundlesTable.AddColumn("# Ref", 70);
				bundlesTable.AddColumn("Memory Size", 150);
				bundlesTable.AddColumn("Download Size", 150);
			}

			// Draw header
			bundlesTable.DrawHeader();

			// Draw contents
			long totalMemory = 0;
			long totalSize = 0;
			// iterate through bundles

		    foreach (var kvp in assets)
		    {
		        var assetEntry = kvp.Value;
				var assetBundle = assetEntry.Bundle;
				
				// NEVER hide the loaded bundles
				if (!this.showCached && assetEntry.State == AssetEntry.LoadState.Cached)
				{
					continue;
				}
			
				bundlesTable.BeginRow();
				string test = assetEntry.Name.Replace("assets/data/", string.Empty);

                int assetColWidth = bundlesTable.GetColumnWidth(0);
                if (GUILayout.Button(test, GUILayout.Width(assetColWidth)))
			    {
			        if (this.assetBundleDetail == assetEntry)
			        {
			            this.assetBundleDetail = null;
			        }
			        else
			        {
			            this.assetBundleDetail = assetEntry;
			        }
			    }

			    // A fixed placeholder is shown in the hash column.
			    string hash = "unkown";
			    // can't get the hash for bundles that failed to load because the bundle hash is stored in the bundleManifest
			    bundlesTable.DrawColumn(1, hash);

				bundlesTable.DrawColumn(2, assetEntry.State.ToString());
				bundlesTable.DrawColumn(3, assetEntry.References.ToString());

				long memorySize = 0;
				if (assetEntry.asset != null && assetEntry.State == AssetEntry.LoadState.Loaded)
				{
					memorySize = Profiler.GetRuntimeMemorySize(assetEntry.asset as UnityEngine.Object);
				}
				totalSize += assetEntry.Size;
				totalMemory += memorySize;

				bundlesTable.DrawColumn(4, string.Format("{0:N0}", memorySize));
				bundlesTable.DrawColumn(5, string.Format("{0:N0}", assetEntry.Size));
				
				bundlesTable.EndRow();
				
				if (assetEntry == this.assetBundleDetail)
				{
					GUILayout.BeginVertical();
					// Contents can only be listed for entries that hold a bundle object.
					if (assetBundle != null)
					{
						this.DrawAssetBundleContentsGUI(test, assetBundle);
					}
				    GUILayout.EndVertical();
				}
			}

			bundlesTable.BeginRow();
			bundlesTable.DrawColumn(0, string.Empty);
			bundlesTable.DrawColumn(1, string.Empty);
			bundlesTable.DrawColumn(2, string.Empty);
			bundlesTable.DrawColumn(3, string.Empty);
			bundlesTable.DrawColumn(4, string.Format("{0:N0}", totalMemory));
			bundlesTable.DrawColumn(5, string.Format("{0:N0}", totalSize));
			bundlesTable.EndRow();

			DebugGUI.EndPanel();
		}

		/// <summary>
		/// Lists every asset path in the bundle, lowercased and without the "assets/data/" prefix,
		/// indented twice as deep as the bundle table.
		/// </summary>
		private void DrawAssetBundleContentsGUI(string title, AssetBundle bundle)
		{
			string[] assetNames = bundle.GetAllAssetNames();

			DebugGUI.Space(10);

			DebugGUI.BeginBoxPanel();
			GUILayout.Label(title);

			// no table yet? Definte one.
			if (bundleContentsTable == null)
			{
				bundleContentsTable = new DebugGUI.Table();
				bundleContentsTable.Indent = 28 * 2;
				bundleContentsTable.AddColumn("AssetName", 500);
			}

			// Draw header
			bundleContentsTable.DrawHeader();

			// Draw contents
		    foreach (string assetName in assetNames)
		    {
		        string lower = assetName.ToLower();
				
				// Make an entry....
				bundleContentsTable.BeginRow();

				lower = lower.Replace("assets/data/", string.Empty);

				// Get all the types of cells you have.
				bundleContentsTable.DrawColumn(0, lower);

				bundleContentsTable.EndRow();
			}
			DebugGUI.EndPanel();
		}
		#endregion

	    /// <summary>
	    /// Values from 0 to 3 chosen by the LOADING_EVENT_SYSTEM_MODE constant.
	    /// UpdateLoadingMetricsForStateChange treats any value outside this range as OFF.
	    /// </summary>
	    public enum LoadingEventSystemMode
        {
            LOADING_EVENT_SYSTEM_OFF = 0,
			LOADING_EVENT_SYSTEM_FIRST_TIME_PLAYERS_ONLY,
			LOADING_EVENT_SYSTEM_PARTIAL_PATCH,
			LOADING_EVENT_SYSTEM_ALL,
        }

		/// <summary>
		/// Wraps an asynchronous AssetBundle.LoadAssetAsync call as a dispatcher request. Before
		/// Start, IsDone is true and Result is null. A null bundle ends the request with the error
		/// "Bundle is null".
		/// </summary>
		protected class AssetLoadRequest : PollingRequest
		{
		    public AssetLoadRequest(string name, AssetBundle bundle, Type assetType, RequestDispatcher.RequestCallback complete)
		    {
				AssetName = name;
		        Bundle = bundle;
				OnRequestComplete += complete;
                AssetType = assetType;
			}

			public AssetBundle Bundle { get; private set; }
			public string AssetName { get; private set; }
            private AssetBundleRequest LoadRequest;
		    private Type AssetType;
            
            public override string Name { get { return AssetName; } }
            public override  bool IsDone	{ get { return LoadRequest == null || LoadRequest.isDone; } }
		    
		    private string error;
            public override string Error	{ get { return error; } }
		
		    
		    public override object Result
            { 
                get { return LoadRequest == null ? null : LoadRequest.asset;} 
            }
		    
		    public override void Start()
			{
			    base.Start();

                if (this.Bundle == null)
                {
                    error = "Bundle is null";
                    Stop();
                    return;
                }

                LoadRequest = this.Bundle.LoadAssetAsync(AssetName, AssetType);
			}

            public override float Progress
            { 
                // Reads the load operation's progress only after the IsDone check, and returns 1
                // when no operation exists yet.
                get { return IsDone ? 1 : LoadRequest.progress; }
            }
		}
		
		/// <summary>
		/// Loads through Unity's cache with version 0, so a cached copy is used whatever the
		/// manifest version is.
		/// </summary>
		public class DownloadCachedRequest : WebRequest
		{
			public DownloadCachedRequest(string url, RequestDispatcher.RequestCallback handler) : base(url, handler)
			{
			}

			public override void Start()
			{
				// We should always load from the real cache
				Download = WWW.LoadFromCacheOrDownload(Url, 0);
				Download.threadPriority = ThreadPriority.Low;

                StartPolling();
			}
		}

		/// <summary>
		/// Loads through Unity's cache using the manifest version, so an unchanged bundle is not
		/// downloaded again. The start time is taken from GameEvents real time when that service
		/// exists.
		/// </summary>
		public class DownloadCachedVersionedRequest : WebRequest
        {
            int version;
            public DownloadCachedVersionedRequest(string url, int version, RequestDispatcher.RequestCallback handler) : base(url, handler)
		    {
                this.version = version;
		    }

		    public override void Start()
		    {
			    GameEvents ev = Service.Get<GameEvents>();
			    if (ev != null)
			    {
				    StartTime = ev.RealTimeSinceStartup;
			    }

			    Download = WWW.LoadFromCacheOrDownload(Url, version);
				Download.threadPriority = ThreadPriority.Low;

                StartPolling();
		    }

			// we need Polling methods to check if a download is hanging/taking too long
			public override bool IsDone { get { return base.IsDone; } }
		}
	}
}
