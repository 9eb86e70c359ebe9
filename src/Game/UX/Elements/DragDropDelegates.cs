/*
 * Callback signatures for dragging a UXDragDropItem. The start, move and release callbacks return
 * a bool, and release gets the surface GameObject. Press reports the pressed state, a finished
 * drag receives a UXGrid, and centering receives an object tag.
 */
using Princess.Game.World;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Princess.Game.UX.Elements
{
    public delegate bool UXDragDropItemMoveDelegate( UXDragDropItem item, PointerEventData eventData );
    public delegate void UXDragDropItemPressDelegate( UXDragDropItem item, bool isPressed );
    public delegate bool UXDragDropItemReleaseDelegate( UXDragDropItem item, GameObject surface );
    public delegate bool UXDragDropItemStartDelegate( UXDragDropItem item );
    public delegate void UXDragFinishedDelegate( UXGrid list );
    public delegate void UXOnCenterItemDelegate( object tag );
}
