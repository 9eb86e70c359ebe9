/*
 * Mid-game loading state that shows progress on a LoadingScreen while story-menu, content-movie
 * and asset-patching tasks run, then returns the state machine to the previous state. OnExit
 * closes the screen and invokes the callback given to the constructor.
 */
using System;
using Princess.Game.Asset;
using Princess.Game.Controllers.Startup;
using Princess.Game.Startup.Tasks;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;
using Princess.Utils.Startup.Tasks;
using Princess.Utils.State;

namespace Princess.Game.Controllers.GameStates
{
    public class InGameLoadingState : IState
    {
        private LoadingScreen loadingScreen;
        private StartupTaskController taskController;
        private Action loadingCompleteCallback;

        public InGameLoadingState(Action loadingCompleteCallback)
        {
            this.loadingCompleteCallback = loadingCompleteCallback;
        }

        public void OnEnter()
        {
            loadingScreen = Service.Get<ScreenManager>().GetOrCreateScreen<LoadingScreen>();
            // A screen loaded here hides itself once loading finishes, and the line below hides it
            // at once as well, so it stays hidden until SetLoadingScreenVisibilityTask runs.
            if (!loadingScreen.IsLoaded)
            {
                loadingScreen.Load();
                loadingScreen.ScreenLoadedEvent += () => { loadingScreen.Visible = false; };
            }
            loadingScreen.Visible = false;

            taskController = new StartupTaskController(OnTaskProgress, OnTasksComplete, false);

            AssetManager assetManager = Service.Get<AssetManager>();
            // Without an AssetManager no tasks are queued; the method logs and returns.
            if (assetManager == null)
            {
                Log.Error("Missing asset manager");
                return;
            }

            // If background patching is enabled, add asset startup task in front of await menu close task.
            if (assetManager.PatchInBackground)
            {
                taskController.AddTask(new PatchAssetsStartupTask());
            }

            // Always wait for menu screen to close.
            taskController.AddTask(new AwaitStoryMenuScreenCloseTask());
            taskController.AddTask(new AwaitContentMovieCompletion());

            // If background patching is not enabled, add asset startup task last.
            if (!assetManager.PatchInBackground)
            {
                taskController.AddTask(new PatchAssetsStartupTask());
            }

            taskController.AddTask(new SetLoadingScreenVisibilityTask(true));
            taskController.AddTask(new AwaitPatchCompletionTask());
        }

        public void OnExit(IState nextState)
        {
            if (loadingScreen != null)
            {
                loadingScreen.Close();
            }
            // The callback runs after the screen is closed, on every exit.
            if (loadingCompleteCallback != null)
            {
                loadingCompleteCallback();
            }
        }

        public void OnTaskProgress(float percentage, string description)
        {
            if (loadingScreen != null)
            {
                loadingScreen.Progress(percentage, description);
            }
        }

        private void OnTasksComplete()
        {
            // Goes back to PreviousState rather than to a fixed state. In GameStateMachine,
            // HomeState is the only state registered to lead into this one and the only one
            // registered to follow it.
            Service.Get<GameStateMachine>().SetState(Service.Get<GameStateMachine>().PreviousState);
        }
    }
}
