/*
 * Runs the age-gate step of startup. A player with a positive age is sent to BI.SendAgeGateAction
 * and skipped; otherwise the CoppaScreen is shown and the task waits for its modal result. Every
 * path ends in Done, which closes the screen if it is still open, swaps the menu music for the
 * switch track and completes the task.
 */
using Princess.Game.BILogging;
using Princess.Game.Player;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Startup;

namespace Princess.Game.Startup.Tasks
{

	public class ShowCoppaScreenTask : StartupTask
	{
		public ShowCoppaScreenTask() : base()
		{
		}

		public override void Start()
		{
			ICore core = Service.Get<ICore>();
			// Quick start skips the screen but still goes through Done, so the music change still
			// happens.
			if (core.DebugQuickStart)
			{
				this.Done();
				return;
			}

			// if age is not set by default (-1), then show coppa age gate
			if (Service.Get<GamePlayer>().Age > 0)
			{
				Service.Get<BI>().SendAgeGateAction(Service.Get<GamePlayer>().Age);
				this.Done();
			}
			else
			{
				CoppaScreen screen = Service.Get<ScreenManager>().GetOrCreateScreen<CoppaScreen>();
				screen.Visible = true;
				screen.OnModalResult += delegate
				{
					this.Done();
				};
				screen.Load();

				// Hide the splash screen
				Service.Get<ScreenManager>().HideSplashScreen();

				// Play menu music
				Service.Get<AudioManager>().PlayMusic(true, "MUS/Menu");
			}
		}

		private void Done()
		{
			CoppaScreen coppaScreen = Service.Get<ScreenManager>().GetScreen<CoppaScreen>();
			if (coppaScreen != null && !coppaScreen.IsClosed)
			{
				coppaScreen.Close();
			}

			// switch music
			Service.Get<AudioManager>().PlayMusic(false,"MUS/Menu");
			Service.Get<AudioManager>().PlayMusic(true,"MUS/Switch");

			Complete();
		}

	}

}
