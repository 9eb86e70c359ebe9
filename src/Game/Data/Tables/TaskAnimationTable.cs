/*
 * Table bound to the "TaskAnimation" sheet name whose only behaviour of its own is turning each
 * row into a TaskAnimationItem.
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
    public class TaskAnimationTable : BaseTable<BaseItem>
    {
		#region Properties
		public override string TableName
		{
			get {return "TaskAnimation"; }
		}
		#endregion
		
		#region Constructors
		public TaskAnimationTable()
			:base()
		{
		}
		#endregion
		
		#region Operations		
		/// <summary>
		/// Each row becomes a TaskAnimationItem, with the row and catalog passed straight to its
		/// constructor.
		/// </summary>
		public override BaseItem CreateItem(Row row, Catalog catalog)
		{
		    return new TaskAnimationItem(row, catalog);
		}
		#endregion
    }
}
