/*
 * A subtitle entry for a movie: the constructor reads the movie UID, a text key and start and end
 * times from the row.
 */
namespace Princess.Game.Data.Items {
    public class SubtitleItem : BaseItem {

        private string text;

        public SubtitleItem(Utils.MetaData.Row row, Utils.MetaData.Catalog catalog) : base(row, catalog) {
            MovieUid = row.TryGetString("movie");
            Text = row.TryGetString("text");
            // The start and end times are read as integers and stored as floats.
            StartTime = row.TryGetInt("startTime");
            EndTime = row.TryGetInt("endTime");
        }

        public string MovieUid { get; private set; }
        public string Text  { 
            get {
                // The stored value is a localisation key, resolved through StringData on every
                // read.
                return Utils.Service.Get<StringData>().GetString(text);
            }
            private set {
                text = value;
            }
        }
        public float StartTime { get; private set; }
        public float EndTime { get; private set; }
    }
}
