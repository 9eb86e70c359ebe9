/*
 * Sends a plain PlayerIdRequest under player.getSyncContent. It overrides nothing, so simulation
 * and failure handling come from GameCommand: a simulated reply gets status 0, and a failure sends
 * a throttled BI event and yields Desync.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Asset;
using Princess.Utils.Diagnostics;


namespace Princess.Game.Server.Commands.Player
{
	public class GetSyncContentCommand : GameCommand<PlayerIdRequest, GetSyncContentResponse>
	{
		public const string ACTION = "player.getSyncContent";
		
		#region Constructors
		public GetSyncContentCommand(PlayerIdRequest request): base(ACTION, request, new GetSyncContentResponse())
		{
		}
		#endregion
	}
}
