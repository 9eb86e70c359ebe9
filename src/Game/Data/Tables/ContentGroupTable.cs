/*
 * Loads "ContentGroup" rows as ContentGroupItem objects and initialises each one after the base
 * post-load step. The static queries fetch every ContentGroupItem from the GameData service and
 * filter them: unlocked or locked by the player's scalar stored under the item's Uid, event items
 * by IsActiveEventItem, and viewable items by visibility. Each query returns null when the
 * GameData service or its item list is unavailable, and otherwise a lazily evaluated sequence.
 */
using System.Collections.Generic;
using System.Linq;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Game.Player;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Tables
{
    public class ContentGroupTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "ContentGroup"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new ContentGroupItem(row, catalog);
        }

        // Perform any post-processing on the data table after it has been loaded but before it is merged with other mod tables.
        public override void Init()
        {
            base.Init();
            foreach (var entry in data)
            {
                entry.Value.Init();
            }
        }

        /// <summary>
        /// Get unlocked ContentGroup items
        /// </summary>
        public static IEnumerable<ContentGroupItem> GetUnlockedItems()
        {
            GameData gameData = Service.Get<GameData>();

            if (gameData == null)
            {
                return null;
            }
                        
            IEnumerable<ContentGroupItem> items = gameData.GetItemsByType<ContentGroupItem>();

            if (items == null)
            {
                return null;
            }

            // The filter runs only when the result is enumerated, so PlayerData is looked up at
            // that time, once per item; an unlocked group needs a scalar above zero and must not
            // be hidden.
            return items.Where((ContentGroupItem item) => { return Service.Get<PlayerData>().GetScalar(item.Uid) > 0 && !item.Hidden; });
        }

        /// <summary>
        /// Get locked ContentGroup items
        /// </summary>
        public static IEnumerable<ContentGroupItem> GetLockedItems()
        {
            GameData gameData = Service.Get<GameData>();

            if (gameData == null)
            {
                return null;
            }

            IEnumerable<ContentGroupItem> items = gameData.GetItemsByType<ContentGroupItem>();

            if (items == null)
            {
                return null;
            }

            // Locked means a scalar of exactly zero and not hidden, so a negative scalar or a
            // hidden group appears in neither this result nor the unlocked one.
            return items.Where((ContentGroupItem item) => { return Service.Get<PlayerData>().GetScalar(item.Uid) == 0 && !item.Hidden; });
        }

        /// <summary>
        /// Get a list of all Content Groups that as flagged as events. 
        /// </summary>
        public static IEnumerable<ContentGroupItem> GetEventItems()
        {
            GameData gameData = Service.Get<GameData>();

            if (gameData == null)
            {
                return null;
            }

            IEnumerable<ContentGroupItem> items = gameData.GetItemsByType<ContentGroupItem>();

            if (items == null)
            {
                return null;
            }

            // Hidden plays no part here; only IsActiveEventItem decides whether a group is
            // returned.
            return items.Where((ContentGroupItem item) => {
                return item.IsActiveEventItem;
            });
        }

        public static IEnumerable<ContentGroupItem> GetAllViewableItems()
        {
            GameData gameData = Service.Get<GameData>();

            if (gameData == null)
            {
                return null;
            }

            IEnumerable<ContentGroupItem> items = gameData.GetItemsByType<ContentGroupItem>();

            if (items == null)
            {
                return null;
            }

            return items.Where((ContentGroupItem item) => {
                // An active event item is shown even when Hidden is set: a hidden, inactive group
                // is excluded while a hidden, active one is included.
                return (!item.Hidden || item.IsActiveEventItem);
            });
        }
    }
}
