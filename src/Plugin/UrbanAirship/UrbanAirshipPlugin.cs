using System;
using UnityEngine;
using Princess.Game.Config;

namespace Princess.Plugin.UrbanAirship
{
	public class UrbanAirshipPlugin : IDisposable
		, IPlugin
	{

		// This corresponds to one of the urban airship keys defined in UrbanAirshipPluginConfig
		private const string PUSH_ENABLED_SETTING = "mobilenetwork.urbanairship.pushEnabled";
		
		UrbanAirshipPluginConfig Config;
		
		void IDisposable.Dispose ()
		{
			Stop();
		}
		
		public void Start (PluginConfig config)
		{
			Config = config as UrbanAirshipPluginConfig;
		}
		
		public void Stop()
		{
		}
		
		public void EnableUserNotifications(bool enabled)
		{
			int newValue = enabled ? 1 : 0;
			int currentValue = PlayerPrefs.GetInt(PUSH_ENABLED_SETTING,0);
			
			if (currentValue != newValue) {
				PlayerPrefs.SetInt(PUSH_ENABLED_SETTING,newValue);
				PlayerPrefs.Save();
				Native_EnabledUserNotifications(enabled);
			}
		}

		public void Native_EnabledUserNotifications(bool enabled)
		{
			#if UNITY_IPHONE
			#elif UNITY_ANDROID
			AndroidJavaClass urbanAirship = new AndroidJavaClass("com.cytera.princess.plugin.UrbanAirship");
			urbanAirship.CallStatic("setPushNotifications", enabled);
			#endif
		}
		
	}
}
