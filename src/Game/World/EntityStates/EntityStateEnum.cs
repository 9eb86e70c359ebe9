/*
 * Entity states with explicit values; Uninitialized is -1, so the default value 0 means Wait.
 */
namespace Princess.Game.World.EntityStates
{
    public enum EntityState
    {
        Uninitialized =-1,
        Wait = 0,
        Ready=1,
        Action=2,
        Collect=3,
        Pause = 4,
        Finished=5,
    }
}
