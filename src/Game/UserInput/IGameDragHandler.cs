/*
 * Event-system handler for game drags; the returned EatResponse says whether the drag was
 * consumed.
 */
using Princess.Utils;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public interface IGameDragHandler : IEventSystemHandler
    {
        EatResponse OnGameDrag( GameDragEventData eventData );
    }
}
