/*
 * Creates, tracks and stops plugins by name. RegisterPlugin maps a name to a factory for a plugin
 * type. StartPlugin builds an instance, stores it by its runtime type and calls Start with the
 * config. GetPlugin looks the instance up by that type. Stop, Dispose and the app-quit event stop
 * every started plugin and forget it.
 */
using Princess.Utils;
using Princess.Game.Config;
using System.Collections.Generic;

namespace Princess.Plugin
{
	public class PluginManager : System.IDisposable
	{
		private Dictionary<System.Type, IPlugin> plugins = new Dictionary<System.Type, IPlugin>();
		
		private Dictionary<string, System.Func<IPlugin>> creators = new Dictionary<string, System.Func<IPlugin>>();
		
		public PluginManager()
		{
			var core = Service.Get<ICore>();
			if(core != null)
			{
				core.AppQuit += PluginManager_AppQuit;
			}
		}

		void PluginManager_AppQuit()
		{
			var core = Service.Get<ICore>();
			if(core != null)
			{
				core.AppQuit -= PluginManager_AppQuit;
			}
			Stop();
		}
		
		public void RegisterPlugin<T>(string name) where T : class, IPlugin, new()
		{
			// Dictionary.Add throws when the name is already registered.
			creators.Add(name, () => new T());
		}
		
		public void StartPlugin(string name, PluginConfig config)
		{
			System.Func<IPlugin> creator;
			// An unknown name is ignored without error.
			if(creators.TryGetValue(name, out creator) == false || creator == null)
			{
				return;
			}
			
			IPlugin p = creator();
			// The plugin is stored before Start runs. A second plugin of the same runtime type
			// makes Add throw, so each type can start only once until Stop clears the map.
			plugins.Add(p.GetType(), p);
			p.Start(config);
		}
		
		public void Stop()
		{
			foreach(KeyValuePair<System.Type, IPlugin> kvp in plugins)
			{
				IPlugin p = kvp.Value;
				p.Stop();
			}
			
			plugins.Clear();
		}
		
		public T GetPlugin<T>() where T : class, IPlugin
		{
			IPlugin plugin = null;
			plugins.TryGetValue(typeof(T), out plugin);
			return plugin as T;
		}
		
		public void Dispose()
		{
			Stop();
		}
	}
}
