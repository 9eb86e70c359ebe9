/*
 * Starts and stops the game services plugin. Start builds a GooglePlayController from the config's
 * ClientId and registers it with Service. It then attaches a GameServicesListenerGooglePlay that
 * holds that controller to a new GameObject named "Game Services Manager", parented under the core
 * object when an ICore is registered. Stop, which Dispose also runs, deactivates and destroys that
 * object and clears the controller from Service.
 */
using System;
using Princess.Plugin.Social;
using Princess.Utils;
using UnityEngine;
using Princess.Game.Config;
using Princess.Game.Flow.GameState;

namespace Princess.Plugin.GameServices
{
	public class GameServicesPlugin : IDisposable, IPlugin
	{
		private const string UNITY_MESSAGE_OBJECT = "Game Services Manager";

		private GameObject gameObject;

		void IDisposable.Dispose()
		{
			this.Stop();
		}

		public void Start(PluginConfig config)
		{
			var pluginConfig = config as GameServicesPluginConfig;

			this.gameObject = new GameObject();
			this.gameObject.name = UNITY_MESSAGE_OBJECT;

			var googlePlayController = new GooglePlayController(pluginConfig.ClientId);
			Service.Set(googlePlayController);

			GameServicesListenerGooglePlay listener = this.gameObject.AddComponent<GameServicesListenerGooglePlay>();
			listener.Controller = googlePlayController;

			ICore core = Service.Get<ICore>();
			if (core != null)
			{
				this.gameObject.transform.SetParent(core.CoreGameObject.transform);
			}

			this.gameObject.SetActive(true);

		}

		public void Stop()
		{
			if (this.gameObject == null)
			{
				// Plugin not active, therefore we have nothing to destroy
				return;
			}

			this.gameObject.SetActive(false);
			UnityUtils.DestroyGameObject(this.gameObject);
			Service.Clear<GooglePlayController>();
		}
	}
}
