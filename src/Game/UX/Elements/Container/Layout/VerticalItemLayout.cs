/*
 * Lays active items out top to bottom, one TotalItemSize.y apart, with each item at a negative y
 * below the last. It converts the container's y offset into the first visible index and back.
 * Scrolling is restricted to the vertical axis, and the container is sized to fit every active
 * item in one column.
 */
using System;
using UnityEngine;

namespace Princess.Game.UX.Elements.Container.Layout
{
    [AddComponentMenu("UX/Container/Layout/Vertical", 34)]
    public class VerticalItemLayout : LinearItemLayout
    {
        public override float LinearItemSize
        {
            get { return this.TotalItemSize.y; }
        }

        public override float ContainerPosition
        {
            get
            {
                return this.Container.Rect.localPosition.y;
            }
        }

        public override int ContainerIndex
        {
            get
            {
                // The container moves up as it scrolls, so y is positive. For example, y = 450
                // with step 100 gives 4, minus one is 3.
                return (int)(ContainerPosition / LinearItemSize) - 1;
            }
        }

        protected override void Awake()
        {
            if (this.Scroll == null)
            {
                return;
            }

            // When there is a ScrollRect, it is locked to vertical scrolling, with the current
            // flag applied.
            this.Scroll.vertical = EnableScrolling;
            this.Scroll.horizontal = false;
        }

        public override bool EnableScrolling
        {
            get
            {
                return this.AllowScrolling;
            }
            set
            {
                this.AllowScrolling = value;
                // Needs Scroll to be set, since the flag is pushed straight to the ScrollRect.
                this.Scroll.vertical = this.AllowScrolling;
            }
        }

        public override Vector2 ContainerSize
        {
            get
            {
                // For example, 12 active items with a step of 110 give a height of 1320.
                Vector2 size = this.TotalItemSize * this.VisibleItemCount;
                return new Vector2(
                    this.TotalItemSize.x,
                    size.y);
            }
        }

        public override Vector2 GetPosition(int index)
        {
            // Index 3 with step 110 gives y = -330.
            return new Vector2(0, -(index * this.TotalItemSize.y));
        }

        protected override void ScrollToActiveItem(int index)
        {
            Vector3 position = this.Container.Rect.localPosition;
            // Aims one row above the target, no lower than 0.
            position.y = Math.Max(0, (index-1) * this.LinearItemSize);
            this.Container.Rect.localPosition = position;
        }

        public override float GetContainerVisibleSize(RectTransform transform)
        {
            return transform.rect.height;
        }
    }
}
