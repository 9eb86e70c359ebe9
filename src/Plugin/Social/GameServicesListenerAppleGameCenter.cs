/*
 * Receives string callbacks from native sign-in and forwards the credentials to its controller.
 * They are paired with the user id from the last GameServicesUserIdCallback, or with null if no id
 * has arrived yet.
 */
using Princess.Utils.Diagnostics;
using Princess.Utils;
using UnityEngine;

namespace Princess.Plugin.Social
{
	public class GameServicesListenerAppleGameCenter : MonoBehaviour
	{
		private string userId;

		public AppleGameCenterController Controller { get; set; }

		public void GameServicesUserIdCallback(string userId)
		{
			this.userId = userId;
		}

		public void GameServicesSignInFailedCallback(string errorCode)
		{
			Log.Error("Apple Game Center services sign-in failed: " + errorCode);
		}

		public void GameServicesAuthTokenCallback(string jsonCredentials)
		{
			if (Controller != null)
			{
				Controller.LoginCallback(userId, jsonCredentials);
			}
		}
	}
}
