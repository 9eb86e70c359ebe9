/*
 * Loads startup design data from a Resources text asset into GameData, creating and registering
 * GameData if none is registered yet. Afterwards it localizes startup strings when a StringData
 * service exists. Progress counts two steps: one after the asset loads and the rest on completion.
 * A missing asset fails the task before either step.
 */
using Princess.Utils;
using Princess.Utils.Startup;
using Princess.Game.Data;
using UnityEngine;

namespace Princess.Game.Startup.Tasks
{
	
	public class StartupDataTask : StartupTask
	{
		public StartupDataTask() : base()
		{
		}
		
		public override int TotalSteps
		{
			get
			{
				return 2;
			}
		}
		
		public override void Start ()
		{
			TextAsset startupDataAsset = Resources.Load<TextAsset>("Design/Data/startup");
			if (startupDataAsset == null)
			{
				this.Failed("Error: unable to load '{0}' asset", "Design/Data/startup");
				return;
			}
			this.StepsComplete++;	
			
			this.LoadGameData(startupDataAsset.text);
			Resources.UnloadAsset(startupDataAsset);
			this.Complete();
		}
		
		private void LoadGameData(string json)
		{
			GameData gameData;
			if (!Service.IsSet<GameData>())
			{
				gameData = Service.Set(new GameData());
			}
			else
			{
				gameData = Service.Get<GameData>();
			}
			gameData.Load(json);
			StringData stringData = Service.Get<StringData>();
			if (stringData != null)
			{
				stringData.LocalizeStartupStrings();
			}
		}
	}
}
