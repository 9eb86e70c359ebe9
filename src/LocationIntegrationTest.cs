/*
 * Runs Core with LocationTestState as the game state it supplies.
 */
using Princess.Game.Controllers.GameStates;
using Princess.Utils.State;

public class LocationIntegrationTest : Core
{
	protected override IState GameState()
	{
		return new LocationTestState();
	}
}
