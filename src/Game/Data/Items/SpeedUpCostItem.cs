/*
 * A catalog row that pairs a remaining-time value with a cost string, both read once in the
 * constructor from timeRemaining and cost.
 */
using Princess.Game;

namespace Princess.Game.Data.Items 
{
    public class SpeedUpCostItem : BaseItem 
    {
        public SpeedUpCostItem(Utils.MetaData.Row json, Utils.MetaData.Catalog jsonCatalog) : base(json, jsonCatalog) { 
            TimeRemaining = json.TryGetInt("timeRemaining");
            Cost = json.TryGetString("cost");
        }

        public int TimeRemaining { get; private set; }
        public string Cost { get; private set; }
    }
}
