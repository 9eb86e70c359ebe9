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

		/// <summary>Orientation (plain state).</summary>
		public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;

		/// <summary>Full screen flag (plain state).</summary>
		public static bool fullScreen { get; set; } = true;

		/// <summary>Sets width and height.</summary>
		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}

		internal static void ResetScreen()
		{
			width = 1280;
			height = 720;
			dpi = 320f;
			sleepTimeout = SleepTimeout.SystemSetting;
		}
	}

	/// <summary>
	/// Screen orientations.
	/// </summary>
	public enum ScreenOrientation
	{
		Unknown = 0,
		Portrait = 1,
		PortraitUpsideDown = 2,
		LandscapeLeft = 3,
		LandscapeRight = 4,
		AutoRotation = 5,
		Landscape = 3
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

		/// <summary>Device name.</summary>
		public static string deviceName { get; set; } = "standin";

		/// <summary>Operating system description.</summary>
		public static string operatingSystem { get; set; } = "Android OS 7.0 / API-24 (STANDIN/1)";

		/// <summary>Unique id of the device.</summary>
		public static string deviceUniqueIdentifier { get; set; } = "standin-device-0001";

		/// <summary>RAM in megabytes.</summary>
		public static int systemMemorySize { get; set; } = 2048;

		/// <summary>Graphics memory in megabytes.</summary>
		public static int graphicsMemorySize { get; set; } = 512;

		/// <summary>Processor count.</summary>
		public static int processorCount { get; set; } = Environment.ProcessorCount;

		/// <summary>Processor type.</summary>
		public static string processorType { get; set; } = "ARMv7";
	}

	/// <summary>
	/// Quality settings (plain state).
	/// </summary>
	public static class QualitySettings
	{
		/// <summary>Vertical sync count.</summary>
		public static int vSyncCount { get; set; } = 1;

		/// <summary>Anti-aliasing level.</summary>
		public static int antiAliasing { get; set; }
	}

	/// <summary>
	/// Profiler: memory sizes are estimates (0 for plain objects).
	/// </summary>
	public static class Profiler
	{
		/// <summary>Off unless set.</summary>
		public static bool enabled { get; set; }

		/// <summary>Memory used by an object; the stand-in has no native memory, so 0.</summary>
		public static int GetRuntimeMemorySize(Object o)
		{
			return 0;
		}

		/// <summary>Does nothing.</summary>
		public static void BeginSample(string name)
		{
		}

		/// <summary>Does nothing.</summary>
		public static void EndSample()
		{
		}
	}
}
