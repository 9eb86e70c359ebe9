using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Utils;
using Princess.Utils.Startup;

namespace Princess.Game.Startup.Tasks
{
	
	/// <summary>
	/// Task that shows or hides the loading screen and hides the splash screen.
	/// </summary>
	public class SetLoadingScreenVisibilityTask : StartupTask
	{
		/// <summary>
		/// Chosen at construction; true shows the loading screen, false hides it.
		/// </summary>
		private bool visible;

		/// <summary>
		/// Sets the visibily of the loading screen.
		/// </summary>
		/// <param name="visible">Whether the loading screen should be shown (true) or hidden (false)</param>
		public SetLoadingScreenVisibilityTask(bool visible = true) : base()
		{
			this.visible = visible;
		}
		
		public override void Start()
		{
			if (this.visible)
			{
				Service.Get<ScreenManager>().ShowLoadingScreen();
			}
			else
			{
				Service.Get<ScreenManager>().HideLoadingScreen();
			}
			// The splash screen is hidden in both cases.
			Service.Get<ScreenManager>().HideSplashScreen();
			this.Complete();
		}
	}
	
}
