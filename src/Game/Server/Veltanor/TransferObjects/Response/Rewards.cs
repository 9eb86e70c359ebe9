/*
 * List of reward messages from a response. Messages uses the array form in both directions:
 * ToJsonArray writes each entry, and FromJsonArray clears the list and reads it back. FromJson
 * instead takes an object whose property values are reward messages, ignores the property names
 * and appends to the list. ToJson always throws.
 */
using System;

using System.Collections.Generic;

using Boomlagoon.JSON;

using Princess.Utils.Json;
using Princess.Utils.Diagnostics;
using Princess.Game.Data;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class Rewards : IJsonSerializable
    {
        public Rewards()
        {
            RewardMessages = new List<RewardMessage>();
        }

        public List<RewardMessage> RewardMessages{ get; set; }
      
        public JSONObject ToJson()
        {
            throw new NotImplementedException();
        }

        public JSONArray ToJsonArray()
        {
            var value = new JSONArray();
            foreach (RewardMessage reward in RewardMessages)
            {
                value.Add(reward.ToJson());
            }
            return value;
        }

        public void FromJsonArray(JSONArray json)
        {
            // Clearing happens before the null check, so a null array leaves the list empty.
            RewardMessages.Clear();

            if (json == null)
            {
                return;
            }

            foreach (var entry in json)
            {
                RewardMessage rewardMessage = new RewardMessage();
                rewardMessage.FromJson((JSONObject)entry);
                RewardMessages.Add(rewardMessage);
            }
        }

        public void FromJson(JSONObject json)
        {
            foreach (var entry in json)
            {
                RewardMessage rewardMessage = new RewardMessage();
                rewardMessage.FromJson((JSONObject)entry.Value);
                RewardMessages.Add(rewardMessage);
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
                if (op != GameData.ScalarOperation.Add)
                {
                    continue;
                }

                // Each pair becomes its own message with a single-entry reward, so two pairs give
                // two RewardMessages, which CommandResponse.Rewards flattens back into strings.
                var message = new RewardMessage();
                message.Message.Reward.Values.Add(key, amount);
                RewardMessages.Add(message);
            }
        }
    }
}
