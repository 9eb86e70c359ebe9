/*
 * Connects the game to the ComScore Android library through JNI. Start takes the ComScore settings
 * and, when an ICore service is registered, passes the current activity and those settings to the
 * Java comScore class, starts it, and subscribes to the core's AppPause event. Pause and resume
 * are then reported as exiting and entering the foreground. Stop, also reached through Dispose,
 * removes that subscription.
 */
using System;
using UnityEngine;
using Princess.Utils.Diagnostics;
using Princess.Utils;
using Princess.Game.Config;

namespace Princess.Plugin.ComScore
{
    public class ComScorePlugin : IDisposable, IPlugin
    {
        private ComScorePluginConfig Config;
        /// <summary>
        /// Created when the plugin is constructed, so constructing it needs the Android Java
        /// bridge.
        /// </summary>
        private AndroidJavaClass mComScore = new AndroidJavaClass("com.comscore.analytics.comScore");
        
        void IDisposable.Dispose()
        {
            Stop();
        }

        public void Start(PluginConfig config)
        {
            // A config of any other type gives null here, and the setting reads below need a
            // ComScorePluginConfig.
            Config = config as ComScorePluginConfig;
            if(Service.IsSet<ICore>())
            {
                Log.Info("ComScore: InitializeComscore");
                InitializeComScore(Config.AppName, Config.CustomerC2, Config.PublisherSecret);
                Service.Get<ICore>().AppPause += new OnApplicationPauseHandler(OnAppPause);
            }
        }
        
        public void Stop()
        {
            ICore core = Service.Get<ICore>();
            if(core != null)
            {
                // A new delegate over the same instance and method compares equal to the one added
                // in Start, so this removes that subscription.
                Service.Get<ICore>().AppPause -= new OnApplicationPauseHandler(OnAppPause);
            }
            
        }

        public void InitializeComScore(String appName, String customerC2, String publisherSecret)
        {
            AndroidJavaClass activityClass = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            // Unity's current Android activity is handed to the library as its app context before
            // the settings and start call.
            AndroidJavaObject activity = activityClass.GetStatic<AndroidJavaObject>("currentActivity");
            mComScore.CallStatic("setAppContext", activity);
            mComScore.CallStatic("setAppName", appName);
            mComScore.CallStatic("setCustomerC2", customerC2);
            mComScore.CallStatic("setPublisherSecret", publisherSecret);
            mComScore.CallStatic("start");
        }


        /// <summary>
        /// A value of true means the app is pausing and is reported as leaving the foreground. A
        /// value of false is reported as returning to it.
        /// </summary>
        private void OnAppPause(bool paused)
        {
            if(paused)
            {
                Log.Info("ComScore: onExitForeground");
                mComScore.CallStatic("onExitForeground");
            }
            else
            {
                Log.Info("ComScore: onEnterForeground");
                mComScore.CallStatic("onEnterForeground");  
            }
        }
    }
}
