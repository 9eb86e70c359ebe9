/*
 * Runs Core with UITestState as the game state it supplies.
 */
using Princess.Game.Controllers.GameStates;
using Princess.Utils.State;
using UnityEngine;

public class UIIntegrationTest : Core
{
	protected override IState GameState()
	{
		return new UITestState();
	}
}
