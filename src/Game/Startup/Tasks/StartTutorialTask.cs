/*
 * Loads the tutorial through the player's TutorialModule when the tutorial isn't complete and
 * quick start is off, playing a button sound first if an AudioManager exists. In every other case
 * (tutorial done, quick start, missing player or missing module) the task completes without
 * loading, and it logs an error for a missing object. Otherwise it completes right after
 * LoadTutorial returns.
 */
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;
using Princess.Game.Player;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.Player.Module;

namespace Princess.Game.Startup.Tasks
{
	
	public class StartTutorialTask : StartupTask
	{
		public StartTutorialTask() : base()
		{
		}
		
		public override void Start()
		{
			Log.Info("StartTutorialTask");
			
			if (PlayerData.IsTutorialComplete)
			{
				this.Complete();
				return;
			}
			
			if (Service.Get<ICore>().DebugQuickStart)
			{
				this.Complete();
				return;
			}
			
			GamePlayer player = Service.Get<GamePlayer>();
			
			if (player == null)
			{
				Log.Error("Null game player");
				this.Complete();
				return;
			}
			
			TutorialModule tutorialModule = player.GetModule<TutorialModule>();
			if (tutorialModule == null)
			{
				Log.Error("Null tutorial module");
				this.Complete();
				return;
			}
			
			AudioManager audioManager = Service.Get<AudioManager>();
			if (audioManager != null)
			{
				audioManager.PlaySound("UI/Button");
			}
			
			tutorialModule.LoadTutorial();
			this.Complete();
		}
	}
	
}
