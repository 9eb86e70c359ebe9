/*
 * Wires the ELVOFENAnalytics shared instance into the game. Start registers that instance as a
 * service and, when an ICore service is present, initialises it with the config's key and secret
 * on the core's MonoBehaviour. It then logs an app start and subscribes to AppPause so that pauses
 * are logged as background and foreground events. Whether or not a core is present, it registers
 * the crash listener on the BI service if that service exists. Stop, also reached through Dispose,
 * undoes the pause subscription and the crash listener.
 */
using System;
using Princess.Game.BILogging;
using Princess.Game.Config;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Cytera.ELVOFENAnalytics;

namespace Princess.Plugin.ElvofenAnalytics
{
    public class ELVOFENAnalyticsPlugin : IDisposable, IPlugin
    {
        ELVOFENAnalyticsPluginConfig Config;

        void IDisposable.Dispose()
        {
            Stop();
        }

        public void Start(PluginConfig config)
        {
            Config = config as ELVOFENAnalyticsPluginConfig;

            // Registered before the core check, so the analytics service is available even when
            // initialisation below is skipped.
            Service.Set<ELVOFENAnalytics>(ELVOFENAnalytics.SharedAnalytics);
            if(Service.IsSet<ICore>())
            {
                // The core is cast to MonoBehaviour. Only the MonoBehaviour, key and secret are
                // passed on to initWithAnalyticsKeySerect.
                InitializeAnalytics(Service.Get<ICore>() as MonoBehaviour, Config.Key, Config.Secret, "com.example.fairytales_goo", "1.9.3.231979");
                Log.Info("BI: app_start");
                Service.Get<ELVOFENAnalytics>().LogAppStart();
                RegisterAppPauseListener();
            }

            RegisterHockeyAppCrashListener();
        }

        public void RegisterHockeyAppCrashListener()
        {
            // The BI service is optional here, and when it is missing the registration is skipped.
            BI bi = Service.Get<BI>();
            if(bi != null)
            {
                bi.RegisterHockeyAppCrashListener();
            }
        }

        public void UnRegisterHockeyAppCrashListener()
        {
            BI bi = Service.Get<BI>();
            if(bi != null)
            {
                bi.UnRegisterHockeyAppCrashListener();
            }
        }

        public void RegisterAppPauseListener()
        {
            if(Service.IsSet<ICore>())
            {
                Service.Get<ICore>().AppPause += new OnApplicationPauseHandler(OnAppPause);
            }
        }

        private void InitializeAnalytics(UnityEngine.MonoBehaviour obj, string key, string secret, string bundleId, string version)
        {
            Service.Get<ELVOFENAnalytics>().initWithAnalyticsKeySerect(obj, key, secret);
        }

        /// <summary>
        /// A value of true logs a background event and false logs a foreground event, both on the
        /// registered analytics service.
        /// </summary>
        private void OnAppPause(bool paused)
        {
            if(paused)
            {
                Log.Info("BI: app_background");
                Service.Get<ELVOFENAnalytics>().LogAppBackground();
            }
            else
            {
                Log.Info("BI: app_foreground");
                Service.Get<ELVOFENAnalytics>().LogAppForeground();
            }
        }
        
        public void Stop()
        {
            if(Service.IsSet<ICore>())
            {
                // Removing a new delegate over the same method matches the one added in
                // RegisterAppPauseListener.
                Service.Get<ICore>().AppPause -= new OnApplicationPauseHandler(OnAppPause);
            }

            UnRegisterHockeyAppCrashListener();
        }


    }
}
