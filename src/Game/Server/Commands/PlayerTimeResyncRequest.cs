/*
 * Serializes a body holding only playerId, so the action name alone carries the request's meaning.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerTimeResyncRequest : PlayerIdRequest
	{
		public PlayerTimeResyncRequest() {}
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["playerId"] = PlayerId;

			return json;
		}
	}
}
