/*
 * A state with enter and exit hooks; OnExit receives the state being switched to.
 */
namespace Princess.Utils.State
{
    public interface IState
    {
        void OnEnter();
        void OnExit( IState nextState );
    }
}
