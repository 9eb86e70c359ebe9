/*
 * Kinds of tutorial step, each naming what the player is asked to do; values run from 0 in
 * declaration order.
 */
using UnityEngine;

namespace Princess.Game.Player.Module.TutorialModule
{
    public enum TutorialType
    {
        InteractWithUI,
        InteractWithEntity,
        InteractWithHud,
        ClickAnywhere,
        PlaceEntityAtLocation,
        PanCameraToLocation
    }
}
