/*
 * Defines a startup task whose constructor only calls the base constructor and whose Start
 * override has an empty body.
 */
using Princess.Utils;
using Princess.Utils.Startup;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Commands.Test;
using Princess.Game.Player;

namespace Princess.Utils.Startup.Tasks
{
    public class ServerResetPlayerDataTask : StartupTask
    {
		public ServerResetPlayerDataTask() : base()
		{
		}

        public override void Start()
		{

		}
    }

}
