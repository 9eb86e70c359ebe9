/*
 * Receives string callbacks from Android sign-in on the object that GameServicesPlugin creates. It
 * keeps the latest user id and passes it with each auth token to
 * GooglePlayController.LoginCallback, and it only logs sign-in failures.
 */
using Princess.Utils.Diagnostics;
using Princess.Utils;
using UnityEngine;

namespace Princess.Plugin.Social
{
	public class GameServicesListenerGooglePlay : MonoBehaviour
	{
		private string userId;

		public GooglePlayController Controller { get; set; }

		public void GameServicesUserIdCallback(string userId)
		{
			Log.Info("GameServicesUserIdCallback");
			this.userId = userId;
		}

		public void GameServicesSignInFailedCallback(string errorCode)
		{
			Log.Error("Android game services sign-in failed: " + errorCode);
		}

		public void GameServicesAuthTokenCallback(string authToken)
		{
			Log.Info("GameServicesAuthTokenCallback");
			if (Controller != null)
			{
				Controller.LoginCallback(userId, authToken);
			}
		}
	}
}
