/*
 * Unity component that owns the list of container entries and the pool of cloned template objects
 * they display through. An ItemLayout decides which entries are active and where they sit. Init
 * must run with a UXFactory before any cloning or sub-element lookup, because it prepares the
 * template pool and every lookup goes through the factory. Entries call CloneItem and
 * ReleaseItemTemplate from their Load and Unload, and the container calls each entry's Destroy on
 * RemoveItem and Clear. visibleItems is the list the layout fills as ActiveItems, so both sides
 * share one set of active entries.
 */
using System.Collections.Generic;
using Princess.Game.Data;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using Princess.Game.UX.Elements.Container.Layout;

namespace Princess.Game.UX.Elements.Container
{
    [AddComponentMenu("UX/Container/ItemContainer", 34)]
    [RequireComponent(typeof(RectTransform))]
    public class ItemContainer : UIBehaviour, IItemContainer
    {
        public const int ORDER_LIMIT = 100000000;

        protected const string NAME_FORMAT = "grid_item_{0}";

        /// <summary>
        /// Optional. Without it, positions are zero, and fitting, scrolling and per-frame updates
        /// do nothing.
        /// </summary>
        public ItemLayout Layout;
        
        /// <summary>
        /// Pool of clones of templateItem, created by SetTemplateItem; it stays null when there is
        /// no template.
        /// </summary>
        protected GameObjectManager templates;

        /// <summary>    
        /// Template item to use for cloning.</summary>
        public GameObject templateItem;

        protected UXFactory uxFactory;

        /// <summary>
        /// Set only by SetTemplateItem: the template's measured size, or Vector3.one when there is
        /// no template.
        /// </summary>
        protected Vector3 itemSize;
        protected List<IContainerItem> items = new List<IContainerItem>();
        /// <summary>
        /// Refilled by ItemLayout.UpdateVisiblity from items, keeping only entries whose ShouldShow
        /// is true.
        /// </summary>
        protected List<IContainerItem> visibleItems = new List<IContainerItem>();

        List<IContainerItem> IItemContainer.Items { get { return this.items; } }
        public List<IContainerItem> ActiveItems { get { return this.visibleItems; } }
        int IItemContainer.ActiveItemCount { get { return this.visibleItems != null ? this.visibleItems.Count : 0; } }
        int IItemContainer.ItemCount { get { return this.items != null ? this.items.Count : 0; } }
        RectTransform IItemContainer.Rect { get { return this.GetComponent<RectTransform>(); } }

        /// <summary>
        /// Links the layout back to this container, so a Layout assigned in the editor does not
        /// need its Container set by hand.
        /// </summary>
        public void Start()
        {
            if(this.Layout != null && this.Layout.Container != this)
            {
                this.Layout.Container = this;
            }
        }

        private int VisibleItemCount
        {
            get
            {
                return this.visibleItems != null ? this.visibleItems.Count : 0;
            }
        }
        
        /// <summary>
        /// Must be called before CloneItem, RemoveItem or any GetSubElement call, since they all
        /// use uxFactory.
        /// </summary>
        public void Init(UXFactory uxFactory)
        {
            this.uxFactory = uxFactory;
            this.SetTemplateItem();
        }

        /// <summary>
        /// Entries are destroyed first so they release their clones, then the pool destroys every
        /// object it made.
        /// </summary>
        protected override void OnDestroy()
        {
            this.Clear();
            if (this.templates != null)
            {
                this.templates.DestroyAll();
            }
        }

        /// <summary>
        /// Update runs straight after the scroll, so items in the new window are loaded now rather
        /// than on the next frame.
        /// </summary>
        public void Scroll(int index)
        {
            if (this.Layout != null)
            {
                this.Layout.ScrollTo(index);
                this.Update();
            }
        }

        public Vector2 GetItemPosition(int index)
        {
            if(this.Layout == null)
            {
                return Vector2.zero;
            }

            return this.Layout.GetPosition(index);
        }

        /// <summary>
        /// The lists are recreated here because RemoveItem sets items to null once it becomes
        /// empty.
        /// </summary>
        public virtual int AddItem(IContainerItem item, bool fitContents = true)
        {
            int index = -1;

            if (this.items == null)
            {
                this.items = new List<IContainerItem>();
            }
            if (this.visibleItems == null)
            {
                this.visibleItems = new List<IContainerItem>();
            }

            this.items.Add(item);

            if (item.UXGameObject != null)
            {
                // own it in the hierarchy
                item.UXGameObject.transform.SetParent(this.transform);
            }

            // Passing false lets a caller add many items and then call FitContents once.
            if (fitContents)
            {
                // update the grid shape
                this.FitContents(true);
            }

            return index;
        }

        /// <summary>
        /// The item's object is removed from the factory, the item is unloaded if loaded, and the
        /// layout is refitted without sorting.
        /// </summary>
        public void RemoveItem(IContainerItem item)
        {
            // remove the item
            this.uxFactory.RemoveElement(item.UXGameObject, true, string.Empty);

            item.Destroy();

            if (this.items != null)
            {
                this.items.Remove(item);

                if (this.items.Count == 0)
                {
                    // A null list counts as empty: layouts and Count check for null, and AddItem
                    // creates the list again.
                    this.items = null;
                }
            }

            // update the grid shape
            this.FitContents(false);
        }

