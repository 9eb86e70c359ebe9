/*
 * Ways to run a command; the first three line up by name with IServerAPI's Sync, Async and
 * Enqueue.
 */
namespace Princess.Game.Server.Veltanor
{
    public enum RunCommandType
    {
        Sync,
        Async,
        Queue,
        Simulate
    }
}
