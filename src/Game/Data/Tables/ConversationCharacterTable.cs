/*
 * Registers the table named "ConversationCharacter" and builds a ConversationCharacterItem from
 * each loaded row and its catalog, with no extra post-load step.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class ConversationCharacterTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "ConversationCharacter"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new ConversationCharacterItem(row, catalog);
        }
    }
}
