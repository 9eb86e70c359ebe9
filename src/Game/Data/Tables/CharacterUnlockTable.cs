/*
 * Loads "CharacterUnlock" rows as CharacterUnlockItem objects, runs the base post-load step and
 * then each item's own Init, and offers a lookup from a character uid to its unlock entry.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class CharacterUnlockTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "CharacterUnlock"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new CharacterUnlockItem(row, catalog);
        }

        public override void Init()
        {
            base.Init();
            foreach (var entry in data)
            {
                entry.Value.Init();
            }
        }

        /// <summary>
        /// Scans every entry in turn and casts it to CharacterUnlockItem; returns the first whose
        /// CharacterUid equals the argument by ordinal string comparison, in the table's iteration
        /// order, or null when none match.
        /// </summary>
        public CharacterUnlockItem GetItemForCharacter(string characterUid)
        {
            foreach (var entry in data)
            {
                var item = (CharacterUnlockItem)entry.Value;
                if (item.CharacterUid == characterUid)
                {
                    return item;
                }
            }
            //No records.
            return null;
        }
    }
}
