/*
 * Registers the table named "Resource" and builds a ResourceItem from each loaded row and its
 * catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class ResourceTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Resource"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new ResourceItem(row, catalog);
        }
    }
}
