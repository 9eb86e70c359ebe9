/*
 * Builds a location definition from one catalog row, reading its preview, table-of-contents button
 * and inventory cap after the base fields. The nested Instance only holds a reference back to that
 * shared definition.
 */
namespace Princess.Game.Data.Items
{
    using Princess.Utils.MetaData;

#pragma warning disable SA1649 // File name should match first type name
    public class LocationItem : BaseItem
    {
        public LocationItem(Row json, Catalog jsonCatalog)
            : base(json, jsonCatalog)
        {
            this.preview = json.TryGetString("preview");
            this.tableOfContentsButton = json.TryGetInt("tableOfContentsButton");
            this.inventoryCap = json.TryGetInt("inventoryCap");
        }

        //// Contains details on a single 'instance' of a location
        public class Instance
        {
            public LocationItem item;

            public Instance(LocationItem item)
            {
                this.item = item;
            }
        }

        public string preview { get; protected set; }

        public int tableOfContentsButton { get; protected set; }

        /// <summary>
        /// Virtual, so a subclass can return its own cap instead of the value read from the row.
        /// </summary>
        public virtual int inventoryCap { get; protected set; }
    }
#pragma warning restore SA1649 // File name should match first type name
}
