/*
 * Reads one catalog row into a movie definition whose only added field is its filename.
 */
namespace Princess.Game.Data.Items
{
    using Princess.Utils.MetaData;

    public class MovieItem : BaseItem
    {
        public MovieItem(Row row, Catalog catalog)
            : base(row, catalog)
        {
            this.Filename = row.TryGetString("filename");
        }

        public string Filename { get; private set; }
    }
}
