/*
 * Market collection of IMarketItem entries, identified by the "@MARKET" tag, with all other
 * behaviour inherited from TaggedItemCollection.
 */
using Boomlagoon.JSON;
using Princess.Game.World.EntityModules;
using Princess.Game.World.EntityStates;
using Princess.Game.Data.Items;


namespace Princess.Game.Module.Market
{
	public class MarketData : TaggedItemCollection<IMarketItem>
	{
		// MARKET
		public MarketData ()
		{
		}
		
		public override string Tag 
		{
			get {return "@MARKET"; }
		}
	}

}
