/*
 * Runs Core with EntityTestState as the game state it supplies.
 */
using Princess.Game.Controllers.GameStates;
using Princess.Utils.State;

public class EntityIntegrationTest : Core
{
	protected override IState GameState()
	{
		return new EntityTestState();
	}
}
