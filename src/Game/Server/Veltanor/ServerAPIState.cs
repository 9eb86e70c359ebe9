/*
 * Connection states held in IServerAPI.State; OFFLINE is 0 and so is the default.
 */
namespace Princess.Game.Server.Veltanor
{
    public enum ServerAPIState
    {
        OFFLINE,
        AUTHENTICATING,
        DESYNC,
        ONLINE
    }
}
