using Princess.Utils;
using Princess.Utils.Startup;
using Princess.Game.UX.Screens;

namespace Princess.Utils.Startup.Tasks
{

	/// <summary>
	/// Task that shows the activity indicator.
	/// </summary>
	public class ShowActivityIndicatorTask : StartupTask
	{
		public ShowActivityIndicatorTask() : base()
		{
		}
		
		/// <summary>
		/// Completes at once; the indicator stays shown after the task ends.
		/// </summary>
		public override void Start()
		{
			ActivityIndicator.ShowIndicator();
			this.Complete();
		}

	}

}
