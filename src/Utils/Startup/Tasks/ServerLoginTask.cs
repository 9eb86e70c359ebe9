/*
 * Subscribes to the server API's FinishedAuthentication event, starts login, and settles the task
 * when the event delivers a status code. The handler unsubscribes first, so one login attempt is
 * handled only once. Status 1009 shows a ForceUpdateScreen and kills the whole startup. Any other
 * nonzero status, or a login result missing its JSON, fails as a network error, and zero with
 * result data completes the task.
 */
using Princess.Game.Server.Veltanor;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;
using Princess.Game.UX.Screens;

namespace Princess.Utils.Startup.Tasks
{
	/// <summary>
	/// Login to the server.
	/// </summary>
	public class ServerLoginTask : StartupTask
	{

		public ServerLoginTask() : base()
		{
		}

		protected override int NumberOfRetries
		{
			get
			{
				return 3;
			}
		}

		public override void Start()
		{
			this.Description = "Starting Login Process";

			IServerAPI server = Service.Get<IServerAPI>();

			server.FinishedAuthentication += this.OnFinishedAuthentication;
			server.StartLoginProcess();
		}

		private void OnFinishedAuthentication(uint status)
		{
			IServerAPI server = Service.Get<IServerAPI>();
			server.FinishedAuthentication -= this.OnFinishedAuthentication;

			if (status == 1009u)
			{
				this.FailedClientTooOld("Client version too old {0}", "1.9.3.231979");
				return;
			}

			if (status != 0u)
			{
				this.FailedNetwork(status, "Unable to login to Server, result code: {0}", status);
				return;
			}

			if (server.LoginResult == null  ||  server.LoginResult.ResultJSON == null)
			{
				// Here the server reported status 0, but there is no result data, so 9908 is
				// reported as the status.
				this.FailedNetwork(9908u, "Unable to login to Server, response data not found");
				return;
			}

			this.Complete();
		}

		private void FailedClientTooOld(string message, params object[] args)
		{
			if (!string.IsNullOrEmpty(message))
			{
				message = string.Format(message, args);
				Log.Critical(message);
			}

			ForceUpdateScreen forceUpdateScreen = new ForceUpdateScreen("su_str_error_client_too_old_message", message);
			forceUpdateScreen.Load();
			this.Startup.KillStartup();
		}

	}

}
