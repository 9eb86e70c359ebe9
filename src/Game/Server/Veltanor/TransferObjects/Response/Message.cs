/*
 * Body of a reward message: a reason string, a Reward of key-amount pairs and a server time.
 * ToJson and FromJson use the same three keys, so a message round-trips. FromJson fills the
 * existing Reward in place, adding to any values it already holds.
 */
using Boomlagoon.JSON;
using Princess.Utils;

using Princess.Utils.Json;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class Message : IJsonSerializable
    {
        public Message()
        {
            Reason = null;
            Reward = new Reward();
            ServerTime = 0;
        }

        public string Reason{ get; set; }
        public Reward Reward{ get; set; }
        public long ServerTime{ get; set; }

        public JSONObject ToJson()
        {
            var json = new JSONObject();
            json["reason"] = Reason;
            json["reward"] = Reward.ToJson();
            json["serverTime"] = ServerTime;
            return json;
        }

        public void FromJson(JSONObject json)
        {
            Reason = (string)json["reason"];
            Reward.FromJson((JSONObject)json["reward"]);
            ServerTime = (long) json["serverTime"];
        }
    }
}
