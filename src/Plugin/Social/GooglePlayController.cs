/*
 * Signs the player in to Google Play game services through a Java wrapper class and links the
 * account on the server. The constructor waits for LOCATION_LOADED. Init loads the wrapper once
 * into a static field shared by all instances and repeats Login if PlayerPrefs records a prior
 * login. Results come back through GameServicesListenerGooglePlay into LoginCallback, which saves
 * the flag, sends the token in a PlayerSocialNetworkAssociateCommand and calls CompleteLogin.
 */
using Princess.Utils;
using Princess.Game.Server;
using Princess.Game.Server.Commands.Player;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Princess.Game.Events;

namespace Princess.Plugin.Social
{
	public class GooglePlayController : SocialController
	{
		private const string GAME_SERVICES_WRAPPER_CLASS = "com.cytera.princess.plugin.GameServicesWrapper";
		private const string STRING_GOOGLE_PLAY_LOGIN_BUTTON_TEXT = "str_ui_settings_google_play_login_button";
		private const string STRING_GOOGLE_PLAY_LOGOUT_BUTTON_TEXT = "str_ui_settings_google_play_logout_button";
        private const string PLAYER_PREFS_IS_LOGGED_IN = "google_play_is_logged_in";
        private const string GooglePlayScopePrefix = "audience:server:client_id:";

		private static AndroidJavaClass gameServicesWrapper;

		private bool isLoggedIn = false;
		private int initEventId = 0;
        private string clientId;
		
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
				return STRING_GOOGLE_PLAY_LOGIN_BUTTON_TEXT;
			}
		}

		public override string logoutStringName
		{
			get
			{
				return STRING_GOOGLE_PLAY_LOGOUT_BUTTON_TEXT;
			}
		}
		#endregion

        public GooglePlayController(string clientId)
		{
            this.clientId = clientId;
			// Init uses the returned id to remove the handler, so the wrapper lookup and automatic
			// login run once per controller.
			initEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOCATION_LOADED, Init);
		}

		private void Init(params object[] args)
		{
            if (initEventId != 0)
            {
                Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOCATION_LOADED, initEventId);
            }

			if (gameServicesWrapper == null)
			{
				gameServicesWrapper = new AndroidJavaClass(GAME_SERVICES_WRAPPER_CLASS);
			}
			
			if (gameServicesWrapper == null)
			{
				Log.Error("Google Play game services not found!");
				return;
			}

			if(PlayerPrefs.HasKey(PLAYER_PREFS_IS_LOGGED_IN) && PlayerPrefs.GetInt(PLAYER_PREFS_IS_LOGGED_IN) == 1 )
			{
				Login();
			}
		}

		public override void Login()
		{
			Log.Info("Google play login");
			if (gameServicesWrapper != null)
			{
				// Example: a clientId of "abc" gives the sign-in scope
				// "audience:server:client_id:abc".
				string serverClientId = GooglePlayScopePrefix + this.clientId;
				gameServicesWrapper.CallStatic("signIn", serverClientId);
			}
		}

		/// <summary>
		/// Clears the flag so the next Init does not sign in again, then lets the base class finish
		/// logout. This runs even when the wrapper was never loaded.
		/// </summary>
		public override void Logout() 
		{
			Log.Info("Google play logout");
			if (gameServicesWrapper != null)
			{
				gameServicesWrapper.CallStatic("signOut");
			}
			isLoggedIn = false;
			PlayerPrefs.SetInt(PLAYER_PREFS_IS_LOGGED_IN, 0);
			base.Logout();
		}

		public void LoginCallback (string googleId, string authToken)
		{
			// An empty token leaves both the state and the flag unchanged, and no command is sent.
			if (authToken == null || authToken == "")
			{
				Log.Warning("Invalid authToken recieved");
				return;
			}

			Log.Info("Google Play Login was successful!");

			isLoggedIn = true;
			PlayerPrefs.SetInt(PLAYER_PREFS_IS_LOGGED_IN, 1);
			PlayerSocialNetworkAssociateCommand.SendGooglePlayAssociateCommand(authToken);
			CompleteLogin();			
		}
	}
}
