/*
 * A container of items that exposes all items, the active subset, a count for each, and its
 * RectTransform.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Game.UX.Elements.Container
{
    public interface IItemContainer
    {
        List<IContainerItem> Items { get; }
        List<IContainerItem> ActiveItems { get; }
        int ActiveItemCount { get; }
        int ItemCount { get; }
        RectTransform Rect { get; }
    }
}
