/*
 * Registers the table named "LocalNotifications" and builds a LocalNotificationItem from each
 * loaded row and its catalog, with no post-load step.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;
using Fabric.Core;

namespace Princess.Game.Data.Tables
{
    public class LocalNotificationTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "LocalNotifications"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new LocalNotificationItem(row, catalog);
        }
    }
}
