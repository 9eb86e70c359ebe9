/*
 * Registers the table named "Character" and turns each loaded row, with its catalog, into a
 * CharacterItem; it adds no post-load step of its own.
 */
using Fabric.Core.Utils;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class CharacterTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Character"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new CharacterItem(row, catalog);
        }
    }
}
