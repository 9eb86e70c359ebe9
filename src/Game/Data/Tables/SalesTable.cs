/*
 * Loads "Sales" rows as SaleItem objects; Init first runs the base post-load step and then calls
 * Init on every loaded item, so each item completes its own setup after the table's.
 */
using Fabric.Core.Utils;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class SalesTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Sales"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new SaleItem(row, catalog);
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
