/*
 * Registers the table named "QuestChain" and builds a QuestChainItem from each loaded row and its
 * catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
    public class QuestChainTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "QuestChain"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new QuestChainItem(row, catalog);
        }
    }
}
