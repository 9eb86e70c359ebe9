/*
 * Character activity states, numbered from 0 in declaration order starting with Locked.
 */
namespace Princess.Game.World.Module
{
    public enum CharacterActionState
    {
        Locked,
        Busy,
        Idle,
        Wander,
        Tasking,
        IdleDelay,
        TaskingMobile,
        CelebratingLevelUp,
        Open
    }
}
