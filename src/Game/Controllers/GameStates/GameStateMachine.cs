/*
 * State machine for the main game flow: it registers which state types may follow which, and it
 * wraps SetState with a same-state check and error logging.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.State;

namespace Princess.Game.Controllers.GameStates
{
    public class GameStateMachine : StateMachine
    {
        public GameStateMachine()
        {
            SetLegalTransition<ApplicationLoadState, HomeState>();
            SetLegalTransition(typeof(ApplicationLoadState), typeof(GameReadyState));
            SetLegalTransition(typeof(GameReadyState), typeof(HomeState));
            SetLegalTransition(typeof(GameReadyState), typeof(TestState));
            SetLegalTransition(typeof(HomeState), typeof(TravelState));
            SetLegalTransition(typeof(TravelState), typeof(HomeState));
            SetLegalTransition(typeof(HomeState), typeof(InGameLoadingState));
            SetLegalTransition(typeof(InGameLoadingState), typeof(HomeState));
        }

        public override bool SetState(IState state)
        {
            string oldStateName = (CurrentState == null ? "Null" : CurrentState.GetType().Name);
            string newStateName = (state == null ? "Null" : state.GetType().Name);

            // States are compared by type name, so asking for another instance of the current
            // state's class, or for null while no state is set, returns true without calling
            // base.SetState.
            if (oldStateName == newStateName)
            {
                return true;
            }

            if (base.SetState(state))
            {
                return true;
            }

            Log.Error("Failed to change GameState from {0} to {1}", oldStateName, newStateName);
            return false;
        }
    }
}
