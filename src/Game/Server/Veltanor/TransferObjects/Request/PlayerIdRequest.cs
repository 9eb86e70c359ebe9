/*
 * Request whose args hold a single value, the player id, under the "playerId" key; the id is set
 * through the property after construction.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Request
{
    /// <summary>
    /// Player id request.
    /// </summary>
    public class PlayerIdRequest : AbstractRequest
	{
        public PlayerIdRequest()
        {
        }

        public string PlayerId { get; set; }

        public override JSONObject ToJson()
		{
            JSONObject json = new JSONObject();
            json["playerId"] = PlayerId;
			return json;
		}
	}
}
