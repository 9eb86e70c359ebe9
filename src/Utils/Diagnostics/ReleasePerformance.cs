/*
 * Tracks release-build frame time and process memory, and periodically reports them. EndFrame must
 * be called once per frame: it turns the real-time gap since the previous call into milliseconds
 * and feeds FrameTime. Once game time passes the next report time, it reads an interval from game
 * data and sends fps and memory figures to the server. SendMetrics is a separate on-demand path
 * that sends the latest frame time and a fresh memory reading to the BI service. Memory readings
 * come from an Android memory monitor component, which the constructor attaches to a new
 * GameObject.
 */
using System;

using UnityEngine;

using Princess.Utils.Diagnostics.Reports;
using Princess.Plugin.MemoryMonitor;
using Princess.Game.Server.Commands;
using Boomlagoon.JSON;
using Princess.Game.Data;
using Princess.Game.Data.Items;

namespace Princess.Utils.Diagnostics
{
	public class ReleasePerformance
	{
		/// <summary>
		/// Evaluates to 180 / 512 ≈ 0.352; C# allows the constants it reads to be declared below
		/// it.
		/// </summary>
		public const float MemoryUsageRatio = (float)ReleasePerformance.MemoryUsageTargetMB / (float)ReleasePerformance.TotalMemoryUsageTargetMB;
		public const int MemoryUsageTargetMB = 180;
		public const int TotalMemoryUsageTargetMB = 512;
		public Performance.Metric FrameTime { get; private set; }
		public Performance.Metric AssetMemory { get; private set; }
		
		private float lastTime = 0f;
		private MemoryMonitorManager memoryMonitor= null;
		/// <summary>
		/// Game-time seconds after which EndFrame next checks for a server report; the first check
		/// comes 60 seconds into play.
		/// </summary>
		private float nextServerUpdateTime = 60;
		/// <summary>
		/// Both JSON objects are reused on every send, so each report overwrites the keys of the
		/// previous one.
		/// </summary>
		private JSONObject clientMetrics = new JSONObject();
		private JSONObject clientMessage = new JSONObject();

		public ReleasePerformance()
		{
			FrameTime = new Performance.Metric("FrameTime","{0:0.0}");
			FrameTime.MovingAvgAlpha = 0.01f;
			
			AssetMemory = new Performance.Metric("Asset Memory", "{0:0.0}");
			AssetMemory.MovingAvgAlpha = 1.0f;
		
			GameObject monitorGO = new GameObject();
			monitorGO.name = "Memory Monitor";
			// Each ReleasePerformance instance creates its own monitor GameObject.
			memoryMonitor = monitorGO.AddComponent<MemoryMonitorAndroidManager>();
		}

		public void EndFrame()
		{
			//compute frame time
			float t = Time.realtimeSinceStartup;
			// lastTime starts at 0, so the first frame's value is the whole time since startup.
			float frameTime = t - lastTime;
			lastTime = t;
			//accumulate frame time stats
			FrameTime.UpdateValue(frameTime * 1000.0f);

			//determine if we need to send server updates
			if (Time.time > nextServerUpdateTime)
			{
				GameData gameData = Service.Get<GameData>();

				if(gameData == null)
				{
					// Returning without moving nextServerUpdateTime makes the check run again next
					// frame until GameData is available.
					return;
				}

				ConstantItem item;
				
				// A missing or zero interval skips sending; the check simply retries 60 seconds
				// later.
				if (!gameData.TryGetItem("SERVER_METRICS_UPDATE_TIME", out item) || item.IntValue == 0)
				{
					nextServerUpdateTime = Time.time + 60; //default to 60 seconds
				}
				else
				{
					SendMetricsToServer();
					// With an interval of 300, the next report comes five minutes of game time
					// after this one.
					nextServerUpdateTime = Time.time + item.IntValue;
				}

			}
		}

		/// <summary>
		/// Returns 0 when there is no monitor; otherwise converts bytes to MB, e.g. 188743680 /
		/// 1048576 = 180.
		/// </summary>
		private float UpdateAssetMemoryUsage(bool log)
		{
			float assetMem = 0;
			if (memoryMonitor != null)
			{
				assetMem = (float)memoryMonitor.GetProcessUsedBytes();

				if(log)
				{
					Log.Info("Process Used Bytes: {0} ", assetMem);
				}
			}

			assetMem /= ((float)(1024*1024)); //convert to MB

			return assetMem;
		}

		private void SendMetricsToServer()
		{
			AssetMemory.UpdateValue(UpdateAssetMemoryUsage(false));

			// Converts average milliseconds per frame into frames per second, e.g. 16 ms gives
			// 62.5.
			float fps = 1000.0f / FrameTime.Average;

			clientMetrics["fps"] = fps.ToString("00.#");
			clientMetrics["mem"] = AssetMemory.Value.ToString("000.#");
			clientMetrics["peakMem"] = AssetMemory.Max.ToString("000.#");
			clientMetrics["playTime"] = Time.time.ToString("00000");

			clientMessage["clientMetrics"] = clientMetrics;

			PlayerClientLogCommand.SendToServer(clientMessage);
		}
		 		
		public void SendMetrics(string type)
		{
			AssetMemory.UpdateValue(UpdateAssetMemoryUsage(true));
			// Sends FrameTime.Value, the latest frame's milliseconds, not the average that the
			// server report uses.
			Service.Get<Princess.Game.BILogging.BI>().SendPerformanceStats(FrameTime.Value, AssetMemory.Value, type);
		}

		public long GetProcessUsedBytes()
		{
			if (memoryMonitor != null)
			{
				return (long)memoryMonitor.GetProcessUsedBytes();
			}
			// Reports 0 bytes when no monitor was created.
			return 0;
		}
	} //end ReleasePerformance class
}
