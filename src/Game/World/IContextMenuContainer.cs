/*
 * A world object that shows and clears a context-menu screen, reacts to a click at a hit point,
 * and exposes its state machine, transform and instance id.
 */
using Princess.Game.UX.Screens;
using Princess.Game.World.Module;
using UnityEngine;

namespace Princess.Game.World
{
    public interface IContextMenuContainer
    {
        EntityStateMachineModule StateMachine { get; }
        void UserClicked( Vector3 hitPoint );
        bool ShowContextMenu( ScreenBase screen );
        void ClearContextMenu( object result );
        Transform Transform { get; }
        int InstanceId { get; }
    }
}
