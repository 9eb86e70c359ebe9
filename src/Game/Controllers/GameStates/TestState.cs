/*
 * Base for test game states. Entering subscribes Update to the per-frame event and then calls
 * StartTest; exiting calls FinishTest before unsubscribing. Subclasses override the two hooks and
 * set TestsDone themselves.
 */
using Princess.Utils;
using Princess.Utils.State;

namespace Princess.Game.Controllers.GameStates
{
    public abstract class TestState : IState
    {
        protected TestState()
        {
        }

        public bool TestsDone { get; protected set; }
        public void OnEnter()
        {
            // Subscribes before StartTest so frame updates are already flowing when a test begins.
            Service.Get<Events.GameEvents>().FrameUpdate += Update;
            
            StartTest();
        }

        public void OnExit(IState nextState)
        {
            FinishTest();
            
            Service.Get<Events.GameEvents>().FrameUpdate -= Update;
        }

        public virtual void StartTest()
        {
        }

        public virtual void FinishTest()
        {
        }

        public void Update(float dt)
        {
            if (TestsDone)
            {
            }
        }
    }
}
