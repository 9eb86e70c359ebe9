using Princess.Utils.Diagnostics;

namespace Princess.Plugin.Social
{
	/// <summary>
	/// Facebook side of the social login. Facebook sign-in is a service this build does not have,
	/// so this controller only keeps the button working: Login logs that sign-in is unavailable and
	/// the player stays logged out (no account is ever signed in or associated).
	/// </summary>
	public class FacebookController : SocialController
	{
		private const string STRING_FACEBOOK_LOGIN_BUTTON_TEXT = "str_ui_settings_facebook_login_button";
		private const string STRING_FACEBOOK_LOGOUT_BUTTON_TEXT = "str_ui_settings_facebook_logout_button";

		#region PROPERTIES
		/// <summary>
		/// Always false: no Facebook account can be signed in.
		/// </summary>
		public override bool IsLoggedIn
		{
			get
			{
				return false;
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

		/// <summary>
		/// Sign-in is unavailable: logs a warning, raises no loginEvent and leaves the button on
		/// its login text.
		/// </summary>
		public override void Login()
		{
			Log.Warning("Facebook login is not available in this build; the player stays logged out.");
			UpdateSocialButtonText();
		}
	}
}
