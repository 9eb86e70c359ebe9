/*
 * Runs the application's first load as a state. On entry it sets up logging, registers the
 * GameEvents and BI services, and queues a fixed sequence of startup tasks on a
 * StartupTaskController. Progress from those tasks goes to the LoadingScreen when one exists. When
 * every task has finished, StartupComplete asks the GameStateMachine to move to NextState. The
 * order of the AddTask calls is the order the tasks are queued, so moving a task changes what has
 * already run when it starts.
 */
using Princess.Game.Config;
using Princess.Game.Controllers.Startup;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.State;
using UnityEngine;
using Princess.Game.BILogging;
using Princess.Utils.Diagnostics;
using Princess.Game.Events;
using Princess.Game.Startup.Tasks;
using Princess.Utils.Startup;
using Princess.Utils.Startup.Tasks;
using Princess.Game.UX;

namespace Princess.Game.Controllers.GameStates
{
    public class ApplicationLoadState : IState
    {
        private LoadingScreen loadingScreen;
        private StartupTaskController startUp;

        private ApplicationConfig config;

        /// <summary>
        /// Must be assigned before the tasks finish, because StartupComplete passes it unchanged to
        /// SetState.
        /// </summary>
        public IState NextState;

        public ApplicationLoadState(ApplicationConfig config)
        {
            this.config = config;
        }

        private void DeletePlayerIDAndSecret()
        {
            PlayerPrefs.DeleteKey("prefPlayerId");
            PlayerPrefs.DeleteKey("prefPlayerSecret");
        }

        public void OnEnter()
        {
            // Fixed at true, so PatchAssetsStartupTask goes into the earlier slot before audio
            // initialization, and the later branch that queues it after the loading screen is
            // shown is not taken.
            bool useAssetBundles = true;

            // The stored player id and secret are removed before any task is queued, so
            // CreatePlayerIdTask and later tasks do not find them in PlayerPrefs.
            if (config.createNewPlayer)
            {
                DeletePlayerIDAndSecret();
            }

            // Start our logging system before our Startup Task Controller
            // as we want to be able to log errors from Startup Tasks
            Log.ErrorLevels = LogLevel.Critical | LogLevel.Error;
            // Release builds log only Critical and Error; debug builds also log Warning, Debug and
            // Info.
            if (Debug.isDebugBuild)
            {
                Log.ErrorLevels |= LogLevel.Warning;
                Log.ErrorLevels |= LogLevel.Debug;
                Log.ErrorLevels |= LogLevel.Info;
            }
            Log.AddAppender(new UnityLogAppender());
            Log.Start();

            // Add the Events manager earlier than it normally would be, so that StartupTask's can subscribe to and use it
            Service.Set(new GameEvents());
            GameEvents soomlaEventManager = Service.Get<GameEvents>();
            soomlaEventManager.Initialize();

            // Service.Set returns the registered BI instance, which sends the app-start event
            // before any startup task runs.
            var biService = Service.Set(new BI());
            biService.SendAppStart();

            // Create Startup Task controller and add tasks.
            startUp = new StartupTaskController(OnStartupTaskProgress, StartupComplete, true);
            startUp.AddTask(new StartTimingTask("start_up"));
            startUp.AddTask(new CreatePlayerIdTask());
            startUp.AddTask(new ShowActivityIndicatorTask());
            startUp.AddTask(new BootstrapStartupTask());
            startUp.AddTask(new GameConfigStartupTask(config.gameConfigOption));
            startUp.AddTask(new StartupDataTask());
            // Reachability is checked only for deployment options other than NONE and LOCALHOST.
            if (config.serverDeploymentOption != ServerDeploymentOption.NONE 
                && config.serverDeploymentOption != ServerDeploymentOption.LOCALHOST)
            {
                startUp.AddTask(new CheckReachabilityStartupTask());
            }
            startUp.AddTask(new StartPluginsStartupTask());
            startUp.AddTask(new ServerAPIStartupTask(config));
            startUp.AddTask(new ServerLoginTask());
            // The "start_up" timer runs from the first task to just after server login, and the
            // "patching" timer runs from the next task to the last one; both end under the
            // "load_game" label.
            startUp.AddTask(new EndTimingTask("start_up", "load_game"));
            startUp.AddTask(new StartTimingTask("patching"));
            startUp.AddTask(new AssetStartupTask(config, useAssetBundles));
            startUp.AddTask(new ServerGetContentConfigTask());
            startUp.AddTask(new FetchFMSManifestStartupTask());
            startUp.AddTask(new LoadManifestBundleStartupTask());
            startUp.AddTask(new PatchEarlyGameAssetsTask());
            startUp.AddTask(new BaseDataStartupTask());
            startUp.AddTask(new ServerOverrideStartupTask());
            if (useAssetBundles)
            {
                startUp.AddTask(new PatchAssetsStartupTask());
            }
            startUp.AddTask(new InitializeAudioManagerTask());
            startUp.AddTask(new HideActivityIndicatorTask());
            startUp.AddTask(new ShowSunsetScreenTask());
            startUp.AddTask(new ShowCoppaScreenTask());
            startUp.AddTask(new PlayStartupMovieTask());
            startUp.AddTask(new ShowStoryMenuScreenTask());
            startUp.AddTask(new AwaitContentMovieCompletion());
            startUp.AddTask(new SetLoadingScreenVisibilityTask(true));

            if (!useAssetBundles)
            {
                // add in the asset tasks after the loading screen is created
                startUp.AddTask(new PatchAssetsStartupTask());
            }
            startUp.AddTask(new AwaitPatchCompletionTask());
            startUp.AddTask(new InitSpriteManagerAssetsTask());
            startUp.AddTask(new EndTimingTask("patching", "load_game"));
        }

        public void OnExit(IState nextState)
        {
        }

        /// <summary>
        /// Looks up the LoadingScreen on every report and caches it in loadingScreen, so reports
        /// that arrive before a loading screen exists are dropped.
        /// </summary>
        public void OnStartupTaskProgress(float percentage, string description)
        {
            ScreenManager screenManager = Service.Get<ScreenManager>();
            if (screenManager != null)
            {
                loadingScreen = screenManager.GetScreen<LoadingScreen>();
                if (loadingScreen != null)
                {
                    loadingScreen.Progress(percentage, description);
                }
            }
        }

        private void StartupComplete()
        {
            Service.Get<GameStateMachine>().SetState(NextState);
        }

        /// <summary>
        /// eventData[0] must be a boxed float for the cast to work; eventData[1] is used as the
        /// description only in the dev environment, and an empty string is passed otherwise.
        /// </summary>
        private void HandlePatchingUpdateEvent(object[] eventData)
        {
            if (loadingScreen == null) { return; };

            string description = string.Empty;

            if ((eventData.Length > 1) && (GameConfig.IsDevEnvironment))
            {
                description = (string)eventData[1];
            }

            loadingScreen.Progress((float)eventData[0], description);
        }

        /// <summary>
        /// Same handling as HandlePatchingUpdateEvent: progress comes from eventData[0], and a
        /// description is shown only in dev.
        /// </summary>
        private void HandleLoadingUpdateEvent(object[] eventData)
        {
            if (loadingScreen == null) { return; };

            string description = string.Empty;

            if ( ( eventData.Length > 1 ) && ( GameConfig.IsDevEnvironment ) )
            {
                description = (string)eventData[1];
            }

            loadingScreen.Progress((float)eventData[0], description);
        }
    }
}
