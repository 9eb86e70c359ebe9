/*
 * Resets the player on the server once, when the PlayerPrefs key ServerOverrideReset holds "yes".
 * The key is set to "no" before the reset is sent, so the reset isn't repeated on the next startup
 * even if it fails. The task completes right after queuing the command, without waiting. The
 * response callback later resets the game on status 0 or logs an error.
 */
using Princess.Utils;
using Princess.Utils.Startup;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Commands.Test;
using Princess.Game.Player;
using UnityEngine;

namespace Princess.Utils.Startup.Tasks
{
    public class ServerOverrideStartupTask : StartupTask
    {
		public override void Start()
		{
			if(!PlayerPrefs.HasKey ("ServerOverrideReset"))
			{
				Complete();
				return;
			}

			if(PlayerPrefs.GetString("ServerOverrideReset") != "yes")
			{
				Complete();
				return;
			}

			PlayerPrefs.SetString("ServerOverrideReset", "no");

			GamePlayer gamePlayer = Service.Get<GamePlayer>();

			if(gamePlayer == null)
			{
				Log.Error("Unable to reset player!");
			}
			else
			{
				TestPlayerResetCommand command = new TestPlayerResetCommand(gamePlayer.PlayerId, delegate(TestPlayerResetResponse response) {
					if(response.Status == 0u)
					{
						Log.Info("Server API - Player Reset Successfully {0}", response.Status);
						Utilities.ResetGame();
					}
					else
					{
						Log.Error("Server API - And error has occurred while trying to reset players data {0}", response.Status);
					}
				});
				Service.Get<IServerAPI>().Async(command);
			}

			Complete();
		}

    }

}
