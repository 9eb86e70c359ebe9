/*
 * Event-system handler for game pointer-down events; the returned EatResponse says whether the
 * event was consumed.
 */
using Princess.Utils;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public interface IGamePointerDownHandler : IEventSystemHandler
    {
        EatResponse OnGamePointerDown( GamePointerDownEventData eventData );
    }
}
