/*
 * Sends only the player id under the player.time.resync action; SimulateResponse hands back the
 * response object as constructed, with nothing filled in by this class.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerTimeResyncCommand : GameCommand<PlayerTimeResyncRequest, PlayerTimeResyncResponse>
	{
		public const string					ACTION						= "player.time.resync";
		
		public PlayerTimeResyncCommand(string playerId, OnCompleteCallback callback)
			: base(ACTION, new PlayerTimeResyncRequest(), new PlayerTimeResyncResponse())
		{
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}
		
		public override CommandResponse SimulateResponse()
		{
			return Response;
		}
	}
}
