using System;
using System.Collections.Generic;

using UnityEngine;

namespace Princess.Utils.Diagnostics
{
	/// <summary>
	/// Profiling service: BeginFrame, called once per frame, measures the time since the previous
	/// call and feeds the "FrameTime" (ms), "FramesPerSecond" and "TotalMemoryUsed" (MB of managed
	/// heap) metrics, which GetMetric returns by name.
	/// </summary>
	public class Performance
	{
		/// <summary>
		/// A running statistic: last value, exponential moving average, min, max and sample count.
		/// </summary>
		public class Metric
		{
			public string Name { get; private set; }

			/// <summary>
			/// string.Format pattern for one value, e.g. "{0:0.0}".
			/// </summary>
			private readonly string format;

			/// <summary>
			/// Weight of a new sample in Average: 1 keeps only the last value, small values smooth
			/// more. The first sample always sets Average outright.
			/// </summary>
			public float MovingAvgAlpha = 0.1f;

			public float Value { get; private set; }
			public float Average { get; private set; }
			public float Min { get; private set; }
			public float Max { get; private set; }
			public int UpdateCount { get; private set; }

			public Metric(string name, string format)
			{
				Name = name;
				this.format = string.IsNullOrEmpty(format) ? "{0}" : format;
			}

			public void UpdateValue(float value)
			{
				Value = value;
				if (UpdateCount == 0)
				{
					Average = value;
					Min = value;
					Max = value;
				}
				else
				{
					Average += (value - Average) * MovingAvgAlpha;
					Min = Math.Min(Min, value);
					Max = Math.Max(Max, value);
				}
				UpdateCount++;
			}

			public string ValueFormatted { get { return string.Format(format, Value); } }
			public string AverageFormatted { get { return string.Format(format, Average); } }
			public string MinFormatted { get { return string.Format(format, Min); } }
			public string MaxFormatted { get { return string.Format(format, Max); } }
		}

		private const string FrameTimeMetric = "FrameTime";
		private const string FramesPerSecondMetric = "FramesPerSecond";
		private const string TotalMemoryUsedMetric = "TotalMemoryUsed";

		/// <summary>
		/// Frame rate the frame time is judged against (BootstrapStartupTask sets
		/// Application.targetFrameRate to 30).
		/// </summary>
		private const float TargetFrameRate = 30f;

		/// <summary>
		/// Milliseconds one frame may take at TargetFrameRate.
		/// </summary>
		public float TargetFrameTime
		{
			get { return 1000f / TargetFrameRate; }
		}

		private readonly Dictionary<string, Metric> metrics = new Dictionary<string, Metric>();
		private readonly Metric frameTime;
		private readonly Metric framesPerSecond;
		private readonly Metric totalMemoryUsed;
		private float lastFrameStart = -1f;

		public Performance()
		{
			frameTime = AddMetric(FrameTimeMetric, "{0:0.0}");
			framesPerSecond = AddMetric(FramesPerSecondMetric, "{0:0.0}");
			totalMemoryUsed = AddMetric(TotalMemoryUsedMetric, "{0:0.0}");
		}

		private Metric AddMetric(string name, string format)
		{
			Metric metric = new Metric(name, format);
			metrics[name] = metric;
			return metric;
		}

		/// <summary>
		/// The metric of that name, or null for a name it does not keep.
		/// </summary>
		public Metric GetMetric(string name)
		{
			Metric metric;
			metrics.TryGetValue(name, out metric);
			return metric;
		}

		/// <summary>
		/// The first call only starts the clock; each later call records one frame.
		/// </summary>
		public void BeginFrame()
		{
			float now = Time.realtimeSinceStartup;
			if (lastFrameStart >= 0f)
			{
				float seconds = now - lastFrameStart;
				frameTime.UpdateValue(seconds * 1000f);
				if (seconds > 0f)
				{
					framesPerSecond.UpdateValue(1f / seconds);
				}
			}
			lastFrameStart = now;
			totalMemoryUsed.UpdateValue(GC.GetTotalMemory(false) / (1024f * 1024f));
		}
	}
}
