/*
 * Starts each plugin entry in GameConfig.Plugins through PluginManager, updating the description
 * and the progress after each one, then completes.
 */
using Princess.Game.Config;
using Princess.Plugin;
using Princess.Utils;
using Princess.Utils.Startup;
using System.Collections.Generic;

namespace Princess.Utils.Startup.Tasks
{
	
	/// <summary>
	/// Startup that starts the configured plugins
	/// </summary>
	public class StartPluginsStartupTask : StartupTask
	{
		public StartPluginsStartupTask() : base()
		{
		}
		
		public override int TotalSteps
		{
			get
			{
				return 10;
			}
		}
		
		public override void Start()
		{
			this.Description = "Starting App Plugins";
			int index = 0;
			
			foreach (KeyValuePair<string, PluginConfig> entry in Service.Get<GameConfig>().Plugins)
			{
				this.Description = string.Format("Starting App Plugin: {0}", entry.Key);
				Service.Get<PluginManager>().StartPlugin(entry.Key, entry.Value);
				// Progress is scaled to 10 steps: with 4 plugins, after the first StepsComplete is
				// (int)(0.25*10)=2, and after the last it is 10.
				float stepPercent = (float)(++index) / (float)Service.Get<GameConfig>().Plugins.Count;
				this.StepsComplete = (int)(stepPercent * this.TotalSteps);
			}
			
			this.Complete();
		}
	}
	
}
