/*
 * An item shown in an ItemContainer. It can be ordered against other items, loaded at an index
 * with a UX GameObject, then unloaded or destroyed.
 */
using System;
using UnityEngine;

namespace Princess.Game.UX.Elements.Container
{
    public interface IContainerItem : IComparable<IContainerItem>
    {
        string Name { get; }
        string Title { get; }
        ItemContainer Grid { get; set; }
        GameObject UXGameObject { get; set; }
        bool Loaded { get; }
        int ShowIndex { get; set; }
        bool Visible { get; set; }

        bool ShouldShow();
        void Load( int index );
        void Unload();
        void Destroy();
    }
}
