/*
 * Registers the table named "DailyQuestObjective" and builds a DailyObjectiveItem from each loaded
 * row and its catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
    public class DailyObjectiveTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "DailyQuestObjective"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new DailyObjectiveItem(row, catalog);
        }
    }
}
