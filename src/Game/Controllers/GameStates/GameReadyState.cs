using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.State;
using Princess.Utils.Startup;
using Princess.Utils.Startup.Tasks;
using Princess.Game.Events;
using Princess.Game.Startup.Tasks;
using Princess.Game.Controllers.Startup;
using Princess.Game.UX;
using Princess.Game.Player;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Server.Veltanor;

namespace Princess.Game.Controllers.GameStates
{
    /// <summary>
    /// Loads the location and saved data once content is ready, then hands over to NextState.
    /// </summary>
    public class GameReadyState : IState
    {
        private StartupTaskController startUp;

        public IState NextState;

        public GameReadyState()
        {
        }

        public void OnEnter()
        {
            // since this is the first moment the game is live
            // and content is avalable
            // initialize this value 
            SetKeepAlive();

            startUp = new StartupTaskController(OnStartupTaskProgress, StartupComplete, false);

            startUp.AddTask(new StartTimingTask("location_load"));

            startUp.AddTask(new LoadContentGroupConstructionAssetsTask());

            startUp.AddTask(new LoadLocationStartupTask());

            startUp.AddTask(new LoadPersistenceDataStartupTask());

            startUp.AddTask(new SetLoadingScreenVisibilityTask(false));
            startUp.AddTask(new StartTutorialTask());
            startUp.AddTask(new SaveDataManagerEnableTask(true));

            startUp.AddTask(new EndTimingTask("location_load", "load_game"));

        }

        public void OnExit(IState nextState)
        {
            // Sent after all the BI, is to get the last values that currency has.
            int currHardCurrency = Service.Get<PlayerData>().GetScalar("hard");
            int currSoftCurrency = Service.Get<PlayerData>().GetScalar("soft");
            Service.Get<BI>().SendPlayerInfo(currSoftCurrency, currHardCurrency);

            LoadingScreen loadingScreen = Service.Get<ScreenManager>().GetScreen<LoadingScreen>();
            if (loadingScreen != null)
            {
                loadingScreen.Close();
            }
        }

        public void OnStartupTaskProgress(float percentage, string description)
        {
            // Currently no implementation.
        }

        private void StartupComplete()
        {
            Service.Get<GameStateMachine>().SetState(NextState);
        }

        // Upon reaching the reader state, we can read from the
        // game data and tell game server to time this player out after.
        // We do this since we want to be conservative about resources on the game server
        private void SetKeepAlive()
        {
            // Used when GameData or the KEEP_ALIVE_DISPATCH_WAIT_TIME constant is missing.
            int timeoutValue = 180; // Default as a just in case if data retrieval doesn't work correctly. This is the default servers are set to now.

            GameData gameData = Service.Get<GameData>();
            if (gameData != null)
            {
                Data.Items.ConstantItem keepAliveItem = gameData.GetItem<Data.Items.ConstantItem>("KEEP_ALIVE_DISPATCH_WAIT_TIME");
                if (keepAliveItem != null)
                {
                    timeoutValue = keepAliveItem.IntValue;
                }
            }

            Service.Get<IServerAPI>().KeepAliveWaitTime = timeoutValue;
        }
    }
}
