/*
 * Shared logic for single-row and single-column layouts. Subclasses supply the axis: step size,
 * scroll offset, the first index from that offset, and the container size. FitContents rebuilds
 * the active list and resizes the container. Update then turns the scroll position into a window
 * of active indices, loads the items inside it and unloads those that left it. It scans only the
 * union of the old and new windows.
 */
using System;
using UnityEngine;

namespace Princess.Game.UX.Elements.Container.Layout
{
    public abstract class LinearItemLayout : ItemLayout
    {
        public abstract float LinearItemSize { get; }
        public abstract float ContainerPosition { get; }
        public abstract int ContainerIndex { get; }
        public abstract Vector2 ContainerSize { get; }
        public abstract float GetContainerVisibleSize(RectTransform transform);

        /// <summary>
        /// Uses the ScrollRect's rect when there is one, otherwise the container's own rect.
        /// </summary>
        public int ContainerVisibleItemCount
        {
            get
            {
                RectTransform rect = null;
                if (this.Scroll != null)
                {
                    rect = this.Scroll.GetComponent<RectTransform>();
                }
                else
                {
                    rect = this.Container.Rect;
                }
                // Truncated: a visible height of 550 with a 110 step gives 5.
                return (int) (this.GetContainerVisibleSize(rect) / this.LinearItemSize);
            }
        }

        public override void FitContents(bool sort = true)
        {
            this.UpdateVisiblity(sort);

            this.Container.Rect.sizeDelta = this.ContainerSize;

            // Resetting to zero makes the next Update scan from index 0 up to its new window end.
            this.lastVisibleEnd = 0;
            this.lastVisibleStart = 0;
        }

        /// <summary>
        /// Loading happens only here, so items appear once Update runs after a fit or scroll.
        /// </summary>
        public override void Update()
        {
            // no items, skip updating
            if (this.Items == null || this.Items.Count <= 0 || this.ActiveItems == null || this.ActiveItems.Count <= 0 )
            {
                return;
            }

            // how many items are visible at once
            int visibleCount = this.ContainerVisibleItemCount;

            // first item to render (ensure it is within the bounds of allowed items)
            int visibleStart = this.ContainerIndex;
            // Kept inside the active range; the early return above guarantees the count is at
            // least one.
            visibleStart = Mathf.Clamp(visibleStart, 0, this.Container.ActiveItemCount - 1);

            // last item to render
            int visibleEnd = visibleStart + visibleCount + 2;
            // ensure this item is within the bounds of allowed items
            visibleEnd = Mathf.Clamp(visibleEnd, 0, this.Container.ActiveItemCount - 1);

            // For example, a previous window 0..7 and a new window 3..10 give a scan of 0..10.
            // That unloads 0..2, loads 8..10 and leaves 3..7 as they are.
            int max = Math.Max(0, Math.Min(this.lastVisibleStart, visibleStart));
            int end = Math.Max(this.lastVisibleEnd, visibleEnd);

            // render/unload only what needs to be
            for (int index = max; index <= end && index < this.ActiveItems.Count; index++)
            {
                IContainerItem item = this.ActiveItems[index];

                // Items outside the window are unloaded. Items inside it load only if they are not
                // already loaded, so nothing is rebuilt twice.
                if (index < visibleStart || index > visibleEnd)
                {
                    if (item.Loaded)
                    {
                        item.Unload();
                    }
                }
                else if (!item.Loaded)
                {
                    item.Load(index);
                }
            }

            this.lastVisibleEnd = visibleEnd;
            this.lastVisibleStart = visibleStart;
        }
    }
}
