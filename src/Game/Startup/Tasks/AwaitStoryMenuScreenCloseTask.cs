/*
 * Startup task that completes when the story menu screen reports a modal result, or at once if the
 * screen manager has no story menu screen.
 */
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using static Princess.Utils.RequestDispatcher;
using Princess.Utils.Startup;

namespace Princess.Game.Startup.Tasks
{
    public class AwaitStoryMenuScreenCloseTask : StartupTask
    {
        public AwaitStoryMenuScreenCloseTask()
        {
        }

        public override void Start()
        {
            StoryMenuScreen storyMenu = Service.Get<ScreenManager>().GetScreen<StoryMenuScreen>();
            if(storyMenu == null)
            {
                Complete();
                return;
            }

            storyMenu.OnModalResult += (x, story) =>
            {
                Complete();
            };
        }
    }
}
