/*
 * Task table that builds a TaskItem per row, initializes every item, and once a world event has
 * loaded indexes tasks by each reward uid that GameData reports as a generator resource.
 */
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Utils.Json;
using Princess.Utils.MetaData;
using Princess.Utils.Diagnostics;
using Princess.Game.Data.Items;
using Princess.Game;
using Princess.Game.Events;
using Princess.Game.World;
using Princess.Game.Player;
using Princess.Game.Player.Quests;
using Princess.Game.Room;
using Princess.Game.Tags;
using Princess.Game.UI;

namespace Princess.Game.Data.Tables
{
	public class TaskTable : BaseTable<BaseItem>
	{
		#region Properties
		public override string TableName
		{
			get {return "Task"; }
		}
		#endregion
		
		#region Constructors
		public TaskTable()
			:base()
		{
		}
		#endregion

		#region Operations
		public override BaseItem CreateItem(Row row, Catalog catalog)
		{
		    return new TaskItem(row, catalog);
		}
		
		/// <summary>
		/// Items are initialized after base.Init; the WORLD_EVENT_LOADED handler id is kept in
		/// eventStartedListener so BuildResourceGenerators can unsubscribe itself.
		/// </summary>
		public override void Init ()
		{
			base.Init();
			foreach(var kvp in data)
			{
				kvp.Value.Init();
			}
			
			GameEvents events = Service.Get<GameEvents>();
			if(events != null)
			{
				eventStartedListener = 
					events.AddEventHandler(GameEventType.WORLD_EVENT_LOADED, (args) => BuildResourceGenerators());
			}
		}
		
		
		/// <summary>
		/// Unsubscribes first so later WORLD_EVENT_LOADED events do not rebuild. Each reward string
		/// is parsed for its uid, and a task is added once for every generator reward it carries.
		/// </summary>
		public override void BuildResourceGenerators()
		{
			GameEvents events = Service.Get<GameEvents>();
			if(events != null)
			{
				events.RemoveEventHandler(GameEventType.WORLD_EVENT_LOADED, eventStartedListener);
			}
			
			// Look through all the tasks we have and create a list of any that are resource generators
			foreach(var kvp in data)
			{
				TaskItem item = kvp.Value as TaskItem;
				foreach(var reward in item.Rewards)
				{
					int amount;
					string uid;
					GameData.ScalarOperation operatorType;
					GameData.ParseReward(reward, out amount, out uid, out operatorType);
					if(Service.Get<GameData>().IsGeneratorResource(uid))
					{
						resourceGenerators.Add(uid, item);
					}
				}
			}
		}
		#endregion
	}
}
