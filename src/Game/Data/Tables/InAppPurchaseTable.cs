using Princess.Game.Data.Items;
using Princess.Utils.MetaData;
using System.Collections.Generic;

namespace Princess.Game.Data.Tables
{
    /// <summary>
    /// Table of in-app purchases, indexed a second time by store product id.
    /// </summary>
    public class InAppPurchaseTable : BaseTable<BaseItem>
    {
        private Dictionary<string, InAppPurchaseItem> productIdUidMapping = new Dictionary<string, InAppPurchaseItem>();

        // Table name
        public override string TableName
        {
            get { return "InAppPurchase"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new InAppPurchaseItem(row, catalog);
        }

        // Perform any post-processing on the data table after it has been loaded but before it is merged with other mod tables.
        public override void Init()
        {
            // With no rows the mapping stays empty and no item Init runs.
            if (data.Count <= 0)
            {
                return;
            }

            foreach (var entry in data.Values)
            {
                InAppPurchaseItem item = entry as InAppPurchaseItem;
                // Each ProductID must be unique; Add throws on a duplicate, and the item after it
                // is left uninitialised.
                productIdUidMapping.Add(item.ProductID, item);
                item.Init();
            }
        }

        public bool TryGetItemWithProductId(string productId, out InAppPurchaseItem item)
        {
            return productIdUidMapping.TryGetValue(productId, out item);
        }

    }
}
