using System;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;
using Princess.Game.Events;
using Princess.Game.Server;
using Princess.Game.Server.Utils;
using Princess.Game.Server.Commands.Player;
using Princess.Game.Asset;
using Princess.Game.Asset.Loader;

using Princess.Game.Server.Veltanor;
using Princess.Game.BILogging;
using Princess.Game.Server.Google;

namespace Princess.Game.Asset
{
	// This will hide the details from the application level.
	// No need for the rest of code to know whether the real source
	// of an asset is an android asset bundle, ios asset bundle, editor build,
	// or a local file/asset.
	public class AssetManager : IDisposable, IDebugGUI
	{
		public class Options
		{
			public string Codename;
			public string Environment;
			public string Platform;
			public string ManifestServer;
			public string ManifestURL;

			public bool  UseAkamai;
			public string MappingFile;

			public string GcsBucket;
			public string GcsCertificate;
			public string GcsServiceAccount;

			public bool  CheckLocalResourcesFirst;
			public bool  AddMissingAssetToManifest;
			public bool  PatchInBackground;
			public int  UnloadWaitSeconds;

			public BundledAssetLoader  Loader;
			public IAssetManifest Manifest;

			public Func<System.Collections.IEnumerator, Coroutine> StartCoroutine;
		}

		private Options Data;

		private GcsBucket bucket;

		public struct Stats
		{
			public int LoadedAssetCount;
			public int LoadedBundleCount;
			public int PendingUnloadCount;
		}
		public Stats DebugStats = new Stats();
		const string ERROR_SCREEN_GENERIC_TITLE = "su_str_error_generic_title";
		const string ERROR_SCREEN_BUNDLE_ERROR_TYPE = "su_str_error_bundle_error";

		/// <summary>
		/// The loader receives this same Options object and this manager as owner, so later changes
		/// to ManifestURL through this manager are seen by the loader too.
		/// </summary>
		public AssetManager(Options data)
		{
			Data = data;

			Data.Loader.Options = Data;
			Data.Loader.Owner = this;

			GameEvents gameEvents = Service.Get<GameEvents>();
			if (gameEvents != null)
			{
				// Update is hooked only when a GameEvents service exists at construction; without
				// it the loader is never ticked by this class.
				gameEvents.FrameUpdate += Update;
			}
		}

		string IDebugGUI.DisplayName { get { return "Assets"; } }

		void IDebugGUI.DrawGUI()
		{
			if (Data.Loader == null) return;
			((IDebugGUI)Data.Loader).DrawGUI();
		}

		public string ManifestURL
		{
			get { return Data.ManifestURL; }
			set { Data.ManifestURL = value; }
		}

		public int ManifestVersion
		{
			get { return (Data != null && Data.Manifest != null) ? Data.Manifest.Version : 0; }
		}
		public IAssetManifest Manifest { get { return Data.Manifest; } }

		/// <summary>
		/// These counters read the loader directly, so Data and Data.Loader must be set before any
		/// of them is called.
		/// </summary>
		public int PendingUnloadCount { get { return Data.Loader.PendingUnloadCount; } }
		public int ActiveLoadRequests { get { return Data.Loader.ActiveLoadRequests; } }
		public int QueuedLoadReqests { get { return Data.Loader.QueuedLoadReqests; } }
		public int ActiveDownloadRequests { get { return Data.Loader.ActiveDownloadRequests; } }
		public int QueuedDownloadReqests { get { return Data.Loader.QueuedDownloadReqests; } }
		public float Progress { get { return Data.Loader.Progress; } }
		public float CurrentBundleProgress { get { return Data.Loader.CurrentBundleProgress; } }

		public AssetLoadState LoadState { get { return Data.Loader.LoadState; } }

		public string LastPatchedAssetName { get { return Data.Loader.LastPatchedAssetName; } }

		public bool PatchInBackground { get { return Data.Loader.Options.PatchInBackground; } }

		public void Dispose()
		{
			// Unsubscribing mirrors the constructor; if the service was absent then, removing the
			// handler is harmless.
			GameEvents gameEvents = Service.Get<GameEvents>();

			if (gameEvents != null)
			{
				Service.Get<GameEvents>().FrameUpdate -= Update;
			}

			// Clear out all our memory before destroying ourselves.
			Data.Loader.UnloadAllAssets();
		}

		// This static method wraps Unity’s Caching.CleanCache method. This will clear all asset bundles
		// that have been previously loaded from the device’s cache.
		public static void ClearCacheFiles()
		{
			// Clear the cache
			Caching.CleanCache();
		}

		public void FetchManifest(Action<string> callback)
		{
			//take our manifest url that is global .. ie not site specific and then load it ..
			//now do site and platform specific loads


			Data.Loader.LoadManifest(Data.ManifestURL,
			                         (s) => {
											if (callback != null)	callback(s);
			 							    return;
			                         });
		}

		public void LoadManifestBundle(Action<string> callback)
		{
			//after this you should have a manifest and have already 
			//done the final mapping of where to load resources from

			Data.Loader.LoadManifestBundle(callback);
		}

		/// <summary>
		/// An empty uid is passed through unchanged to the loader.
		/// </summary>
		public void PrioritizeBundles(string priorityContentGroupUid = "")
		{
			Data.Loader.PrioritizeBundles(priorityContentGroupUid);
		}

		public void UnloadUnusedAssetsWhenIdle()
		{
			Data.Loader.UnloadUnusedAssetsWhenIdle();
		}

		public void PatchBundles()
		{
			Data.Loader.PatchBundles(OnBundlePatchComplete);
		}

		public void LoadBundle(string name, Action<string> callback)
		{
			// For bundles which aren't required to be able to play the game.
			// For example, the credits bundle isn't needed before playing, so it must be loaded manually.
			Data.Loader.LoadBundleStandalone(name, callback);
		}

