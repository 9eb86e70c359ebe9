/*
 * Describes a scheduled local notification read from a data row: a type, offset time, priority,
 * and title and message keys that are localized whenever they are read. An unrecognized type
 * column becomes LocalNotificationType.Invalid and logs a warning.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class LocalNotificationItem : BaseItem
    {
        private string titleKey;
        private string messageKey;

        public LocalNotificationItem (Row row, Catalog catalog) : base (row, catalog)
        {
            // A missing or unknown type falls back to Invalid instead of failing, and the raw
            // column value is logged below.
            this.Type = row.TryGetEnum<LocalNotificationType>("type", LocalNotificationType.Invalid);
            if(Type == LocalNotificationType.Invalid)
            {
                Log.Warning("unknown LocalNotification.type from the CMS data: " + row.TryGetString("type"));
            }
            this.Title = row.TryGetString("title");
            this.Message = row.TryGetString("message");
            this.OffsetTime = row.TryGetInt("offsetTime");
            this.Priority = row.TryGetInt("priority");
        }

        public LocalNotificationType Type { get; private set; }
        public int OffsetTime { get; private set; }
        public int Priority { get; private set; }

        /// <summary>
        /// Both setters store string keys; the getters return the localized text through StringData
        /// on every read.
        /// </summary>
        public string Title { get { return Service.Get<StringData>().GetString(titleKey); } private set { titleKey = value; } }
        public string Message { get { return Service.Get<StringData>().GetString(messageKey); } private set { messageKey = value; } }
    }
}
