/*
 * Callback signature for when authentication finishes, passing a numeric status code.
 */
namespace Princess.Game.Server.Veltanor
{
    public delegate void AuthenticationFinishedHandler(uint status);
}
