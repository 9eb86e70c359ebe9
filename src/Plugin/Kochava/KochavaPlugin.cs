/*
 * Builds a new game object carrying the Kochava component, configured from a KochavaPluginConfig,
 * and starts it. The object is parented under the core game object when an ICore service is
 * registered. Start then reports at most one dayPlayed event per calendar day, using a date kept
 * in PlayerPrefs. Stop deactivates and destroys that object, and Dispose calls Stop.
 */
using UnityEngine;
using System;
using Princess.Utils;
using Princess.Game.Config;

namespace Princess.Plugin.Kochava
{
	public class KochavaPlugin : IDisposable, IPlugin
	{
		private KochavaPluginConfig Config;
		private GameObject gameObject;

		void IDisposable.Dispose()
		{
			Stop();
		}

		public void Start(PluginConfig config)
		{
			// Start requires a KochavaPluginConfig: for any other type the as-cast gives null, and
			// reading Config below then throws.
			this.Config = config as KochavaPluginConfig;
			gameObject = new GameObject();
			gameObject.name = "Kochava Plugin";
			global::Kochava kochava = gameObject.AddComponent<global::Kochava>();
			kochava.debugMode = true;
			kochava.kochavaAppId = Config.AppId;
			kochava.incognitoMode = Config.IncognitoMode;
			kochava.requestAttribution = Config.RequestAttribution;
			kochava.appCurrency = Config.AppCurrency;
			kochava.appVersion = "1.9.3.231979";
			if (Service.IsSet<ICore>())
			{
				gameObject.transform.SetParent(Service.Get<ICore>().CoreGameObject.transform);
			}
			gameObject.SetActive(true);
			kochava.StartUp();
			CheckLastPlayed();
		}

		public void Stop()
		{
			if (gameObject == null)
			{
				return;
			}
			gameObject.SetActive(false);
			UnityUtils.DestroyGameObject(gameObject);
		}

		private void CheckLastPlayed()
		{
			string LAST_LAUNCHED_PREF = "PLAYER_PREFS_GAME_LAST_LAUNCHED";
			if (!PlayerPrefs.HasKey(LAST_LAUNCHED_PREF))
			{
				PlayerPrefs.SetString(LAST_LAUNCHED_PREF, DateTime.Today.ToString());
				global::Kochava.FireEvent("dayPlayed", "1");
			}
			else
			{
				try
				{
					DateTime time = DateTime.Parse(PlayerPrefs.GetString(LAST_LAUNCHED_PREF));
					// Only calendar dates are compared, so a second launch on the same day sends
					// nothing. If the stored text cannot be parsed, the catch logs a warning and
					// neither the event nor the stored date is updated.
					if (!DateTime.Now.Date.Equals(time.Date))
					{
						PlayerPrefs.SetString(LAST_LAUNCHED_PREF, DateTime.Today.ToString());
						global::Kochava.FireEvent("dayPlayed", "1");
					}
				}
				catch(Exception e)
				{
					string exceptionString = "An exception (" + e.GetType().Name + ") occurred.\n" +
					"Message:\n   " + e.Message + "\n" +
					"Stack Trace:\n   " + e.StackTrace;
					
					Debug.LogWarning(exceptionString);
				}
			}
		}
	}  
}