		#region Load/Patch

		/// <summary>
		/// Both methods call the same loader method; only the final flag differs, true here for the
		/// synchronous path.
		/// </summary>
		public virtual bool LoadAssetSync<T>(string name, Action<AssetEntry, T> completeCallback) where T : class
		{
			return Data.Loader.LoadAsset<T>(name, completeCallback, true);
		}

		public virtual bool LoadAsset<T>(string name, Action<AssetEntry, T> completeCallback) where T : class
		{
			return Data.Loader.LoadAsset(name, completeCallback, false);
		}

		public Hash128 GetBundleHashForAsset(string name)
		{
			return Data.Loader.GetBundleHashForAsset(name);
		}

		public void LoadManifestUrl(Action<string> callback)
		{
			Data.Loader.LoadManifestUrl(Data.MappingFile, callback);
		}

		public GcsBucket GcsBucket {
			get {
				return this.bucket;
			}
		}

		/// <summary>
		/// With Akamai enabled no bucket is created and GcsBucket stays null.
		/// </summary>
		public void CreateGcsBucket()
		{
			if (!Data.UseAkamai) {
				bucket = new GcsBucket(new GoogleOAuthHelper(Data.GcsServiceAccount,
				                                             Data.GcsCertificate,
				                                             "https://www.googleapis.com/auth/devstorage.read_only"),
				                       Data.GcsBucket);
			}
		}
		
		public virtual void UnloadAsset(string name, bool release = true)
		{
			Data.Loader.UnloadAsset(name, release);
		}
		#endregion

		#region Local Resources

		public virtual T LoadLocalAsset<T>(string name) where T : UnityEngine.Object
		{
			return Data.Loader.LoadLocalAsset<T>(name);
		}

		/// <summary>
		/// The callback gets whatever Resources.Load returns, including null for a missing asset,
		/// and the method still returns true.
		/// </summary>
		public virtual bool LoadLocalAsset<T>(string name, Action<T> completeCallback) where T : UnityEngine.Object
		{
			T asset = Resources.Load<T>(name);
			if (null != completeCallback)
				completeCallback(asset);
			return true;
		}

		#endregion

		public void Update(float dt)
		{
			Data.Loader.Update();
		}

		public void UnloadAssets(bool forceUnloadAll = false, bool forceDestroy = false)
		{
			Data.Loader.UnloadAssets(forceUnloadAll, forceDestroy);
		}

		public static string CurrentPlatform
		{
			// This always reports android, whatever platform the build targets.
			get { return "android"; } 
		}

		/// <summary>
		/// The message is treated as a format string only when non-empty; with an empty message
		/// args are ignored and nothing is logged.
		/// </summary>
		protected void FailedNetwork(uint statusCode, string message, params object[] args)
		{
		
			if (!string.IsNullOrEmpty(message)) {
				message = string.Format(message, args);
				Log.Warning(message);
			}

			NetworkConnectionRetryHandler networkHandler = Service.Get<NetworkConnectionRetryHandler>();
			if (networkHandler != null) 
			{
				// PatchBundles is passed as the retry action, so a retry restarts patching of all
				// bundles.
				networkHandler.NetworkConnectionFailed(ERROR_SCREEN_GENERIC_TITLE, 
				                                       ERROR_SCREEN_BUNDLE_ERROR_TYPE,
				                                       true,
				                                       statusCode,
				                                       PatchBundles,
				                                       "bundle_loading",
				                                       message,
				                                       3,
				                                       true);
			}
		}

		/// <summary>
		/// The net dispatcher is stopped on both success and failure, before the result is
		/// examined.
		/// </summary>
		private void OnBundlePatchComplete(string error)
		{
			NetworkConnectionRetryHandler networkHandler = Service.Get<NetworkConnectionRetryHandler>();
			Service.Get<ICore>().NetDispatcher.Stop();

			if (!string.IsNullOrEmpty(error))
			{
				// 9905 is passed as the status code for the error screen and retry handler.
				FailedNetwork(9905, "Failed to patch all bundles! Error: {0}", error);
			}
			else
			{
				if (networkHandler != null)
				{
					networkHandler.NetworkConnectionSucceeded("bundle_loading");
				}

				// This uses the AssetManager registered as a service, which may be a different
				// instance from this one.
				AssetManager   assetManager = Service.Get<AssetManager>();
				assetManager.UnloadUnusedAssetsWhenIdle();

				// Send BI impressions for each test id.
				LoginResponse response = Service.Get<IServerAPI>().LoginResult;
				if (response != null && response.ABTests != null)
				{
					foreach (KeyValuePair<string, Boomlagoon.JSON.JSONValue> item in response.ABTests)
					{
						// Each test is wrapped separately so one malformed entry is logged and
						// skipped without stopping the others.
						try
						{
							Boomlagoon.JSON.JSONValue variant = item.Value.Obj["__variant"];
							Boomlagoon.JSON.JSONValue patchLevel = item.Value.Obj["patch"];
							int patchInt = 0;
							// A patch value of "-" maps to 1; any other value reports 0.
							if ((string)patchLevel == "-")
							{
								patchInt = 1; // Assume 1, when at a point where server is trying to advertise
										// that a rewind could help fix an error.  This is BI only in case it
										// determines that the rewind was at fault, and people see a benefit
										// for fixing load-time rewind errors.
							}
							Service.Get<BI>().SendTestImpression(item.Key, (string)variant, patchInt);
						}
						catch (Exception)
						{
							Log.Error("Failed to send BI events for test impressions");
						}
					}
				}
				Log.Info("OnBundlePatchComplete completed");
			}
		}

	}
}
