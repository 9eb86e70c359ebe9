/*
 * How a command's response is simulated; No is an alias with the same value as None.
 */
namespace Princess.Game.Server.Veltanor
{
	public enum CommandSimulationType
	{
		None,
		Normal,
		Deferred,
		No = None
	}
}
