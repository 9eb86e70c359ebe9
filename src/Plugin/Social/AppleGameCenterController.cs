/*
 * Signs the player in to Apple Game Center through native functions linked into the app. The
 * constructor registers Init for LOCATION_LOADED, and Init unregisters itself and calls Login
 * again if PlayerPrefs records an earlier successful login. Login asks the native side to
 * authenticate. The answer arrives through GameServicesListenerAppleGameCenter, which calls
 * LoginCallback.
 */
using Princess.Utils.Diagnostics;
using Princess.Game.Events;
using Princess.Game.Server;
using Princess.Utils;
using UnityEngine;
using System.Runtime.InteropServices;

namespace Princess.Plugin.Social
{
	public class AppleGameCenterController : SocialController
	{
		private const string STRING_APPLE_GAME_CENTER_LOGIN_BUTTON_TEXT = "str_ui_settings_apple_game_center_login_button";
		private const string STRING_APPLE_GAME_CENTER_CONNECTED_BUTTON_TEXT = "str_ui_settings_apple_game_center_connected_button";
		/// <summary>
		/// Set to 1 on each successful login, and read by Init to sign in again after the next
		/// location load.
		/// </summary>
		private const string PLAYER_PREFS_IS_LOGGED_IN = "apple_game_center_is_logged_in";

		private bool isLoggedIn = false;
		private int initEventId = 0;
		private string clientId;

		#region NATIVE CODE INTERFACE METHODS
		/// <summary>
		/// "__Internal" binds to functions linked into the app binary itself rather than to a
		/// separate library.
		/// </summary>
		[DllImport("__Internal")]
		private static extern void GameCenterWrapper_authenticate(bool login);

		[DllImport("__Internal")]
		private static extern void GameCenterWrapper_showLeaderboard(string leaderboardId);

		[DllImport("__Internal")]
		private static extern void GameCenterWrapper_addScoreToLeaderboard(int score, string leaderboardId);

		[DllImport("__Internal")]
		private static extern void GameCenterWrapper_showAchievements();

		[DllImport("__Internal")]
		private static extern void GameCenterWrapper_unlockAchievements(string achievementId);
		#endregion
		

		#region PROPERTIES
		public override bool IsLoggedIn
		{
			get
			{
				return isLoggedIn;
			}
		}

		public override string loginStringName
		{
			get
			{
				return STRING_APPLE_GAME_CENTER_LOGIN_BUTTON_TEXT;
			}
		}

		public override string logoutStringName
		{
			get
			{
				return STRING_APPLE_GAME_CENTER_CONNECTED_BUTTON_TEXT;
			}
		}
		#endregion

		public AppleGameCenterController(string clientId)
		{
			this.clientId = clientId;
			// Init uses the returned id to remove the handler, so the automatic login runs once
			// per controller.
			initEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOCATION_LOADED, Init);
		}

		private void Init(params object[] args)
		{
            if (initEventId != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, initEventId);
            }

			if (PlayerPrefs.HasKey(PLAYER_PREFS_IS_LOGGED_IN) && PlayerPrefs.GetInt(PLAYER_PREFS_IS_LOGGED_IN) == 1)
			{
				Login();
			}
		}

		public override void Login() 
		{
			GameCenterWrapper_authenticate(true);
		}

		public override void Logout()
		{
		}

		/// <summary>
		/// Null or empty credentials are rejected without changing any state. Otherwise it marks
		/// the session logged in, saves the flag and calls the base CompleteLogin.
		/// </summary>
		public void LoginCallback (string appleId, string jsonCredentials)
		{
			if (jsonCredentials == null || jsonCredentials == "")
			{
				Log.Warning("Invalid authToken recieved");
				return;
			}

			Log.Info("Apple Game Center login was successful! ");				

			isLoggedIn = true;
			PlayerPrefs.SetInt(PLAYER_PREFS_IS_LOGGED_IN, 1);
			CompleteLogin();
		}
	}
}
