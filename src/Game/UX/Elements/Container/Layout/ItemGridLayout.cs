/*
 * Abstract layout base that only adds a Direction field to ItemLayout.
 */
using UnityEngine;

namespace Princess.Game.UX.Elements.Container.Layout
{
    [AddComponentMenu("UX/Container/Layout", 34)]
    public abstract class ItemGridLayout : ItemLayout
    {
        public ItemLayoutDirection Direction;
    }
}
