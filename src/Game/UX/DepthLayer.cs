/*
 * UI depth layers from GAME at 0 up to ERROR at 7; WORLD shares GAME's value, so the two compare
 * equal.
 */
using UnityEngine;

namespace Princess.Game.UX
{
    public enum DepthLayer
    {
        GAME        = 0,
        HUD         = 1,
        WINDOW      = 2,
        SHROUD      = 3,
        TUTORIAL    = 4,
        SETTINGS    = 5,
        LOADING     = 6,
        ERROR       = 7,
        WORLD       = GAME,
    }
}
