/*
 * Hides the splash screen and makes the existing TitleScreen visible, then completes when the
 * title screen raises its modal result. Debug quick start completes immediately without touching
 * either screen.
 */
using Princess.Assets;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Startup;
using UnityEngine;

namespace Princess.Game.Startup.Tasks
{
	public class ShowTitleScreenTask : StartupTask
	{
		public ShowTitleScreenTask() : base()
		{
		}

		public override void Start()
		{

			ICore core = Service.Get<ICore>();
			if (core.DebugQuickStart)
			{
				this.Complete();
				return;
			}

			Service.Get<ScreenManager>().HideSplashScreen();

			TitleScreen titleScreen = Service.Get<ScreenManager>().GetScreen<TitleScreen>();
			titleScreen.Visible = true;
			titleScreen.OnModalResult += delegate
			{
				this.Complete();
			};
		}
	}

}
