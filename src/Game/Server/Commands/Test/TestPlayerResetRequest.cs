/*
 * Serializes playerId and the createPlayer flag; the flag is always written, so false is sent
 * explicitly rather than omitted.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands.Test
{
	public class TestPlayerResetRequest : PlayerIdRequest
	{
		public TestPlayerResetRequest() {}

        public bool CreatePlayer  { get; set; }

		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["playerId"] = PlayerId;
            json["createPlayer"] = CreatePlayer;
			return json;
		}
	}

}
