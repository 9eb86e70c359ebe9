// Stand-in for the Cytera MobileConnector ads SDK's MCAdsBinding: the calls into the ad network, answered with blank rewarded videos.
using System.Collections.Generic;
using UnityEngine;

namespace Cytera.MobileConnector.Ads
{
	/// <summary>
	/// Calls into the ad SDK. No ad network is reached: a requested unit "loads" a blank video
	/// (DidLoad on a later frame); showing a loaded unit "plays" it for VideoSeconds of game time,
	/// then raises ShouldReward and DidDisappear. Requests before InitializeRewardedVideo fail to
	/// load; showing a unit that is not loaded fails to play. EngineHost.Reset calls ResetForTests.
	/// </summary>
	public static class MCAdsBinding
	{
		/// <summary>
		/// Game-time length of the blank video between ShowRewardedVideo and its reward.
		/// </summary>
		public static float VideoSeconds = 1f;

		private static bool rewardedVideoInitialized;
		private static readonly HashSet<string> loading = new HashSet<string>();
		private static readonly HashSet<string> ready = new HashSet<string>();

		static MCAdsBinding()
		{
			// The SDK's state lives in the app's memory, so it goes with the engine run.
			EngineHost.Resetting += ResetForTests;
		}

		#region State a test can read

		public static string TapjoyId { get; private set; }
		public static string TapjoySecret { get; private set; }
		public static int GuestAge { get; private set; }
		public static bool GuestIsPayer { get; private set; }
		public static string GuestPreferredLanguage { get; private set; }

		/// <summary>
		/// App ids passed to ReportApplicationOpen, in order.
		/// </summary>
		public static readonly List<string> ReportedApplicationOpens = new List<string>();

		/// <summary>
		/// Back to the start state: not initialized, nothing loaded or scheduled, nothing recorded.
		/// </summary>
		public static void ResetForTests()
		{
			rewardedVideoInitialized = false;
			loading.Clear();
			ready.Clear();
			TapjoyId = null;
			TapjoySecret = null;
			GuestAge = 0;
			GuestIsPayer = false;
			GuestPreferredLanguage = null;
			ReportedApplicationOpens.Clear();
			VideoSeconds = 1f;
			MCAdsManager.ClearScheduled();
		}

		#endregion

		public static void InitializeTapjoy(string tapjoyId, string tapjoySecret)
		{
			TapjoyId = tapjoyId;
			TapjoySecret = tapjoySecret;
		}

		public static void InitializeRewardedVideo()
		{
			rewardedVideoInitialized = true;
		}

		/// <summary>
		/// Loads a blank video for the unit: DidLoad on a later frame (DidFailToLoad when rewarded
		/// video is not initialized or the id is empty). A unit already loading or loaded is not
		/// loaded again.
		/// </summary>
		public static void RequestRewardedVideo(string adUnitId, string keywords)
		{
			if (!rewardedVideoInitialized || string.IsNullOrEmpty(adUnitId))
			{
				MCAdsManager.Schedule(0f, () => MCAdsManager.RaiseDidFailToLoad(adUnitId));
				return;
			}
			if (ready.Contains(adUnitId) || loading.Contains(adUnitId))
			{
				return;
			}
			loading.Add(adUnitId);
			MCAdsManager.Schedule(0f, () =>
			{
				if (!loading.Remove(adUnitId))
				{
					return;
				}
				ready.Add(adUnitId);
				MCAdsManager.RaiseDidLoad(adUnitId);
			});
		}

		/// <summary>
		/// True once the unit's video has loaded and until it is shown.
		/// </summary>
		public static bool IsRewardedVideoReady(string adUnitId)
		{
			return adUnitId != null && ready.Contains(adUnitId);
		}

		/// <summary>
		/// Plays the unit's loaded video: ShouldReward then DidDisappear once it ends; DidFailToPlay on a
		/// later frame when nothing is loaded. The unit must be requested again afterwards.
		/// </summary>
		public static void ShowRewardedVideo(string adUnitId)
		{
			if (adUnitId == null || !ready.Remove(adUnitId))
			{
				MCAdsManager.Schedule(0f, () => MCAdsManager.RaiseDidFailToPlay(adUnitId));
				return;
			}
			Debug.Log("MCAdsBinding (stand-in): playing a blank rewarded video for " + adUnitId);
			MCAdsManager.Schedule(VideoSeconds, () =>
			{
				MCAdsManager.RaiseShouldReward(adUnitId);
				MCAdsManager.RaiseDidDisappear(adUnitId);
			});
		}

		public static void ReportApplicationOpen(string appId)
		{
			ReportedApplicationOpens.Add(appId);
		}

		public static void SetGuestAge(int age)
		{
			GuestAge = age;
		}

		public static void SetGuestIsPayer(bool isPayer)
		{
			GuestIsPayer = isPayer;
		}

		public static void SetGuestPreferredLanguage(string language)
		{
			GuestPreferredLanguage = language;
		}
	}
}
