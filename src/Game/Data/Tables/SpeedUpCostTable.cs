/*
 * Loads "SpeedUpCost" rows as SpeedUpCostItem objects and finds the cost string for a remaining
 * time by scanning every such item from GameData in ascending TimeRemaining order.
 */
using System.Collections.Generic;
using System.Linq;
using Princess.Utils;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class SpeedUpCostTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "SpeedUpCost"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new SpeedUpCostItem(row, catalog);
        }

        public static string GetSpeedUpCost(int timeRemaining)
        {
            // Zero or negative time returns an empty string without reading the table.
            if (timeRemaining <= 0)
            {
                return string.Empty;
            }

            string maxCost = string.Empty;

            var gameDataItems = Service.Get<GameData>().GetItemsByType<SpeedUpCostItem>();

            List<SpeedUpCostItem> list = gameDataItems.ToList();
            // Sorting ascending puts rows with negative time first, so the fallback cost is stored
            // before any threshold is tested, and the first threshold not below timeRemaining
            // wins. With rows -1:"c", 60:"a" and 300:"b", a time of 100 gives "b", 30 gives "a"
            // and 500 gives "c"; with no negative row, 500 gives an empty string.
            list.Sort((SpeedUpCostItem item1, SpeedUpCostItem item2) => {
                return item1.TimeRemaining.CompareTo(item2.TimeRemaining);
            });

            foreach(SpeedUpCostItem item in list)
            {
                if (item.TimeRemaining < 0)
                {
                    maxCost = item.Cost; //Store the most expensive (last) item in case our time is outside the scope of this table.
                    continue;
                }

                if (timeRemaining <= item.TimeRemaining)
                {
                    return item.Cost;
                }
            }

            return maxCost;
        }
    }
}
