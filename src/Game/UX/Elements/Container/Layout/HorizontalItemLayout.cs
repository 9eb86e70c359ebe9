/*
 * Lays active items out left to right, one TotalItemSize.x apart. It converts the container's x
 * offset into the first visible index and back. Scrolling is restricted to the horizontal axis,
 * and the container is sized to fit the active items in one row.
 */
using System;
using Princess.Utils.Diagnostics;
using UnityEngine;

namespace Princess.Game.UX.Elements.Container.Layout
{
    [AddComponentMenu("UX/Container/Layout/Horizonal", 34)]
    public class HorizontalItemLayout : LinearItemLayout
    {
        /// <summary>
        /// When there is a ScrollRect, it is locked to horizontal scrolling, with the current flag
        /// applied.
        /// </summary>
        protected override void Awake()
        {
            if (this.Scroll == null)
            {
                return;
            }

            this.Scroll.vertical = false;
            this.Scroll.horizontal = EnableScrolling;
        }

        public override bool EnableScrolling
        {
            get { return this.AllowScrolling; }
            set {
                // Needs Scroll to be set, since the flag is pushed straight to the ScrollRect.
                this.AllowScrolling = value;
                this.Scroll.horizontal = this.AllowScrolling;
            }
        }

        public override float LinearItemSize
        {
            get { return this.TotalItemSize.x; }
        }

        public override float ContainerPosition
        {
            get
            {
                return this.Container.Rect.localPosition.x;
            }
        }

        public override int ContainerIndex
        {
            get
            {
                // The container moves left as it scrolls, so x is negated. For example, x = -450
                // with step 100 gives 4, minus one is 3.
                return (int)(-ContainerPosition / LinearItemSize) - 1;
            }
        }

        public override Vector2 ContainerSize
        {
            get
            {
                // Width covers the active count, per VisibleItemCount.
                return new Vector2(
                    (this.TotalItemSize * this.VisibleItemCount).x,
                    this.TotalItemSize.y);
            }
        }

        public override Vector2 GetPosition(int index)
        {
            // For example, index 3 with item width 100 and spacing 10 gives x = 330.
            return new Vector2(index * this.TotalItemSize.x, 0);
        }

        protected override void ScrollToActiveItem(int index)
        {
            Vector3 position = this.Container.Rect.localPosition;
            // Index 5 with step 110 gives x = -550. A negative index is held at 0, the start of
            // the row.
            position.x = Math.Min(0, -index * this.LinearItemSize);
            this.Container.Rect.localPosition = position;
        }

        public override float GetContainerVisibleSize(RectTransform transform)
        {
            return transform.rect.width;
        }
    }
}
