/*
 * Serializes a body holding only playerId, the single field the tutorial-complete action sends.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerTutorialCompleteRequest : PlayerIdRequest
	{
		public PlayerTutorialCompleteRequest() {}
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["playerId"] = PlayerId;

			return json;
		}
	}

}
