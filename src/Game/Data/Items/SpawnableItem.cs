/*
 * Wraps an EntityItem read from a metadata row and adds no fields; its Instance only holds the
 * SpawnableItem it was made from.
 */
namespace Princess.Game.Data.Items 
{
    public class SpawnableItem : EntityItem 
    {

        public SpawnableItem(Utils.MetaData.Row row, Utils.MetaData.Catalog catalog) : base(row, catalog) 
        {
        }
        
        public class Instance 
        {
            public Instance(SpawnableItem item) 
            {
                Item = item;
            }

            public SpawnableItem Item { get; private set; }
        }
    }
}
