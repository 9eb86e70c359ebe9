/*
 * Registers the table named "CharacterTaskAnimation" and builds a CharacterTaskAnimationItem from
 * each loaded row and its catalog, with no extra post-load processing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class CharacterTaskAnimationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "CharacterTaskAnimation"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new CharacterTaskAnimationItem(row, catalog);
        }
    }
}
