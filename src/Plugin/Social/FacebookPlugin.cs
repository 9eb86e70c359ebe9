using System;
using Princess.Game.Config;
using Princess.Utils;

namespace Princess.Plugin.Social
{
	/// <summary>
	/// Registers a FacebookController as a service on Start (so the settings screen shows the
	/// Facebook button) and removes it on Stop.
	/// </summary>
	public class FacebookPlugin : IDisposable, IPlugin
	{
		private FacebookController controller;

		void IDisposable.Dispose()
		{
			this.Stop();
		}

		/// <summary>
		/// config must be a FacebookPluginConfig: the controller signs in with its AppId.
		/// </summary>
		public void Start(PluginConfig config)
		{
			if (controller != null)
			{
				return;
			}
			controller = new FacebookController(((FacebookPluginConfig)config).AppId);
			Service.Set(controller);
		}

		public void Stop()
		{
			if (controller == null)
			{
				// Plugin not active, therefore we have nothing to remove
				return;
			}
			if (Service.Get<FacebookController>() == controller)
			{
				Service.Clear<FacebookController>();
			}
			controller = null;
		}
	}
}
