/*
 * Serializes playerId, the blob JSON nested as an object under "blob", and the flag under
 * "receivedForceUpdate"; both fields are public and can change until ToJson runs.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerUpdateAsyncBlobRequest : PlayerIdRequest
	{
		public JSONObject BlobData;
		public bool ReceivedForceUpdateFlag;

		public PlayerUpdateAsyncBlobRequest() {}
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["playerId"] = PlayerId;
			json["blob"] = BlobData;
			json["receivedForceUpdate"] = ReceivedForceUpdateFlag;
			return json;
		}
	}

}
