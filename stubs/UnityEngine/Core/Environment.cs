// Stand-in for the Unity engine's Screen, SleepTimeout, SystemInfo, QualitySettings and Profiler: plain settable facts of a phone.
using System;

namespace UnityEngine
{
	/// <summary>
	/// Screen size and settings (settable by the host; 1280x720 by default).
	/// </summary>
	public static class Screen
	{
		/// <summary>Width in pixels.</summary>
		public static int width { get; set; } = 1280;

		/// <summary>Height in pixels.</summary>
		public static int height { get; set; } = 720;

		/// <summary>Dots per inch.</summary>
		public static float dpi { get; set; } = 320f;

		/// <summary>Sleep timeout (SleepTimeout constants or seconds).</summary>
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

		internal static void ResetScreen()
		{
			width = 1280;
			height = 720;
			dpi = 320f;
			sleepTimeout = SleepTimeout.SystemSetting;
		}
	}

	/// <summary>
	/// Values for Screen.sleepTimeout.
	/// </summary>
	public sealed class SleepTimeout
	{
		/// <summary>Never dim the screen.</summary>
		public const int NeverSleep = -1;

		/// <summary>Use the device setting.</summary>
		public const int SystemSetting = -2;
	}

	/// <summary>
	/// Device facts (settable by the host).
	/// </summary>
	public static class SystemInfo
	{
		/// <summary>Device model.</summary>
		public static string deviceModel { get; set; } = "StandIn Phone";

		/// <summary>Operating system description.</summary>
		public static string operatingSystem { get; set; } = "Android OS 7.0 / API-24 (STANDIN/1)";
	}

	/// <summary>
	/// Quality settings (plain state).
	/// </summary>
	public static class QualitySettings
	{
		/// <summary>Vertical sync count.</summary>
		public static int vSyncCount { get; set; } = 1;
	}

	/// <summary>
	/// Profiler: memory sizes are estimates (0 for plain objects).
	/// </summary>
	public static class Profiler
	{
		/// <summary>Memory used by an object; the stand-in has no native memory, so 0.</summary>
		public static int GetRuntimeMemorySize(Object o)
		{
			return 0;
		}
	}
}
