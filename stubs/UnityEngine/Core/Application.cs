// Stand-in for the Unity engine's Application: paths, platform facts of an Android phone (its package name set by the host), OpenURL (logged), Quit and the log event.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	/// <summary>
	/// Facts about the running application. Paths come from EngineHost.
	/// </summary>
	public static class Application
	{
		/// <summary>Receives a log message.</summary>
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		/// <summary>Raised by every Debug.Log* call.</summary>
		public static event LogCallback logMessageReceived;

		/// <summary>Raised by every Debug.Log* call (from any thread).</summary>
		public static event LogCallback logMessageReceivedThreaded;

		/// <summary>URLs passed to OpenURL, in order (stand-in record).</summary>
		public static readonly List<string> OpenedUrls = new List<string>();

		/// <summary>A folder the run owns (EngineHost.PersistentDataPath).</summary>
		public static string persistentDataPath
		{
			get { return EngineHost.PersistentDataPath; }
		}

		/// <summary>The package name: the host sets it from the config's bundleId.</summary>
		public static string identifier { get; set; }

		/// <summary>Always Android.</summary>
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;

		/// <summary>False: the stand-in plays like a device build.</summary>
		public static bool isEditor { get; set; }

		/// <summary>True.</summary>
		public static bool isMobilePlatform { get; set; } = true;

		/// <summary>True.</summary>
		public static bool isPlaying
		{
			get { return true; }
		}

		/// <summary>English unless the host sets another.</summary>
		public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

		/// <summary>Local network unless the host sets another.</summary>
		public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

		/// <summary>Frame rate wish (plain state).</summary>
		public static int targetFrameRate { get; set; } = -1;

		/// <summary>Loading thread priority (plain state).</summary>
		public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

		/// <summary>Logs the URL and records it in OpenedUrls.</summary>
		public static void OpenURL(string url)
		{
			lock (OpenedUrls)
			{
				OpenedUrls.Add(url);
			}
			Debug.Log("Application.OpenURL: " + url);
		}

		/// <summary>Sends OnApplicationQuit and sets EngineHost.QuitRequested.</summary>
		public static void Quit()
		{
			EngineHost.Quit();
		}

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			LogCallback threaded = logMessageReceivedThreaded;
			if (threaded != null)
			{
				threaded(condition, stackTrace, type);
			}
			LogCallback handler = logMessageReceived;
			if (handler != null)
			{
				handler(condition, stackTrace, type);
			}
		}

		internal static void ResetApplication()
		{
			// A fresh engine has no log listeners (a plugin of an earlier run would write into this run's folders).
			logMessageReceived = null;
			logMessageReceivedThreaded = null;
			lock (OpenedUrls)
			{
				OpenedUrls.Clear();
			}
		}
	}

	/// <summary>
	/// Platforms.
	/// </summary>
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		IPhonePlayer = 8,
		Android = 11,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	/// <summary>
	/// Device languages.
	/// </summary>
	public enum SystemLanguage
	{
		Afrikaans = 0,
		Arabic = 1,
		Basque = 2,
		Belarusian = 3,
		Bulgarian = 4,
		Catalan = 5,
		Chinese = 6,
		Czech = 7,
		Danish = 8,
		Dutch = 9,
		English = 10,
		Estonian = 11,
		Faroese = 12,
		Finnish = 13,
		French = 14,
		German = 15,
		Greek = 16,
		Hebrew = 17,
		Icelandic = 19,
		Indonesian = 20,
		Italian = 21,
		Japanese = 22,
		Korean = 23,
		Latvian = 24,
		Lithuanian = 25,
		Norwegian = 26,
		Polish = 27,
		Portuguese = 28,
		Romanian = 29,
		Russian = 30,
		SerboCroatian = 31,
		Slovak = 32,
		Slovenian = 33,
		Spanish = 34,
		Swedish = 35,
		Thai = 36,
		Turkish = 37,
		Ukrainian = 38,
		Vietnamese = 39,
		ChineseSimplified = 40,
		ChineseTraditional = 41,
		Unknown = 42,
		Hungarian = 18
	}

	/// <summary>
	/// Network reachability.
	/// </summary>
	public enum NetworkReachability
	{
		NotReachable = 0,
		ReachableViaCarrierDataNetwork = 1,
		ReachableViaLocalAreaNetwork = 2
	}

	/// <summary>
	/// Priority of background loading threads.
	/// </summary>
	public enum ThreadPriority
	{
		Low = 0,
		BelowNormal = 1,
		Normal = 2,
		High = 4
	}
}
