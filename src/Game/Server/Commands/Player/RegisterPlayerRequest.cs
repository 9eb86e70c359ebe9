/*
 * Serializes player id, secret and request token, writing each key without a null check.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands.Player
{
    public class RegisterPlayerRequest : AbstractRequest
    {
        public RegisterPlayerRequest() { }

        /// <summary>
        /// PlayerId of type string
        /// </summary>
        public string PlayerId { get; set; }

        public string Secret { get; set; }

        public string RequestToken { get; set; }

        public override JSONObject ToJson()
        {
            JSONObject json = new JSONObject();
            json["playerId"] = PlayerId;
            json["secret"] = Secret;
            json["requestToken"] = RequestToken;
            // Secret is cleared once copied into the JSON, so the object stops holding it and a
            // second ToJson call writes null.
            Secret = null;
            return json;
        }
    }
}
