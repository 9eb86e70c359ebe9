/*
 * Registers the table named "EventGraduation" and builds an EventGraduationItem from each loaded
 * row and its catalog, with no post-load step.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;


namespace Princess.Game.Data.Tables
{
    public class EventGraduationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "EventGraduation"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new EventGraduationItem(row, catalog);
        }
    }
}
