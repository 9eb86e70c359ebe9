/*
 * Startup task that finishes only after the story menu's content movie is done. It completes at
 * once when no story is selected or the movie has already finished; otherwise it subscribes to the
 * movie-finished event and completes from that handler.
 */
using Princess.Game.Asset;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using static Princess.Utils.RequestDispatcher;
using Princess.Utils.Startup;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Startup.Tasks
{
	public class AwaitContentMovieCompletion : StartupTask
	{
		public AwaitContentMovieCompletion()
		{
		}
		
		public override void Start()
		{
            if (string.IsNullOrEmpty(StoryMenuScreen.SelectedStory))
            { 
                // if nothing is selected then someone already did this and perhaps already played the content movie
                Complete();
                return;
            }

			Log.Info("Awaiting content movie completion...");
			if(StoryMenuScreen.IsContentMovieFinished == true)
			{
				Log.Info("Content movie already complete");
				Complete();
				return;
			}
			StoryMenuScreen.OnContentMovieFinishedEvent += OnMovieComplete;
		}
		
		private void OnMovieComplete(string story)
		{
			Log.Info("Content movie completion event arrived");
			
			// Unsubscribing before completing keeps a later movie event from calling Complete on
			// this task again.
			StoryMenuScreen.OnContentMovieFinishedEvent -= OnMovieComplete;
			Complete();
		}
	}
}
