/*
 * A set of reward amounts keyed by name, serialized as a flat JSON object of integers. FromJson
 * and AddValueKeyPairs both add to Values without clearing it, and Dictionary.Add throws if a key
 * is already present.
 */
using System.Collections.Generic;

using Boomlagoon.JSON;

using Princess.Utils.Json;
using Princess.Utils.Diagnostics;
using Princess.Game.Data;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class Reward : IJsonSerializable
    {
        public Dictionary<string, int> Values = new Dictionary<string, int>();

        public Reward()
        {
        }

        public JSONObject ToJson()
        {
            var value = new JSONObject();
            foreach (var entry in Values)
            {
                value[entry.Key] = entry.Value;
            }
            return value;
        }

        public void FromJson(JSONObject json)
        {
            foreach (var entry in json)
            {
               Values.Add(entry.Key, (int)entry.Value);
            }
        }

        public void AddValueKeyPairs(IEnumerable<string> pairs)
        {
            foreach (string pair in pairs)
            {
                int amount = 0;
                string key = null;
                GameData.ScalarOperation op = GameData.ScalarOperation.Add;
                GameData.ParseReward(pair, out amount, out key, out op);
                // Pairs whose parsed operation is not Add are skipped; the amount is stored
                // whatever its sign, and CommandResponse.Rewards later drops non-positive amounts.
                if (op != GameData.ScalarOperation.Add)
                {
                    continue;
                }

                Values.Add(key, amount);
            }
        }
    }
}
