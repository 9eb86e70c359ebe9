/*
 * Runs Swrve as a plugin. Start registers a new SwrveWrapper in Service. Only when an ICore
 * service exists does it initialize the wrapper with the config's app id, key and GCM sender,
 * passing the core as the MonoBehaviour host. It then registers the HockeyApp crash listener on
 * the BI service, if that service is present. Stop shuts down the registered wrapper and
 * unregisters the listener.
 */
using System;
using UnityEngine;
using Princess.Game.Config;
using Princess.Game.BILogging;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Plugin.Swrve
{
	public class SwrvePlugin : System.IDisposable, IPlugin
	{
		SwrvePluginConfig Config;

		void System.IDisposable.Dispose()
		{
			Stop();
		}
		
		public void Start(PluginConfig config)
		{
			Config = config as SwrvePluginConfig;

			Service.Set<SwrveWrapper>(new SwrveWrapper());

			if (Service.IsSet<ICore>())
			{
				InitializeSwrve(Service.Get<ICore>() as MonoBehaviour, Convert.ToInt32(Config.AppID), Config.AppKey, "com.example.fairytales_goo", "1.9.3.231979", Config.GCMSender);

				Log.Info("Swrve initialized.");
			}

			RegisterHockeyAppCrashListener();
		}

		public void Stop()
		{
			SwrveWrapper swrve = Service.Get<SwrveWrapper>();
			if(swrve != null)
			{
				swrve.Shutdown();
			}
			UnRegisterHockeyAppCrashListener();
		}

		public void EnablePushNotifications(bool enabled)
		{
			// This expects a wrapper to be registered, which Start does.
			Service.Get<SwrveWrapper>().EnablePushNotifications(enabled);
		}

		private void RegisterHockeyAppCrashListener()
		{
			BI bi = Service.Get<BI>();
			if(bi!=null)
				bi.RegisterHockeyAppCrashListener();
		}

		private void UnRegisterHockeyAppCrashListener()
		{
			BI bi = Service.Get<BI>();
			if(bi!=null)
				bi.UnRegisterHockeyAppCrashListener();
		}
		
		private void InitializeSwrve(MonoBehaviour obj, int appId, string apiKey, string bundleId, string version, string gcmSenderId)
		{
			Service.Get<SwrveWrapper> ().Init(obj, appId, apiKey, version, gcmSenderId);
		}
	}
}
