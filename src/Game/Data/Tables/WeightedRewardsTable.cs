/*
 * Table bound to the "WeightedRewards" sheet name that turns each row into a WeightedRewardItem
 * and, during Init, initializes every stored item after the base table's own setup.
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
    public class WeightedRewardsTable : BaseTable<BaseItem>
    {
		#region Properties
		public override string TableName
		{
			get {return "WeightedRewards"; }
		}
		#endregion
		
		#region Constructors
		public WeightedRewardsTable()
			:base()
		{
		}
		#endregion

		#region Operations
		public override BaseItem CreateItem(Row row, Catalog catalog)
		{
		    return new WeightedRewardItem(row, catalog);
		}
		
		/// <summary>
		/// base.Init runs first, then Init is called on each item in data, so items are initialized
		/// only after the base setup has run.
		/// </summary>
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
