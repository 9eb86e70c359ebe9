/*
 * Shows the story menu only when the player has no nonzero scalar stored under any content group's
 * Uid; one nonzero value completes the task at once. Otherwise it hides the splash screen and
 * waits for the menu's modal result. It completes immediately instead under debug quick start or
 * when Show returns null.
 */
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;
using System.Collections.Generic;

namespace Princess.Game.Startup.Tasks
{

	public class ShowStoryMenuScreenTask : StartupTask
	{
		public ShowStoryMenuScreenTask() : base()
		{
		}

		public override void Start()
		{
			// intro chapter already played -> don't show story menu

			IEnumerable<ContentGroupItem> contentGroups = Service.Get<GameData>().GetItemsByType<ContentGroupItem>();
			foreach(ContentGroupItem groupItem in contentGroups)
			{
				if(Service.Get<Player.PlayerData>().GetScalar(groupItem.Uid) != 0)
				{
					this.Complete();
					return;
				}
			}

			// The menu is shown and the splash hidden before the quick-start check, so quick start
			// still displays the menu.
			StoryMenuScreen screen = StoryMenuScreen.Show(false,0);

			// Hide the splash screen
			Service.Get<ScreenManager>().HideSplashScreen();

			ICore core = Service.Get<ICore>();
			if (core.DebugQuickStart)
			{
				this.Complete();
				return;
			}

			if (screen == null)
			{
				Log.Error("Story menu screen was not found.  It should have been created by PreloadStartupScreensTask");
				this.Complete();
				return;
			}

			screen.Visible = true;
			screen.OnModalResult += delegate(object x, object story)
			{
				this.Complete();
			};
		}
	}

}
