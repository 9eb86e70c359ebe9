/*
 * Registers the table named "PlayerScalar" and builds a PlayerScalarItem from each loaded row and
 * its catalog, without post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class PlayerScalarTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "PlayerScalar"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new PlayerScalarItem(row, catalog);
        }
    }
}
