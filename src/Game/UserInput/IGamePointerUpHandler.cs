/*
 * Event-system handler for game pointer-up events; the returned EatResponse says whether the event
 * was consumed.
 */
using Princess.Utils;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public interface IGamePointerUpHandler : IEventSystemHandler
    {
        EatResponse OnGamePointerUp( GamePointerUpEventData eventData );
    }
}
