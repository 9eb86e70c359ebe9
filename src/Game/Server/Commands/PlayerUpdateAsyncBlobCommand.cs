/*
 * Sends a player's blob JSON together with whether a force-update flag was received, under the
 * player.update.async.blob action. SimulationType reports None, and SimulateResponse returns the
 * response object unchanged.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerUpdateAsyncBlobCommand : GameCommand<PlayerUpdateAsyncBlobRequest, PlayerUpdateAsyncBlobResponse>
	{
		public const string ACTION = "player.update.async.blob";
		
		public PlayerUpdateAsyncBlobCommand(string playerId, JSONObject blobData, bool receivedForceUpdateFlag, OnCompleteCallback callback)
			: base(ACTION, new PlayerUpdateAsyncBlobRequest(), new PlayerUpdateAsyncBlobResponse())
		{
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
			Request.BlobData = blobData;
			// The flag is passed through untouched and serialized as receivedForceUpdate.
			Request.ReceivedForceUpdateFlag = receivedForceUpdateFlag;
		}
		
		public override CommandSimulationType SimulationType
		{
			get { return CommandSimulationType.None; }
		}
		
		public override CommandResponse SimulateResponse()
		{
			return Response;
		}
	}
}
