/*
 * Passes the constructor's timer name to BI.StartTimer and completes at once, without waiting on
 * anything.
 */
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Game.Tutorial;
using Princess.Utils;
using Princess.Utils.Startup;

namespace Princess.Game.Startup.Tasks
{
	
	public class StartTimingTask : StartupTask
	{
		private string timerName;

		public StartTimingTask(string timerName) : base()
		{
			this.timerName = timerName;
		}
		
		public override void Start()
		{
			Service.Get<BI>().StartTimer(this.timerName);
			this.Complete();
		}
        
	}
	
}
