// Stand-in for the Unity engine's Time: simulated clock advanced by EngineHost.Frame, so runs are deterministic.
namespace UnityEngine
{
	/// <summary>
	/// Frame time. All values are simulated: each EngineHost.Frame advances them by its delta.
	/// </summary>
	public static class Time
	{
		static float timeScaleValue = 1f;
		static double timeAcc;
		static double unscaledAcc;
		static double realAcc;

		/// <summary>Scaled game time in seconds since the start.</summary>
		public static float time { get; private set; }

		/// <summary>Scaled duration of the current frame.</summary>
		public static float deltaTime { get; private set; }

		/// <summary>Unscaled duration of the current frame.</summary>
		public static float unscaledDeltaTime { get; private set; }

		/// <summary>Unscaled time since the start.</summary>
		public static float unscaledTime { get; private set; }

		/// <summary>Simulated real time since the start (sum of the unscaled frame deltas).</summary>
		public static float realtimeSinceStartup { get; private set; }

		/// <summary>Scaled time since the scene loaded (same as time in the stand-in).</summary>
		public static float timeSinceLevelLoad
		{
			get { return time; }
		}

		/// <summary>Number of frames run.</summary>
		public static int frameCount { get; private set; }

		/// <summary>Fixed step length (plain state).</summary>
		public static float fixedDeltaTime { get; set; } = 0.02f;

		/// <summary>Largest delta a frame may have (plain state).</summary>
		public static float maximumDeltaTime { get; set; } = 1f / 3f;

		/// <summary>Factor applied to deltaTime and time.</summary>
		public static float timeScale
		{
			get { return timeScaleValue; }
			set { timeScaleValue = value < 0f ? 0f : value; }
		}

		internal static void Advance(float delta)
		{
			if (delta < 0f)
			{
				delta = 0f;
			}
			frameCount++;
			unscaledDeltaTime = delta;
			deltaTime = delta * timeScaleValue;
			timeAcc += (double)delta * timeScaleValue;
			unscaledAcc += delta;
			realAcc += delta;
			time = (float)timeAcc;
			unscaledTime = (float)unscaledAcc;
			realtimeSinceStartup = (float)realAcc;
		}

		/// <summary>Adds real time without running a frame (stand-in host API, e.g. to simulate a slow operation).</summary>
		public static void AddRealtime(float seconds)
		{
			realAcc += seconds;
			realtimeSinceStartup = (float)realAcc;
		}

		internal static void ResetTime()
		{
			timeAcc = 0;
			unscaledAcc = 0;
			realAcc = 0;
			time = 0f;
			deltaTime = 0f;
			unscaledDeltaTime = 0f;
			unscaledTime = 0f;
			realtimeSinceStartup = 0f;
			frameCount = 0;
			timeScaleValue = 1f;
		}
	}
}
