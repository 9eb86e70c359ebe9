/*
 * Registers the table named "Chunk" and builds a ChunkItem from each loaded row and its catalog,
 * without any post-load step.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class ChunkTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Chunk"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new ChunkItem(row, catalog);
        }
    }
}
