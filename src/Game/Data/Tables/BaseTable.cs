/*
 * Provides a generic base for catalog-backed item tables keyed by uid. ParseJson reads the sheet
 * named by the subclass's TableName, builds one item per row through CreateItem, stores it under
 * the row key and passes it to an optional callback. The lookup methods either report a miss or
 * throw InvalidUidException. The filters by tag, event or subtype are lazy iterators over the
 * stored items. resourceGenerators is filled only by subclasses that override
 * BuildResourceGenerators.
 */
using System.Collections.Generic;
using Princess.Game.Data.Items;
using Princess.Utils;
using Princess.Utils.MetaData;
using Princess.Utils.Diagnostics;
using Princess.Game.UX.Screens;
using Princess.Game.UX;

namespace Princess.Game.Data.Tables
{
    public abstract class BaseTable<T> where T : BaseItem
    {
        protected int eventStartedListener;

        public abstract string TableName { get; }
        public abstract T CreateItem(Row row, Catalog catalog);

        protected Dictionary<string, T> data = new Dictionary<string, T>();
        protected MultiValueDictionary<string, T> resourceGenerators = new MultiValueDictionary<string, T>();

        public BaseTable()
        {
        }

        public bool TryGetItem(string uid, out BaseItem item)
        {
            item = null;

            T t;
            // On a miss the method returns false with item left null, unlike GetItem, which
            // throws.
            if (!data.TryGetValue(uid, out t))
            {
                return false;
            }

            item = t;
            return true;
        }

        public bool Contains(string uid)
        {
            return data.ContainsKey(uid);
        }

        public BaseItem GetItem(string uid)
        {
            T t;
            if (!data.TryGetValue(uid, out t))
            {
                throw new InvalidUidException(uid);
            }

            return t;
        }

       /// <summary>
       /// The filter runs lazily as the caller enumerates, so changing data mid-enumeration makes
       /// the Dictionary iterator throw InvalidOperationException.
       /// </summary>
       public IEnumerable<T> GetItemsByTag(string tag)
        {
            foreach (var pair in data)
            {
                if (pair.Value.HasTag(tag))
                {
                    yield return pair.Value;
                }
            }
        }

        public IEnumerable<T> GetItemsByEvent(string eventUid)
        {
            foreach (var pair in data)
            {
                // Items that are not GameItem have no event uid and are never returned.
                if (pair.Value is GameItem && (pair.Value as GameItem).EventUid == eventUid)
                {
                    yield return pair.Value;
                }
            }
        }

        public IEnumerable<TItem> GetItemsOfTypeByEvent<TItem>(string eventUid) where TItem : T
        {
            foreach (var pair in data)
            {
                var item = pair.Value as TItem;
                if (item != null && pair.Value is GameItem && (pair.Value as GameItem).EventUid == eventUid)
                {
                    yield return item;
                }
            }
        }

        public IEnumerable<TItem> GetAllItems<TItem>() where TItem : T
        {
            foreach (var pair in data)
            {
                var item = pair.Value as TItem;
                if (item != null)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Matches are appended to the caller's list, which is not cleared first.
        /// </summary>
        public void GetAllItems<TItem>(IList<TItem> allItems) where TItem : T
        {
            foreach (var pair in data)
            {
                var item = pair.Value as TItem;
                if (item != null)
                {
                    allItems.Add(item);
                }
            }
        }

        public void ParseJson(Catalog jsonCatalog, System.Action<BaseItem> itemCallback)
        {
            try
            {
                var sheet = jsonCatalog.GetSheet(TableName);
                var sheetData = sheet.GetAllRows();

                foreach (var pair in sheetData)
                {
                    var itemId = pair.Key;
                    var item = CreateItem(pair.Value, jsonCatalog);
                    // Dictionary.Add throws on a duplicate uid, so parsing the same sheet twice
                    // into one table fails, and the exception is not caught here.
                    data.Add(itemId, item);
                    if (itemCallback != null)
                    {
                        itemCallback(item);
                    }
                }
            }
            catch (SheetNotFoundException ex)
            {
                // A missing sheet in play mode shows a generic error screen and rethrows. Outside
                // play mode it is swallowed and the table stays empty.
                if (UnityEngine.Application.isPlaying)
                {
                    var errorScreen = new ErrorScreen("su_str_error_generic_title", "su_str_error_generic_message", true, 0, $"Missing Table {TableName}", null);
                    errorScreen.Load();
                    throw ex;
                }
            }
        }

        public virtual void Init()
        {

        }

        public bool TryGetValue(string uid, out T value)
        {
            return data.TryGetValue(uid, out value);
        }

        public bool IsItemTagged(string uid, string tag)
        {
            T value;
            if (!data.TryGetValue(uid, out value))
            {
                return false;
            }
            return value.HasTag(tag);
        }

        public virtual void BuildResourceGenerators()
        {
        }

        public IEnumerable<T> GetResourceGenerators(string resourceUid)
        {
            HashSet<T> generators = null;
            // The TryGetValue result is ignored and generators starts as null, so callers should
            // be ready for null when no generators were built for the uid.
            resourceGenerators.TryGetValue(resourceUid, out generators);
            return generators;
        }
    }
}
