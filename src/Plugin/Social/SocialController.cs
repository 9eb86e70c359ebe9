/*
 * Base class for a social-network login that keeps an optional UI button label in step with the
 * login state. Subclasses report IsLoggedIn and the string keys for both labels. When their flow
 * ends, they call CompleteLogin or CompleteLogout, which raises the matching event and then
 * refreshes the label. The static helpers log out the Facebook and Google Play controllers found
 * in Service, but only those that are logged in.
 */
using System;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using UnityEngine;

namespace Princess.Plugin.Social
{
	public abstract class SocialController
	{
		private UnityEngine.UI.Text socialButtonText;
		public UnityEngine.UI.Text SocialButtonText
		{
			get { return socialButtonText; }

			set
			{
				// Assigning a label refreshes its text at once, so a button attached after login
				// already shows the logout text.
				socialButtonText = value;
				UpdateSocialButtonText();
			}
		}
		public Action loginEvent;
		public Action logoutEvent;

		public abstract bool IsLoggedIn
		{
			get;
		}

		public abstract string loginStringName
		{
			get;
		}

		public abstract string logoutStringName
		{
			get;
		}

		public abstract void Login();
		
		/// <summary>
		/// The default logout finishes at once; an override can finish later by calling
		/// CompleteLogout.
		/// </summary>
		public virtual void Logout()
		{
			CompleteLogout();
		}

		protected void CompleteLogin()
		{
			if(loginEvent != null)
				loginEvent();

			UpdateSocialButtonText();
		}

		protected void CompleteLogout()
		{
			if(logoutEvent != null)
				logoutEvent();
			
			UpdateSocialButtonText();
		}

		protected void UpdateSocialButtonText()
		{
			if (SocialButtonText == null)
				return;

			// A logged-out user sees the login label and a logged-in user the logout label. A
			// missing or empty string falls back to fixed English text and logs a warning.
			if (IsLoggedIn == false)
			{
				string string_data = Service.Get<Game.Data.StringData>().GetString(loginStringName);
				if (String.IsNullOrEmpty(string_data))
				{
					Log.Warning("No social button string data found for: " + loginStringName);
					SocialButtonText.text = "Connect";
				}
				else
				{

					SocialButtonText.text = string_data;
				}
			}
			else
			{
				string string_data = Service.Get<Game.Data.StringData>().GetString(logoutStringName);
				if (String.IsNullOrEmpty(string_data))
				{
					Log.Warning("No social button string data found for: " + logoutStringName);
					SocialButtonText.text = "Logout";
				}
				else
				{

					SocialButtonText.text = string_data;
				}
			}	
		}

		public static void LogoutFromAllSocialNetworks()
		{
			LogoutNetwork<FacebookController>();
			LogoutNetwork<GooglePlayController>();			
		}
		
		public static void LogoutNetwork<T>() where T : SocialController
		{
			T controller = Service.Get<T>();
			
			if(controller == null)
			{
				Log.Warning("Controller not found of type: " + typeof(T));
				return;
			}
			
			if(controller.IsLoggedIn)
			{
				controller.Logout();
			}
		}
	}
}
