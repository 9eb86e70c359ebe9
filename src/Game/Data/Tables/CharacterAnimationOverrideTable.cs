/*
 * Binds the "CharacterAnimationOverride" sheet to BaseTable, creating a
 * CharacterAnimationOverrideItem for each row and storing it as a plain BaseItem.
 */
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Utils.MetaData;
using Debug=UnityEngine.Debug;

namespace Princess.Game.Data.Tables
{
    public class CharacterAnimationOverrideTable : BaseTable<BaseItem>
    {
        public CharacterAnimationOverrideTable() 
        {
        }

        public override string TableName
        {
            // ParseJson fetches the sheet by this exact name, so a mismatch takes the
            // missing-table error path.
            get { return "CharacterAnimationOverride"; }
        }

        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new CharacterAnimationOverrideItem(row, catalog);
        }
    }
}
