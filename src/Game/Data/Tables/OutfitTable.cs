/*
 * Loads "Outfit" rows as OutfitItem objects; Init first runs the base post-load step and then
 * calls Init on every loaded item, so each item finishes its own setup after the table's.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class OutfitTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Outfit"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new OutfitItem(row, catalog);
        }

        public override void Init()
        {
            base.Init();
            foreach (var entry in data)
            {
                entry.Value.Init();
            }
        }
    }
}
