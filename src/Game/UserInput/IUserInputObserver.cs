/*
 * Observer of user input. Press, drag, hold, release and zoom each arrive with an integer id. All
 * except zoom also carry screen and ground positions, and each returns an EatResponse.
 */
using Princess.Utils;
using UnityEngine;

namespace Princess.Game.UserInput
{
    public interface IUserInputObserver
    {
        EatResponse OnPress( int id, GameObject target, Vector2 screenPosition, Vector3 groundPosition );
        EatResponse OnDrag( int id, Vector2 screenPosition, Vector3 groundPosition );
        EatResponse OnHold( int id, float holdTime, Vector2 screenPosition, Vector3 groundPosition );
        EatResponse OnRelease
        (
            int id,
            GameObject target,
            Vector3 hitPoint,
            Vector2 screenPosition,
            Vector3 groundPosition
        );
        EatResponse OnZoom( int id, float delta );
    }
}
