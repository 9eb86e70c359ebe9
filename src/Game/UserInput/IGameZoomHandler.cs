/*
 * Event-system handler for game zooms; the returned EatResponse says whether the zoom was
 * consumed.
 */
using Princess.Utils;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public interface IGameZoomHandler : IEventSystemHandler
    {
        EatResponse OnGameZoom( GameZoomEventData eventData );
    }
}
