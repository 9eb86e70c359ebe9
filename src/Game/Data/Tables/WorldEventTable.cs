/*
 * Table bound to the "Event" sheet name that builds a WorldEventItem per row and calls Init on
 * every stored item once base.Init has run.
 */
using Boomlagoon.JSON;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
	public class WorldEventTable: BaseTable<BaseItem>
	{
		#region Properties
		public override string TableName
		{
			get {return "Event"; }
		}
		#endregion
		
		#region Constructors
		public WorldEventTable()
			:base()
		{
		}
		#endregion
		
		#region Operations		
		public override BaseItem CreateItem(Row row, Catalog catalog)
		{
		    return new WorldEventItem(row, catalog);
		}
		
		public override void Init ()
		{
			base.Init();
			foreach(var kvp in data)
			{
				kvp.Value.Init();
			}
		}
		#endregion
	}
}
