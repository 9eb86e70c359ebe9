/*
 * Event-system handler for game holds; the returned EatResponse says whether the hold was
 * consumed.
 */
using Princess.Utils;
using UnityEngine.EventSystems;

namespace Princess.Game.UserInput
{
    public interface IGameHoldHandler : IEventSystemHandler
    {
        EatResponse OnGameHold( GameHoldEventData eventData );
    }
}
