/*
 * Holds the animation names a character uses around a task, read as plain strings from a catalog
 * row: going in, looping, coming out, walking and swapping outfits. Nothing is looked up or
 * checked here.
 */
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class CharacterTaskAnimationItem : BaseItem
    {
        public CharacterTaskAnimationItem(Row row, Catalog catalog) : base(row, catalog)
        {
            this.In = row.TryGetString("in");
            this.Loop = row.TryGetString("loop");
            this.Out = row.TryGetString("out");
            this.Walk = row.TryGetString("walk");
            this.OutfitSwap = row.TryGetString("outfitSwap");
        }

        public string In { get; private set; }
        public string Loop { get; private set; }
        public string Out { get; private set; }
        public string Walk { get; private set; }
        public string OutfitSwap { get; private set; }
    }
}
