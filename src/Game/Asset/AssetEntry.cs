using System;
using System.Collections.Generic;

using UnityEngine;

using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Dispatcher;

namespace Princess.Game.Asset
{
	/// <summary>
	/// The asset loader's record of one asset or one bundle: its state, where it comes from, the
	/// loaded object, the callbacks waiting for it, its reference count, and the download figures
	/// used by the loading metrics.
	/// </summary>
	public class AssetEntry
	{
		/// <summary>
		/// NotLoaded: known but not requested. Fetching: requested before any loaded bundle holds
		/// it. Loading: a load is running. Cached: present in a loaded bundle, not in memory.
		/// Loaded / Failed: the load finished. UnloadWait: released and queued for unloading.
		/// Unloaded: unloaded, and loadable again from its bundle.
		/// </summary>
		public enum LoadState
		{
			NotLoaded = 0,
			Fetching,
			Loading,
			Cached,
			Loaded,
			Failed,
			UnloadWait,
			Unloaded,
		}

		/// <summary>
		/// Callbacks waiting for the load to finish, each already bound to its caller's type.
		/// </summary>
		private readonly List<Action<object>> waitingCallbacks = new List<Action<object>>();

		private UnityEngine.Object prefabInstance;

		public AssetEntry()
		{
			State = LoadState.NotLoaded;
			Dependencies = new List<string>();
		}

		#region Identity

		public string Name { get; set; }
		public LoadState State { get; set; }

		/// <summary>
		/// The bundle holding the asset (for a bundle entry, the bundle itself).
		/// </summary>
		public AssetBundle Bundle { get; set; }

		/// <summary>
		/// The asset's full name inside its bundle, as the bundle lists it.
		/// </summary>
		public string AssetNameInBundle { get; set; }

		/// <summary>
		/// The loaded object: the asset, or the AssetBundle for a bundle entry; null until loaded.
		/// </summary>
		public object asset;

		/// <summary>
		/// Names of the bundles a bundle entry depends on.
		/// </summary>
		public List<string> Dependencies { get; private set; }

		#endregion

		#region References

		/// <summary>
		/// One reference per load request; Release drops one.
		/// </summary>
		public int References { get; private set; }

		/// <summary>
		/// True once nobody holds a reference.
		/// </summary>
		public bool ShouldRemove
		{
			get { return References <= 0; }
		}

		/// <summary>
		/// Whole seconds of real time at which a queued unload is due; 0 until first queued.
		/// </summary>
		public int DeleteTime { get; set; }

		/// <summary>
		/// Drops one reference. A release without a reference is logged and changes nothing.
		/// </summary>
		public void Release(string name)
		{
			if (References <= 0)
			{
				Log.Warning("AssetEntry.Release: '{0}' has no reference left to release", name);
				References = 0;
				return;
			}
			References--;
		}

		#endregion

		#region Callbacks

		/// <summary>
		/// Counts one reference and keeps the callback until CallAllWaitingCallbacks. A null
		/// callback still counts as a reference.
		/// </summary>
		public void AddWaitingCallback<T>(Action<AssetEntry, T> callback) where T : class
		{
			References++;
			if (callback == null)
			{
				return;
			}
			waitingCallbacks.Add(loaded => callback(this, loaded as T));
		}

		/// <summary>
		/// Calls every waiting callback once with this entry and the asset (null on failure), in
		/// the order they were added, then forgets them. Callbacks added while these run wait for
		/// the next call. A callback that throws is logged and the others still run.
		/// </summary>
		public void CallAllWaitingCallbacks(object loadedAsset)
		{
			if (waitingCallbacks.Count == 0)
			{
				return;
			}

			List<Action<object>> callbacks = new List<Action<object>>(waitingCallbacks);
			waitingCallbacks.Clear();

			foreach (Action<object> callback in callbacks)
			{
				try
				{
					callback(loadedAsset);
				}
				catch (Exception e)
				{
					Log.Error("AssetEntry: callback for '{0}' failed: {1}", Name, e);
				}
			}
		}

		#endregion

		#region Prefab instance

		/// <summary>
		/// One shared instance of a loaded GameObject asset, made on first use and kept (across
		/// scene loads) until Unload; null when the asset is not a loaded GameObject.
		/// </summary>
		public UnityEngine.Object PrefabInstance
		{
			get
			{
				if (prefabInstance == null)
				{
					GameObject prefab = asset as GameObject;
					if (State != LoadState.Loaded || prefab == null)
					{
						return null;
					}
					GameObject instance = UnityEngine.Object.Instantiate(prefab);
					if (instance != null)
					{
						instance.name = prefab.name;
						UnityEngine.Object.DontDestroyOnLoad(instance);
					}
					prefabInstance = instance;
				}
				return prefabInstance;
			}
		}

		#endregion

		#region Unload

		/// <summary>
		/// Drops the loaded object and the prefab instance and forgets the references and waiting
		/// callbacks. The bundle and the name in it are kept, so the entry can be loaded again.
		/// With destroy, an asset that is not a GameObject or Component is also unloaded from the
		/// engine. DeleteTime is left as it is.
		/// </summary>
		public void Unload(bool destroy)
		{
			if (prefabInstance != null)
			{
				UnityEngine.Object.Destroy(prefabInstance);
			}
			prefabInstance = null;

			UnityEngine.Object loadedObject = asset as UnityEngine.Object;
			if (destroy && loadedObject != null && !(loadedObject is GameObject) && !(loadedObject is Component) && !(loadedObject is AssetBundle))
			{
				Resources.UnloadAsset(loadedObject);
			}

			asset = null;
			References = 0;
			waitingCallbacks.Clear();
			State = LoadState.Unloaded;
		}

		#endregion

		#region Download statistics

		public long Size { get; set; }
		public bool IsCached { get; set; }

		/// <summary>
		/// Reporting flags: 1 batch-reported, 2 unlocked-load event, 4 all-loaded event, 8 slow
		/// download. A field, so the flag methods change the entry itself.
		/// </summary>
		public BitFlags ReportedFlags;

		/// <summary>
		/// Real time (seconds) when the download request started.
		/// </summary>
		public float StartTime { get; set; }

		/// <summary>
		/// Seconds from the start of the download to the last stats update.
		/// </summary>
		public float LoadTime { get; set; }

		public long BytesTransferred { get; set; }
		public int RequestStartAttempts { get; set; }

		/// <summary>
		/// Real time of the last slow-download report for this bundle.
		/// </summary>
		public float LastReportTime { get; set; }

		/// <summary>
		/// Copies the request's start time and attempt count, estimates the bytes received from
		/// its progress and the manifest size, and measures the time since the start. A null
		/// request changes nothing.
		/// </summary>
		public void UpdateBundleDownloadStatsFromWebRequest(WebRequest request, long size)
		{
			if (request == null)
			{
				return;
			}

			Size = size;
			StartTime = request.StartTime;
			RequestStartAttempts = request.StartAttempts;
			BytesTransferred = (long)(Mathf.Clamp01(request.Progress) * size);

			GameEvents gameEvents = Service.Get<GameEvents>();
			float now = (gameEvents != null) ? gameEvents.RealTimeSinceStartup : Time.realtimeSinceStartup;
			LoadTime = Mathf.Max(0f, now - StartTime);
		}

		#endregion

		public override string ToString()
		{
			return string.Format("{0} ({1}, refs {2})", Name, State, References);
		}
	}
}
