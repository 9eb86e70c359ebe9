/*
 * Builds the Android side of the crash-reporting plugin. StartCrashManager hands the current Unity
 * activity and the base class's settings to a Java plugin class, and GetVersion reads the app
 * version back from that same class. GetLogHeaders assembles the text header lines for a crash log
 * from the package id, OS and device info, the current UTC time, a unique id, and the
 * asset-manifest and server versions.
 */
using Princess.Game.Asset;
using Princess.Game.Server.Veltanor;
using Princess.Utils;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Plugin.HockeyApp
{
	public class AndroidPlatform : HockeyAppPlugin.Platform
	{
		protected const string HOCKEYAPP_CRASHESPATH = "api/2/apps/[APPID]/crashes/upload";
		
		public string PackageID { get; private set; }
		
		public AndroidPlatform(string package, string appID, bool autoUpload = false, bool updateManager = false) : base(appID, autoUpload, updateManager)
		{
			PackageID = package;
		}

		public override void StartCrashManager()
		{
			// The Java plugin needs the running Android activity, which Unity exposes as a static
			// field on its player class.
			AndroidJavaClass unityPlayerClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
			
			AndroidJavaObject currentActivity = unityPlayerClass.GetStatic<AndroidJavaObject>("currentActivity");
			AndroidJavaClass hockeyUnityPluginClass = new AndroidJavaClass("net.hockeyapp.unity.HockeyUnityPlugin");
			
			hockeyUnityPluginClass.CallStatic("startHockeyAppManager", currentActivity, CrashURL, AppID, UpdateManager, AutoUpload);
		}

		public override string GetVersion()
		{
			string versionName = null;
			AndroidJavaClass hockeyUnityPluginClass = new AndroidJavaClass("net.hockeyapp.unity.HockeyUnityPlugin");
			versionName = hockeyUnityPluginClass.CallStatic<string>("getAppVersion");
			return versionName;
		}

		public override List<string> GetLogHeaders()
		{
			List<string> headers = new List<string>();
			headers.Add("Package: " + PackageID);
			headers.Add("Version: 231979");
			// Only the part of the OS string before the first '/' is kept, minus its "Android OS "
			// prefix, so "Android OS 10 / API-29" becomes "Android: 10 " with the trailing space
			// kept.
			string[] osStrings = SystemInfo.operatingSystem.Split('/');
			string osString = "Android: " + osStrings[0].Replace("Android OS ", string.Empty);
			headers.Add(osString);
			headers.Add("Model: " + SystemInfo.deviceModel);
			// The braces are not a format specifier, so "{}" passes through formatting literally
			// and is then replaced with "GMT".
			headers.Add("Date: " + DateTime.UtcNow.ToString("ddd MMM dd HH:mm:ss {}zzzz yyyy").Replace("{}", "GMT"));
			headers.Add("UUID: " + HockeyAppPlugin.GetUniqueId());
			string manifestVersion = "unknown";
			// Either service may not be registered yet when a crash is logged, so each header
			// falls back to "unknown".
			if (Service.Get<AssetManager>() != null)
			{
				manifestVersion = Service.Get<AssetManager>().ManifestVersion.ToString();
			}
			headers.Add("Manifest: " + manifestVersion);
			string serverVersion = "unknown";
			if (Service.Get<IServerAPI>() != null)
			{
				serverVersion = Service.Get<IServerAPI>().Version;
			}
			headers.Add("Server: " + serverVersion);
			return headers;
		}
	}
}
