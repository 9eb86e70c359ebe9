/*
 * Reads a conversation character's name key and texture name from its data row; ConversationItem
 * looks characters up by uid during its Init.
 */
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class ConversationCharacterItem : BaseItem
    {
        public ConversationCharacterItem(Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            Name = json.TryGetString("name");
            Texture = json.TryGetString("texture");
        }

        public string Name { get; private set; }

        public string Texture { get; private set; }
    }
}
