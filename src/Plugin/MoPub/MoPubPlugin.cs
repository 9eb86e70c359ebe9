/*
 * Starts the MoPub ad integration from its config. Start creates a named GameObject carrying an
 * MCAdsManager component and parents it under the core game object when an ICore service exists.
 * It then registers in Service an AdManager built from the config's ad-unit ids and app
 * credentials. Stop and Dispose deactivate and destroy that object.
 */
using UnityEngine;
using Princess.Game.Config;
using Princess.Utils;

namespace Princess.Plugin.MoPub
{
	public class MoPubPlugin : System.IDisposable, IPlugin
	{
		MoPubPluginConfig Config;
		GameObject gameObject;

		void System.IDisposable.Dispose()
		{
			Stop();
		}
		
		public void Start(PluginConfig config)
		{
			Config = config as MoPubPluginConfig;

	        gameObject = new GameObject();
			gameObject.name = "MobileConnector Plugin";

	 		gameObject.AddComponent<Cytera.MobileConnector.Ads.MCAdsManager>();

			ICore parent = Service.Get<ICore>();
			if(parent != null)
			{
				gameObject.transform.SetParent(parent.CoreGameObject.transform);
			}

			gameObject.SetActive(true);

			Service.Set<AdManager>(new AdManager(Config.namesToIds, Config.AppId, Config.TapJoyId, Config.TapJoySecret));
		}
		
		public void Stop()
		{
			if(gameObject == null)
			{
				return;
			}
			
			gameObject.SetActive(false);
			UnityUtils.DestroyGameObject(gameObject);
		}
	}
}
