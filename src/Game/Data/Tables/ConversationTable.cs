using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    /// <summary>
    /// Table of conversations; each item's own Init runs after base.Init(), before the table is
    /// merged with mod tables.
    /// </summary>
    public class ConversationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Conversation"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new ConversationItem(row, catalog);
        }

        // Perform any post-processing on the data table after it has been loaded but before it is merged with other mod tables.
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
