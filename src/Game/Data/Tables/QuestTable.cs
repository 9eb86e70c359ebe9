/*
 * Loads "Quest" rows as QuestItem objects; Init first runs the base post-load step and then calls
 * Init on every loaded item, so each item finishes its own setup after the table's.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class QuestTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Quest"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new QuestItem(row, catalog);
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
