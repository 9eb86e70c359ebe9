using UnityEngine;
using Princess.Utils.Diagnostics;

namespace Princess.Plugin.Swrve
{
	/// <summary>
	/// Owns the Swrve SDK instance for the game: SwrvePlugin creates it, Init starts the SDK, and
	/// the BI code sends its events through SDK. Push stays off until EnablePushNotifications.
	/// </summary>
	public class SwrveWrapper
	{
		public SwrveSDK SDK { get; private set; }

		public bool PushNotificationsEnabled { get; private set; }

		private string gcmSenderId;

		public SwrveWrapper()
		{
			SDK = new SwrveSDK();
		}

		public void Init(MonoBehaviour container, int appId, string apiKey, string version, string gcmSender)
		{
			gcmSenderId = gcmSender;
			SDK.Init(container, appId, apiKey);
			Log.Info("Swrve started: app {0}, version {1}", appId, version);
		}

		/// <summary>
		/// Push needs the GCM sender id given to Init; without it the request is ignored.
		/// </summary>
		public void EnablePushNotifications(bool enabled)
		{
			PushNotificationsEnabled = enabled && !string.IsNullOrEmpty(gcmSenderId);
		}

		public void Shutdown()
		{
			PushNotificationsEnabled = false;
		}
	}
}
