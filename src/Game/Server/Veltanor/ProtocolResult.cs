/*
 * Result of comparing protocol versions: equal, higher or lower.
 */
namespace Princess.Game.Server.Veltanor
{
    public enum ProtocolResult
    {
        Match,
        Higher,
        Lower
    }
}
