/*
 * Registers the table named "Localization" and builds a LocalizationItem from each loaded row and
 * its catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class LocalizationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Localization"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new LocalizationItem(row, catalog);
        }
    }
}
