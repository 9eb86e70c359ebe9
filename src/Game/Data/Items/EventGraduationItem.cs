/*
 * Event-specific graduation item, built entirely by the GraduationItem base constructor from one
 * catalog row.
 */
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items 
{
    public class EventGraduationItem : GraduationItem
    {
        public const string UID_PREFIX = "event_";

        public EventGraduationItem(Row json, Catalog jsonCatalog) : base(json, jsonCatalog) { }
    }
}
