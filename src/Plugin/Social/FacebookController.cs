using Facebook;
using Princess.Game.Server.Commands.Player;
using Princess.Utils.Diagnostics;

namespace Princess.Plugin.Social
{
	/// <summary>
	/// Facebook side of the social login. It signs in through the Facebook SDK with the app id and
	/// sends the access token to the game server; the sign-in lasts for the session.
	/// </summary>
	public class FacebookController : SocialController
	{
		private const string STRING_FACEBOOK_LOGIN_BUTTON_TEXT = "str_ui_settings_facebook_login_button";
		private const string STRING_FACEBOOK_LOGOUT_BUTTON_TEXT = "str_ui_settings_facebook_logout_button";

		private bool isLoggedIn = false;
		private string appId;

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
				return STRING_FACEBOOK_LOGIN_BUTTON_TEXT;
			}
		}

		public override string logoutStringName
		{
			get
			{
				return STRING_FACEBOOK_LOGOUT_BUTTON_TEXT;
			}
		}
		#endregion

		public FacebookController(string appId)
		{
			this.appId = appId;
		}

		public override void Login()
		{
			Log.Info("Facebook login");
			FacebookSignIn.SignIn(appId, LoginCallback);
		}

		public override void Logout()
		{
			Log.Info("Facebook logout");
			FacebookSignIn.SignOut();
			isLoggedIn = false;
			CompleteLogout();
		}

		/// <summary>
		/// A refused or cancelled sign-in comes without a token: the player stays logged out and
		/// nothing is sent.
		/// </summary>
		private void LoginCallback(string accessToken, string error)
		{
			if (string.IsNullOrEmpty(accessToken))
			{
				Log.Warning("Facebook login failed: " + error);
				return;
			}

			Log.Info("Facebook login was successful!");

			isLoggedIn = true;
			// Links the account on the game server before the login completes.
			PlayerSocialNetworkAssociateCommand.SendFacebookAssociateCommand(accessToken);
			CompleteLogin();
		}
	}
}
