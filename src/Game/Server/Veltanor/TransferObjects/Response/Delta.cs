/*
 * Accumulates changes to player values, keyed as "bag.key" strings with scalars under the
 * "scalars" bag, plus a list of entity changes read from the server. Modify adds to any existing
 * amount, so repeated calls sum. SetScalar turns a target total into a change by subtracting the
 * last server value known to PlayerData. ToJson writes only the scalar map, and FromJson rebuilds
 * it from the server's flat object, pulling the "entities" array out into EntityDelta objects.
 */
using System;
using System.Collections.Generic;

using Boomlagoon.JSON;
using UnityEngine;

using Princess.Utils;
using Princess.Utils.Json;
using Princess.Utils.Diagnostics;
using Princess.Game.Player;
using Princess.Game.Data;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class Delta : IJsonSerializable
    {
        private Dictionary<string, long> values = new Dictionary<string, long>();
        public Dictionary<string, long> Values{ get { return values; } }

        private List<EntityDelta> entities = new List<EntityDelta>();

        public List<EntityDelta>Entities { get { return entities; } }

        public JSONObject ToJson()
        {
            JSONObject json = new JSONObject();

            foreach (var scalar in Values)
            {
                // Values are written as doubles; entity changes are not serialized.
                json[scalar.Key] = (double) scalar.Value;
            }

            return json;
        }

        public void FromJson(JSONObject json)
        {
            Values.Clear();

            if (json == null)
            { 
                //delta was null, nothing to do
                return;
            }

            foreach (var entry in json)
            {
                // Every key other than "entities" must hold a number, since it is cast to long.
                if (entry.Key == "entities")
                {
                    var entityArray = entry.Value.Array;
                    foreach (var entityEntry in entityArray)
                    {
                        var entityDelta = new EntityDelta();
                        entityDelta.FromJson((JSONObject)entityEntry);
                        entities.Add(entityDelta);
                    }
                }
                else
                {
                    Values.Add(entry.Key, (long)entry.Value);
                }
            }
        }

        public void Modify(string bag, string key, long value)
        {
            // For example, Modify("items", "sword", 2) updates the key "items.sword".
            Modify(string.Format("{0}.{1}", bag, key), value);
        }

        public void ModifyScalar(string key, long value)
        {
            Modify(string.Format("{0}.{1}", "scalars", key), value);
        }

        public void SetScalar(string key, long value)
        {
            //Sets what the total should be
            long current = 0;
            // Without a registered PlayerData the current total counts as zero, and the full
            // target is added.
            PlayerData playerData = Service.Get<PlayerData>();
            if (playerData != null)
            {
                current = playerData.GetLastKnownServerScalar(key);
            }

            // With a last known total of 40 and a target of 100, the change recorded is +60; a
            // change already pending for the key is added to, not replaced.
            ModifyScalar(key, (value - current));
        }

        public void Modify(string key, long value)
        {
            long prev = 0;
            // A missing key starts at the given amount; Modify("scalars.gold", 10) followed by
            // Modify("scalars.gold", -3) leaves 7.
            if (!Values.TryGetValue(key, out prev))
            {
                Values.Add(key, value);
                return;
            }

            Values[key] += value;
        }

        public long GetScalar(string key)
        {
            return Get(string.Format("{0}.{1}", "scalars", key));
        }

        public long Get(string key)
        {
            long value = 0;
            // Missing keys read as zero, so an absent entry and a zero net change look the same.
            Values.TryGetValue(key, out value);
            return value;
        }

        /// <summary>
        /// Skips entries with no key, a non-positive amount or a non-Add operation; with isAddition
        /// false the amounts are subtracted as costs.
        /// </summary>
        public void ApplyRewardScalars(IEnumerable<string> rewards, bool isAddition = true)
        {
            foreach (var reward in rewards)
            {
                int rewardValue = 0;
                string rewardKey = null;
                GameData.ScalarOperation op = GameData.ScalarOperation.Add;
                GameData.ParseReward(reward, out rewardValue, out rewardKey, out op);

                if (string.IsNullOrEmpty(rewardKey)
                    || rewardValue <= 0
                    || op != GameData.ScalarOperation.Add)
                {
                    continue;
                }

                // rewardValue is always positive at this point, so isAddition alone decides the
                // sign.
                if (isAddition)
                {
                    ModifyScalar(rewardKey, rewardValue);
                }
                else
                {
                    ModifyScalar(rewardKey, -rewardValue);
                }
            }
        }

        public void ModifyValueKeyPairs(string bag, IEnumerable<string> pairs, bool isReward = true)
        {
            foreach (var pair in pairs)
            {
                int rewardValue = 0;
                string rewardKey = null;
                GameData.ScalarOperation op = GameData.ScalarOperation.Add;
                GameData.ParseReward(pair, out rewardValue, out rewardKey, out op);

                // Unlike ApplyRewardScalars, empty keys and zero or negative amounts are not
                // filtered out; only non-Add operations are skipped.
                if (op != GameData.ScalarOperation.Add)
                {
                    continue;
                }

                if (isReward)
                {
                    Modify(bag, rewardKey, rewardValue);
                }
                else
                {
                    Modify(bag, rewardKey, -rewardValue);
                }
            }
        }
    }
}
