/*
 * Sends a caller-built GeneratePlayerRequest under the action auth.preauth.generatePlayer and
 * parses the reply into a GeneratePlayerResponse, adding no callback beyond the save-data one from
 * GameCommand.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class GeneratePlayerCommand : GameCommand<GeneratePlayerRequest, GeneratePlayerResponse>
	{
		private const string ACTION = "auth.preauth.generatePlayer";
		
		#region MessageCommand Overrides
		public override CommandSimulationType SimulationType
		{
			get
			{
				return CommandSimulationType.None;
			}
		}
		#endregion
		
		#region Constructors
		/// <summary>
		/// Unlike most commands here, the request arrives fully built rather than being filled from
		/// constructor arguments.
		/// </summary>
		public GeneratePlayerCommand(GeneratePlayerRequest request) : base(ACTION, request, new GeneratePlayerResponse())
		{
		}
		#endregion
	}
}
