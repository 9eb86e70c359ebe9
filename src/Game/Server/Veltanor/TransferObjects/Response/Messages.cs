/*
 * Side data returned with a command response: a Delta of value changes and a Rewards list. Both
 * are created in the constructor, and FromJson fills them in place, touching only the keys that
 * are present, so a missing "delta" or "rewards" leaves the existing contents. ToJson skips either
 * member only if it was set to null.
 */
using Boomlagoon.JSON;

using Princess.Utils.Json;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class Messages : IJsonSerializable
    {
        public Messages()
        {
            Delta = new Delta();
            Rewards = new Rewards();
        }

        public  Delta Delta{ get; set; }
        public  Rewards Rewards { get; set; }

        public JSONObject ToJson()
        {
            var json = new JSONObject();
            if (Delta != null)
            {
                json.Add("delta", Delta.ToJson());
            }
            if (Rewards != null)
            {
                json.Add("rewards", Rewards.ToJsonArray());
            }
            return json;
        }

        public void FromJson(JSONObject json)
        {
            if (json == null)
            {
                return;
            }

            if (json.ContainsKey("delta"))
            {
                Delta.FromJson((JSONObject)json["delta"]);
            }

            if (json.ContainsKey("rewards"))
            {
                var rewards = json["rewards"]; 
                Rewards.FromJsonArray((JSONArray)rewards);
            }
        }
    }
}
