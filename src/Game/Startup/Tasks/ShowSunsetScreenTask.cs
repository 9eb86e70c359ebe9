/*
 * Shows the SunsetScreen during startup and completes once the screen raises its modal result, or
 * right away under debug quick start. Both paths go through Done, which closes the screen only if
 * it exists and isn't already closed.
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
	public class ShowSunsetScreenTask : StartupTask
	{
		public ShowSunsetScreenTask() : base()
		{
		}

		public override void Start()
		{
			ICore core = Service.Get<ICore>();
			if (core.DebugQuickStart)
			{
				this.Done();
				return;
			}

			SunsetScreen screen = Service.Get<ScreenManager>().GetOrCreateScreen<SunsetScreen>();
			screen.Visible = true;
			screen.OnModalResult += delegate
			{
				this.Done();
			};
			screen.Load();
		}

		private void Done()
		{
			SunsetScreen coppaScreen = Service.Get<ScreenManager>().GetScreen<SunsetScreen>();
			if (coppaScreen != null && !coppaScreen.IsClosed)
			{
				coppaScreen.Close();
			}

			Complete();
		}

	}

}
