/*
 * Runs Core with TravelTestState as the game state it supplies.
 */
using Princess.Game.Controllers.GameStates;
using Princess.Utils.State;

public class TravelIntegrationTest : Core
{
	protected override IState GameState()
	{
		return new TravelTestState();
	}
}
