using System;
using System.Collections.Generic;
using System.Linq;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Princess.Game.UX.Elements
{
    /// <summary>
    /// UX Grid class. 
    /// Is a dynamic wrapper around the Unity GridLayoutGroup component.
    /// </summary>
    [AddComponentMenu("UX/Grid", 34)]
    [RequireComponent(typeof(GridLayoutGroup))]
    [RequireComponent(typeof(RectTransform))]
    public class UXGrid : UIBehaviour
    {
        /// <summary>
        /// Grid that clones a template element per item and tracks each clone with its tag and id.
        /// Layout is left to the GridLayoutGroup.
        /// </summary>
        public const int ORDER_LIMIT = 100000000;
        protected const string NAME_FORMAT = "_{0}";
        
        #region Callbacks
        /// <summary>
        /// Callback for when the user drags the grid.
        /// </summary>
        /// <value>The on drag finished.</value>
        public UXDragFinishedDelegate OnDragFinished
        {
            get;
            set;
        }

        /// <summary>
        /// Callback for when the user has been dragging the grid.
        /// </summary>
        /// <value>The on drag started.</value>
        public UXDragFinishedDelegate OnDragStarted
        {
            get;
            set;
        }
        
        /// <summary>
        /// Callback for when an item is centered in the grid display.
        /// </summary>
        /// <value>The on item centered.</value>
        public UXOnCenterItemDelegate OnItemCentered
        {
            get;
            set;
        }
        #endregion
        
        #region Vars
        /// <summary>
        /// Each grid item holds this utility struct value.
        /// </summary>
        protected struct ItemData
        {
            /// <summary>
            /// Tag used for sorting needs.
            /// </summary>
            /// <value>The tag.</value>
            public object tag;

            /// <summary>
            /// Gets the unique element id.
            /// </summary>
            /// <value>The element I.</value>
            public string elementId;
        }
        
        /// <summary>
        /// Reference to the UnityGridLayoutGroup
        /// </summary>
        private GridLayoutGroup UnityGrid;
         
        /// <summary>
        /// Reference to the UXFactory.
        /// </summary>
        protected UXFactory uxFactory;

        /// <summary>
        /// Reference to the template item used to generate new items. This template item remains inactive until cloned.
        /// </summary>
        protected GameObject templateItem;
        
        /// <summary>
        /// Stored item size.
        /// </summary>
        protected Vector3 itemSize;

        /// <summary>
        /// Added items dictionary.
        /// </summary>
        /// <value>The added items.</value>
        protected Dictionary<GameObject, ItemData> addedItems = new Dictionary<GameObject, ItemData>();

        #endregion
        
        #region Methods
        protected override void Awake()
        {
            if (UnityGrid == null)
            {
                UnityGrid = GetComponent<GridLayoutGroup>();
            }
        }
        
        /// <summary>
        /// Initialize the grid display.
        /// </summary>
        /// <param name="uxFactory">UX factory reference.</param>
        public void Init(UXFactory uxFactory)
        {
            this.uxFactory = uxFactory;
        }

        /// <summary>
        /// Controls the cell with over the UnityGridLayoutGroup
        /// </summary>
        /// <value>The width of the cell.</value>
        public float CellWidth
        {
            get
            {
                return UnityGrid == null ? 0 : UnityGrid.cellSize.x;
            }
            set
            {
                if (UnityGrid != null)
                {
                    Vector2 newCellSize = UnityGrid.cellSize;
                    newCellSize.Set(value, UnityGrid.cellSize.y);
                    UnityGrid.cellSize = newCellSize;
                }
            }
        }

        /// <summary>
        /// Controls the cell height over the UnityGridLayoutGroup
        /// </summary>
        /// <value>The height of the cell.</value>
        public float CellHeight
        {
            get
            {
                return UnityGrid == null ? 0 : UnityGrid.cellSize.y;
            }
            set
            {
                if (UnityGrid != null)
                {
                    Vector2 newCellSize = UnityGrid.cellSize;
                    newCellSize.Set(UnityGrid.cellSize.x, value);
                    UnityGrid.cellSize = newCellSize;
                }
            }
        }
        
        /// <summary>
        /// Controls the amount of items allowed in a single line.
        /// </summary>
        /// <value>The max items per line.</value>
        public int MaxItemsPerLine
        {
            get
            {
                if (UnityGrid == null)
                    return 0;
                else
                    return 1000;
            }
            set
            {
                if (UnityGrid != null)
                {
                }
            }
        }
        
        /// <summary>
        /// Scrolls to item by index.
        /// </summary>
        /// <param name="itemNumber">Item number.</param>
        public void ScrollToItem(int itemNumber)
        {
            float scrollAmount;

            var rectTransform = transform as RectTransform;
            
            // Vertical scroll stops where the last item reaches the view's bottom. For example, 10
            // items of 110 in a 440-high view allow at most 660.
            if (this.UnityGrid.startAxis == GridLayoutGroup.Axis.Vertical)
            {
                float spaceBetweenCells = UnityGrid.spacing.y;
                float scrollViewHeight = rectTransform.rect.height;

                float distancePerCell = CellHeight + spaceBetweenCells;
                float totalScrollableDistance = (this.addedItems.Count * distancePerCell) - scrollViewHeight;

                // itemNumber is treated as 1-based, so item 1 scrolls to 0.
                scrollAmount = (itemNumber - 1) * distancePerCell;

                if (scrollAmount > totalScrollableDistance)
                    scrollAmount = totalScrollableDistance;
                
                // A negative scroll is clamped to zero, the start of the grid.
                if (scrollAmount < 0)
                    scrollAmount = 0;
                this.transform.localPosition = new Vector3(this.transform.localPosition.x, scrollAmount , this.transform.localPosition.z);
            }

            if (this.UnityGrid.startAxis == GridLayoutGroup.Axis.Horizontal)
            {
                float spaceBetweenCells = UnityGrid.spacing.x;

                float distancePerCell = CellWidth + spaceBetweenCells;


                // The horizontal scroll has no clamp at the end and moves content toward negative x.
                scrollAmount = -(itemNumber - 1) * distancePerCell;
                
                if (scrollAmount > 0)
                    scrollAmount = 0;
                this.transform.localPosition = new Vector3(scrollAmount, this.transform.localPosition.y , this.transform.localPosition.z);
            }
        }

        /// <summary>
        /// Adds an item to the grid display.
        /// </summary>
        /// <param name="item">Item to add.</param>
        /// <param name="order">Ordering placement.</param>
        /// <param name="elementId">Element identifier to remove easier.</param>
        public virtual int AddItem(GameObject item, object tag, int order, string elementId = "")
        {
            int position = -1;

            // Dictionary.Add throws if the same GameObject is added twice.
            addedItems.Add(item, new ItemData()
                {
                    tag = tag,
                    elementId = elementId
                }
            );

            // SetParent keeps world position by default. The GridLayoutGroup places the item on
            // its next layout pass.
            item.transform.SetParent(transform);

            // This always returns -1, and order is not used.
            return position;
        }

        /// <summary>
        /// Sets the item to act as the template.
        /// </summary>
        /// <returns>The template item.</returns>
        /// <param name="templateItemName">Template item name.</param>
        public Vector3 SetTemplateItem(string templateItemName)
        {
            templateItem = uxFactory.GetElement(templateItemName);

            itemSize = UXUtils.CalculateElementSize(templateItem.GetComponent<RectTransform>());

            // The template is hidden so that only the clones show in the grid.
            templateItem.SetActive(false);
            
            return itemSize;
        }

        /// <summary>
        /// Clones the template item.
        /// </summary>
        /// <returns>The template item.</returns>
        /// <param name="itemUid">Item user id.</param> 
        public GameObject CloneTemplateItem(string itemUid)
        {
            if (templateItem == null)
            {
                Log.Error("Must SetTemplateItem() before cloning");
                return null;
            }

            var name = string.Format(NAME_FORMAT, templateItem.name);
            return CloneItem (itemUid, templateItem, name);
        }

        public GameObject CloneItem (string itemUid, GameObject itemToClone, string newName)
        {
            if (itemToClone == null)
            {
                Log.Error("Must send a valid item to clone");
                return null;
            }

            var newItem = uxFactory.CloneElement(
                itemToClone, itemUid,
                gameObject,
                newName, false
            );
            // The clone is detached right after creation. It joins the grid only when AddItem
            // parents it.
            newItem.transform.SetParent(null);

            return newItem;
        }

        /// <summary>
        /// Gets the sub element GameObject.
        /// </summary>
        /// <returns>The sub element.</returns>
        /// <param name="itemUid">Item user id.</param>
        /// <param name="name">Name.</param>
        public GameObject GetSubElement(string itemUid, string name)
        {
            var subName = UXUtils.FormatAppendedName(name, itemUid);
            return uxFactory.GetElement(subName);
        }

        /// <summary>
        /// Gets the sub element as T
        /// </summary>
        /// <returns>The sub element.</returns>
        /// <param name="itemUid">Item user id.</param>
        /// <param name="name">Name.</param>
        /// <typeparam name="T">Element class type.</typeparam>
        public T GetSubElement<T>(string itemUid, string name) where T : MonoBehaviour
        {
            var subName = UXUtils.FormatAppendedName(name, itemUid);
            return uxFactory.GetElement<T>(subName);
        }
        /// <summary>
        /// Removes the item from the gird display.
        /// </summary>
        /// <param name="item">Item.</param>
        public void RemoveItem(GameObject item)
        {
            // The item is destroyed with an empty id, while Clear passes each item's stored
            // elementId.
            addedItems.Remove(item);
            uxFactory.DestroyElement(item, string.Empty);
        }

        /// <summary>
        /// Gets the count of items the grid display currently contains.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get
            {
                return addedItems.Count;
            }
        }

        /// <summary>
        /// Clears the grid display.
        /// </summary>
        public void Clear()
        {
            foreach (var pair in addedItems)
            {
                // Items are destroyed while the dictionary is iterated. This is fine only if
                // DestroyElement does not change addedItems.
                uxFactory.DestroyElement(pair.Key, pair.Value.elementId);
            }
            addedItems.Clear();
        }

        /// <summary>
        /// Internal call for when the user finishes dragging the grid.
        /// </summary>
        public void InternalOnDragFinished()
        {
            if (OnDragFinished != null)
            {
                OnDragFinished(this);
            }
        }

        /// <summary>
        /// Internal call for when the user starts dragging the grid.
        /// </summary>
        public void InternalOnDragStarted()
        {
            if (OnDragStarted != null)
            {
                OnDragStarted(this);
            }
        }

        /// <summary>
        /// Checks whether the predicate holds for the tags of all grid items.
        /// </summary>
        /// <param name="predicate">Predicate.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public bool IsTrueForAllItems<T>(Func<T, bool> predicate)
        {
            foreach (var pair in addedItems)
            {
                // Each tag is cast to T, so a tag of another type throws InvalidCastException. An
                // empty grid returns true.
                if (!predicate((T)pair.Value.tag))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Iterates through all grid items with an action by type.
        /// </summary>
        /// <param name="action">Action.</param>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public void ForEachItem<T>(Action<T> action)
        {
            foreach (var pair in addedItems)
            {
                action((T)pair.Value.tag);
            }
        }

        /// <summary>
        /// Internal call for when an item in the grid is centered. Center vs, alignment.
        /// </summary>
        /// <param name="target">Target.</param>
        public void InternalOnCenter(GameObject target)
        {
            if (OnItemCentered == null)
            {
                return;
            }

            foreach (var dict in addedItems)
            {
                // This is a linear search on keys. Only the first match calls the callback.
                if (dict.Key == target)
                {
                    OnItemCentered(dict.Value.tag);
                    return;
                }
            }
        }
        #endregion
    }
}
