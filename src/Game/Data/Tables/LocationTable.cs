/*
 * Registers the table named "Location" and builds a LocationItem from each loaded row and its
 * catalog, with no extra post-load step.
 */
using Fabric.Core.Utils;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class LocationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Location"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new LocationItem(row, catalog);
        }
    }
}
