/*
 * Variant of Core that starts with quick start on, no server deployment and an empty server
 * version override, and uses the integration state machine and home state.
 */
using Princess.Game.Controllers.GameStates;
using Princess.Utils.State;

public class IntegrationCore : Core
{
	protected override ApplicationConfig GetDefaultAppConfig()
	{
		ApplicationConfig applicationConfig = new ApplicationConfig();
		applicationConfig.debugQuickStart = true;
		applicationConfig.serverDeploymentOption = ServerDeploymentOption.NONE;
		applicationConfig.gaeServerVersionOverride = string.Empty;
		return applicationConfig;
	}

	protected override GameStateMachine GetGameStateMachine()
	{
		return new IntegrationStateMachine();
	}

	protected override IState GameState()
	{
		return new IntegrationHomeState();
	}
}
