/*
 * Reads the character XP value that ends a graduation level from the catalog column charEndXp and
 * exposes it as EndXp.
 */
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class CharacterLevelGraduationItem : BaseItem
    {
        public CharacterLevelGraduationItem(Princess.Utils.MetaData.Row json, Princess.Utils.MetaData.Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            EndXp = json.TryGetInt("charEndXp");
        }
		
        public int EndXp
        {
            get; private set;
        }
    }
}
