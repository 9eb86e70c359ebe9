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

		/// <summary>Number of frames run.</summary>
		public static int frameCount { get; private set; }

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
