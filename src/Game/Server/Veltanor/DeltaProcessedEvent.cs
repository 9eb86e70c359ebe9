/*
 * Signature of IServerAPI's OnDeltaProcessedEvent, carrying a uid string and an integer count.
 */
namespace Princess.Game.Server.Veltanor
{
    public delegate void DeltaProcessedEvent(string uid, int count);
}
