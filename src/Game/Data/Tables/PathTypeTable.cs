/*
 * Registers the table named "PathType" and builds a PathTypeItem from each loaded row and its
 * catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class PathTypeTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "PathType"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new PathTypeItem(row, catalog);
        }
    }
}
