// Stand-in for the Cytera MobileConnector ads SDK's MCAdsManager: the component that raises the SDK's rewarded-video events.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Cytera.MobileConnector.Ads
{
	/// <summary>
	/// Raises the rewarded-video events (argument: the ad unit id). The MCAdsBinding stand-in
	/// schedules them; an MCAdsManager delivers them from Update, never in the frame they were
	/// scheduled, and not before their due time. With no manager in the scene they wait.
	/// EngineHost.Reset resets the SDK (MCAdsBinding.ResetForTests).
	/// </summary>
	public class MCAdsManager : MonoBehaviour
	{
		public static event Action<string> rewardedVideoAdDidLoadAdEvent;
		public static event Action<string> rewardedVideoAdDidFailToLoadEvent;
		public static event Action<string> rewardedVideoAdDidFailToPlayEvent;
		public static event Action<string> rewardedVideoAdShouldRewardEvent;
		public static event Action<string> rewardedVideoAdDidDisappearEvent;

		private class Pending
		{
			public int postedFrame;
			public float dueTime;
			public Action deliver;
		}

		private static readonly List<Pending> pending = new List<Pending>();

		/// <summary>
		/// Schedules a delivery at least one frame and delaySeconds of game time from now.
		/// </summary>
		internal static void Schedule(float delaySeconds, Action deliver)
		{
			lock (pending)
			{
				pending.Add(new Pending { postedFrame = Time.frameCount, dueTime = Time.time + delaySeconds, deliver = deliver });
			}
		}

		/// <summary>
		/// Drops every scheduled event and the listeners of the earlier engine run (used when a test resets the SDK).
		/// </summary>
		internal static void ClearScheduled()
		{
			lock (pending)
			{
				pending.Clear();
			}
			rewardedVideoAdDidLoadAdEvent = null;
			rewardedVideoAdDidFailToLoadEvent = null;
			rewardedVideoAdDidFailToPlayEvent = null;
			rewardedVideoAdShouldRewardEvent = null;
			rewardedVideoAdDidDisappearEvent = null;
		}

		private void Update()
		{
			List<Pending> due = new List<Pending>();
			lock (pending)
			{
				for (int i = 0; i < pending.Count; i++)
				{
					Pending p = pending[i];
					if (Time.frameCount != p.postedFrame && Time.time >= p.dueTime)
					{
						due.Add(p);
						pending.RemoveAt(i);
						i--;
					}
				}
			}
			foreach (Pending p in due)
			{
				p.deliver();
			}
		}

		internal static void RaiseDidLoad(string adUnitId)
		{
			Action<string> handler = rewardedVideoAdDidLoadAdEvent;
			if (handler != null)
			{
				handler(adUnitId);
			}
		}

		internal static void RaiseDidFailToLoad(string adUnitId)
		{
			Action<string> handler = rewardedVideoAdDidFailToLoadEvent;
			if (handler != null)
			{
				handler(adUnitId);
			}
		}

		internal static void RaiseDidFailToPlay(string adUnitId)
		{
			Action<string> handler = rewardedVideoAdDidFailToPlayEvent;
			if (handler != null)
			{
				handler(adUnitId);
			}
		}

		internal static void RaiseShouldReward(string adUnitId)
		{
			Action<string> handler = rewardedVideoAdShouldRewardEvent;
			if (handler != null)
			{
				handler(adUnitId);
			}
		}

		internal static void RaiseDidDisappear(string adUnitId)
		{
			Action<string> handler = rewardedVideoAdDidDisappearEvent;
			if (handler != null)
			{
				handler(adUnitId);
			}
		}
	}
}