        /// <summary>
        /// Forwards to the layout, which rebuilds the active list and resizes this RectTransform.
        /// </summary>
        public void FitContents(bool sort = true)
        {
            if(this.Layout != null)
            {
                this.Layout.FitContents(sort);
            }
        }

        /// <summary>
        /// Unity calls this every frame, so the layout's load and unload window follows scrolling
        /// continuously.
        /// </summary>
        protected void Update()
        {
            if(this.Layout != null)
            {
                this.Layout.Update();
            }
        }

        /// <summary>
        /// With no template, no pool is made, and every later CloneItem logs an error and clones
        /// nothing.
        /// </summary>
        public Vector3 SetTemplateItem()
        {
            if (this.templateItem == null)
            {
                this.itemSize = Vector3.one;
                return this.itemSize;
            }

            this.templates = new GameObjectManager(this.gameObject, this.templateItem);
            this.templates.WorldPositionStays = false;
            this.templates.CreateActiveState = false;
            this.templates.MaxFreeCount = 4;

            this.itemSize = UXUtils.CalculateElementSize(this.templateItem.GetComponent<RectTransform>());
            // The template itself is hidden so only its clones appear in the container.
            this.templateItem.SetActive(false);

            return this.itemSize;
        }

        /// <summary>
        /// The clone is named from the template's name with item.Name appended.
        /// </summary>
        public void CloneItem(IContainerItem item)
        {
            if (this.templateItem == null)
            {
                Log.Error("Must SetTemplateItem() before cloning");
                return;
            }
            string itemName = UXUtils.FormatAppendedName(this.templateItem.name, item.Name);
            this.CloneItem(item, itemName);
        }

        public void CloneItem(IContainerItem item, string newName)
        {
            if (this.templates == null || this.templates.Prefab == null)
            {
                Log.Error("Must send a valid item to clone");
                return;
            }

            // The pool is keyed by the item's hash code, and ReleaseItemTemplate releases with the
            // same key. A null result leaves UXGameObject unset, and Load then logs an error.
            GameObject newItem = this.templates.Create(item.GetHashCode());
            if (newItem == null)
            {
                return;
            }
            newItem.name = newName;

            this.uxFactory.AddClonedElement(newItem, this.templates.Prefab, item.Name, this.gameObject, newName, false, false);

            item.UXGameObject = newItem;
        }

        /// <summary>
        /// UXGameObject is cleared only when a pool exists; ContainerItem.Unload clears its own
        /// reference either way.
        /// </summary>
        public void ReleaseItemTemplate(IContainerItem item)
        {
            this.uxFactory.RemoveElement(item.UXGameObject, false, item.Name);
            
            if (this.templates != null)
            {
                this.templates.Release(item.GetHashCode());
                item.UXGameObject = null;
            }
        }

        // Sub Element Helpers
        public GameObject GetSubElement(string itemUid, string name)
        {
            // Sub-elements are found by name plus the item's id, so ids must differ between items
            // for their sub-elements to stay distinct.
            string subElementName = UXUtils.FormatAppendedName(name, itemUid);
            return this.uxFactory.GetElement(subElementName);
        }
        public bool TryGetSubElement(string itemUid, string name, out GameObject gob)
        {
            string subElementName = UXUtils.FormatAppendedName(name, itemUid);
            return this.uxFactory.TryGetElement(subElementName, out gob);
        }
        public T GetSubElement<T>(string itemUid, string name) where T : MonoBehaviour
        {
            string subElementName = UXUtils.FormatAppendedName(name, itemUid);
            return this.uxFactory.GetElement<T>(subElementName);
        }
        public bool TryGetSubElement<T>(string itemUid, string name, out T element) where T : MonoBehaviour
        {
            string subElementName = UXUtils.FormatAppendedName(name, itemUid);
            return this.uxFactory.TryGetElement<T>(subElementName, out element);
        }

        public int Count
        {
            get
            {
                return this.items != null ? this.items.Count : 0;
            }
        }
        /// <summary>
        /// Unlike RemoveItem, this keeps the list non-null and deactivates every pooled clone. It
        /// then refits without sorting.
        /// </summary>
        public void Clear()
        {
            if (this.items != null)
            {
                foreach (IContainerItem item in this.items)
                {
                    item.Destroy();
                }
                this.items.Clear();
            }
            
            if (this.templates != null)
            {
                this.templates.DeactivateAll();
            }
            
            this.FitContents(false);
        }

        /// <summary>
        /// Needs Layout; both the getter and the setter go straight to it.
        /// </summary>
        public bool EnableScrolling
        {
            get { return this.Layout.EnableScrolling; }
            set { this.Layout.EnableScrolling = value; }
        }
    }
}
