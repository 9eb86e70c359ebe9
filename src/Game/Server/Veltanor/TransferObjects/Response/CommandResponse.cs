/*
 * Base response for a command, filled by FromJson from one server result entry. It reads the
 * request id, optional messages (delta and rewards), the result payload normalized into a
 * JSONObject, the status code, and optional reason and raw error text. Rewards flattens the reward
 * messages into "amount*key" strings. ToJson always throws, so responses are read but never
 * written.
 */
using System;

using Boomlagoon.JSON;

using Princess.Utils.Json;
using System.Collections.Generic;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    /// <summary>
    /// Command response.
    /// </summary>
    public class CommandResponse : IJsonSerializable
	{
        public CommandResponse ()
        {
            // Messages is created up front, so Rewards can walk it even when the server sent no
            // messages key.
            Messages = new Messages();
        }

        public uint RequestId { get; set; }
        public Messages Messages { get; set; }
        public JSONObject ResultJSON { get; set; }
        public uint Status { get; set; }
        public string Reason { get; set; }
        public string RawError { get; set; }

        public JSONObject ToJson()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Parses the response from Json.
        /// </summary>
        /// <param name="jsonValue">Json.</param>
        public virtual void FromJson(JSONObject jsonValue)
        {
            RequestId = (uint)jsonValue["requestId"];
            if (jsonValue.ContainsKey("messages"))
            {
                Messages.FromJson((JSONObject)jsonValue["messages"]);
            }
            // Scalar and array results are wrapped under a key named for their type so callers
            // handle one shape: a result of 5 becomes {"number":5} and a string "ok" becomes
            // {"string":"ok"}; any other value type throws.
            JSONValue resultValue = jsonValue["result"];
            switch (resultValue.Type)
            {
                case JSONValueType.Object:
                case JSONValueType.Null:
                    ResultJSON = (JSONObject)resultValue;
                    break;
                case JSONValueType.String:
                    ResultJSON = new JSONObject();
                    ResultJSON.Add("string", resultValue.Str);
                    break;
                case JSONValueType.Number:
                    ResultJSON = new JSONObject();
                    ResultJSON.Add("number", resultValue.Number);
                    break;
                case JSONValueType.Boolean:
                    ResultJSON = new JSONObject();
                    ResultJSON.Add("boolean", resultValue.Boolean);
                    break;
                case JSONValueType.Array:
                    ResultJSON = new JSONObject();
                    ResultJSON.Add("array", resultValue.Array);
                    break;
                default:
                    throw new NotImplementedException();
            }
            Status = (uint)jsonValue["status"];
            // Reason and RawError keep their previous values when these keys are absent.
            if (jsonValue.ContainsKey ("reason")) {
              Reason = (string)jsonValue["reason"];
            }
            if (jsonValue.ContainsKey ("rawError")) {
              RawError = (string)jsonValue["rawError"];
            }
        }

        public List<string> Rewards()
        {
            var rewards = new List<string>();
            foreach (var rewardMessage in Messages.Rewards.RewardMessages)
            {
                foreach (var reward in rewardMessage.Message.Reward.Values)
                {
                    // Zero and negative amounts are dropped; with Values {"gems":5,"coins":0} the
                    // list gains only "5*gems".
                    if (reward.Value > 0)
                    {
                        string formattedReward = string.Format(
                            "{0}*{1}", reward.Value, reward.Key);
                        rewards.Add(formattedReward);
                    }
                }
            }
            return rewards;
        }
    }
}
