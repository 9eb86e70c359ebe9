/*
 * Registers the table named "Spawnable" and builds a SpawnableItem from each loaded row and its
 * catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class SpawnableTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Spawnable"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new SpawnableItem(row, catalog);
        }
    }
}
