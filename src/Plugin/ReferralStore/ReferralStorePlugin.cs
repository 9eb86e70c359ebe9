using UnityEngine;
using Princess.Utils;
using Princess.Game.Config;

namespace Princess.Plugin.ReferralStore
{
	public class ReferralStorePlugin : System.IDisposable, IPlugin
	{
		ReferralStorePluginConfig Config;
		
		void System.IDisposable.Dispose()
		{
			Stop();
		}
		
		public void Start(PluginConfig config)
		{
			Config = config as ReferralStorePluginConfig;
		}
		
		public void Stop()
		{
		}
		
		public void Show()
		{
#if UNITY_ANDROID
	        AndroidJavaClass unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
	        AndroidJavaObject currentActivity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");

	        AndroidJavaClass activityClass = new AndroidJavaClass("com.mobilenetwork.referralstore.DMNReferralStoreActivity");
	        AndroidJavaObject bundle = new AndroidJavaObject("android.os.Bundle");
	        AndroidJavaObject packageName = currentActivity.Call<AndroidJavaObject>("getPackageName");
	        bundle.Call("putString", activityClass.GetStatic<string>("APP_ID"), packageName);

	        AndroidJavaObject intent = new AndroidJavaObject("android.content.Intent", new object[] { currentActivity, activityClass });
	        intent.Call<AndroidJavaObject>("putExtras", new object[] { bundle });

	        currentActivity.Call("startActivity", new object[] { intent });
#endif
		}
	}
}
