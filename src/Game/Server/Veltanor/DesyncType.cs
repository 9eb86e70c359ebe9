/*
 * Reasons for a desync: a failed critical command, batch or command retry limits, or failed
 * receipt verification.
 */
namespace Princess.Game.Server.Veltanor
{
    public enum DesyncType
    {
        CriticalCommandFail,
        BatchMaxRetry,
        CommandMaxRetry,
        ReceiptVerificationFailed
    }
}
