/*
 * State machine for integration tests: the base constructor first registers every GameStateMachine
 * transition, and this one adds GameReadyState to IntegrationHomeState while repeating two of
 * them.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.State;

namespace Princess.Game.Controllers.GameStates
{
    /**
     * State machine to be used with integration tests.
     */
    public class IntegrationStateMachine : GameStateMachine
    {
        public IntegrationStateMachine()
        {
            SetLegalTransition<ApplicationLoadState, HomeState>();
            SetLegalTransition(typeof(ApplicationLoadState), typeof(GameReadyState));
            SetLegalTransition(typeof(GameReadyState), typeof(IntegrationHomeState));
        }
    }

}
