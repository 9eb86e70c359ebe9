/*
 * Table bound to the "EventPhase" sheet name that builds a WorldEventPhaseItem per row and calls
 * Init on each stored item after base.Init.
 */
using Boomlagoon.JSON;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
	public class WorldEventPhaseTable: BaseTable<BaseItem>
	{
		#region Properties
		public override string TableName
		{
			get {return "EventPhase"; }
		}
		#endregion
		
		#region Constructors
		public WorldEventPhaseTable()
			:base()
		{
		}
		#endregion
		
		#region Operations		
		public override BaseItem CreateItem(Row row, Catalog catalog)
		{
		    return new WorldEventPhaseItem(row, catalog);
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
