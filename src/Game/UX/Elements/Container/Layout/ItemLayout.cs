/*
 * Base for layouts that decide which of the container's items are active and where they go. Items
 * and ActiveItems are the container's own lists, so changes here change the container.
 * UpdateVisiblity rebuilds the active list and unloads every loaded item. Subclasses then size the
 * container, position items and load the visible window in Update. Container must be set before
 * use, which ItemContainer.Start does.
 */
using System;
using System.Collections.Generic;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Princess.Game.UX.Elements.Container.Layout
{
    public abstract class ItemLayout : UIBehaviour
    {
        public bool AllowScrolling = true;

        /// <summary>
        /// The step between neighbours; for example, size 100 plus spacing 10 gives 110 per item.
        /// </summary>
        public Vector2 TotalItemSize { get { return this.ItemSize + this.Spacing; } }
        public Vector2 ItemSize;
        public Vector2 Spacing;
        
        protected List<IContainerItem> Items { get { return this.Container == null ? null : this.Container.Items; } }
        protected List<IContainerItem> ActiveItems { get { return this.Container.ActiveItems; } }

        protected int VisibleItemCount
        {
            get
            {
                // The active count, never below 0; container sizes use this.
                return Math.Max(0, this.ActiveItems.Count);
            }
        }

        /// <summary>
        /// The load window from the previous Update; subclasses reset it to zero after refitting.
        /// </summary>
        protected int lastVisibleStart;
        protected int lastVisibleEnd;

        public ScrollRect Scroll;
        /// <summary>
        /// One-shot target: the first UpdateVisiblity that finds it active scrolls to it and then
        /// clears it.
        /// </summary>
        public IContainerItem ScrollTarget;
        public IItemContainer Container;

        /// <summary>
        /// index refers to the full Items list and is mapped to the item's place in ActiveItems. A
        /// hidden item gives -1, which both linear layouts clamp to the start.
        /// </summary>
        public void ScrollTo(int index)
        {
            if (this.Items == null)
            {
                Log.Warning("Attempted to scroll to invalid index {0} in null layout", index);
                return;
            }

            if (index >= this.Items.Count || index < 0)
            {
                Log.Warning("Attempted to scroll to invalid index {0} in item layout", index);
                return;
            }
            
            IContainerItem item = this.Items[index];
            this.ScrollToActiveItem(this.ActiveItems.IndexOf(item));
        }

        /// <summary>
        /// Items is filtered by ShouldShow, in list order, into the shared active list.
        /// </summary>
        public virtual void UpdateVisiblity(bool sort = true)
        {
            this.ActiveItems.Clear();

            if (this.Items == null)
            {
                return;
            }
            
            if (sort)
            {
                // Sorts the container's list in place, so the new order persists for later calls
                // without sorting.
                this.Items.Sort();
            }

            for (int index = 0; index < this.Items.Count; index++)
            {
                IContainerItem item = this.Items[index];
                if (item.ShouldShow())
                {
                    this.ActiveItems.Add(item);
                    if (item == this.ScrollTarget && ScrollTarget != null)
                    {
                        this.ScrollToActiveItem(this.ActiveItems.Count - 1);
                        this.ScrollTarget = null;
                    }
                }
                // Every loaded item is unloaded, even one that stays active, so the next Update
                // reloads the window at its new positions.
                if (item.Loaded)
                {
                    item.Unload();
                }
            }
        }

        public abstract void FitContents(bool sort = true);
        public abstract Vector2 GetPosition(int index);
        protected abstract void ScrollToActiveItem(int index);
        public abstract void Update();

        public virtual bool EnableScrolling
        {
            get
            {
                return this.AllowScrolling;
            }
            set { this.AllowScrolling = value; }
        }
    }
}
