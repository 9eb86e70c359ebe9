/*
 * Parses the row's "weightedRewards" text into reward/weight pairs during Init, and RollForReward
 * picks one reward key with probability proportional to its weight. The text is a list of
 * "reward,weight" tokens separated by spaces. Malformed tokens are logged and skipped rather than
 * failing the item. Init must run before RollForReward; until then WeightedRewards is null and a
 * roll returns an empty string.
 */
using System.Collections.Generic;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class WeightedRewardItem : GameItem
    {
        public WeightedRewardItem(Row row, Catalog catalog)
            : base(row, catalog)
        {
            // Only the raw text is stored here; it is parsed later in Init, after base
            // initialisation.
            weightedRewardStrings = row.TryGetString("weightedRewards");
        }

        public List<KeyValuePair<string, uint>> WeightedRewards { get; private set; }

        public override void Init()
        {
            base.Init();

            // The list is created before any validation, so an item with missing data still ends
            // up with an empty list instead of null.
            WeightedRewards = new List<KeyValuePair<string, uint>>();

            if (weightedRewardStrings == null || weightedRewardStrings.Length == 0)
            {
                Log.Error($"Weighted reward string does not contain data. [{Uid}]");
                return;
            }

            // Empty entries are dropped, so "gem,3  coin,1" with a double space still yields
            // exactly two tokens.
            var strings = weightedRewardStrings.Split(new[]{' '}, System.StringSplitOptions.RemoveEmptyEntries);
            if (strings == null || strings.Length == 0)
            {
                Log.Error($"Weighted reward string does not contain data. [{Uid}]");
                return;
            }

            foreach (var s in strings)
            {
                // A token must split into exactly two non-empty parts: "gem,3,x" is rejected, and
                // so is "gem," because its empty weight part is removed.
                var rewardAndWeight = s.Split(new[]{','}, System.StringSplitOptions.RemoveEmptyEntries);
                if (rewardAndWeight.Length != 2)
                {
                    Log.Error($"Weighted reward string does not contain reward and weight. [{Uid}] string={s}");
                    continue;
                }

                uint weight = 0;
                if (!uint.TryParse(rewardAndWeight[1], out weight))
                {
                    Log.Error($"Weighted reward string does not have valid unsigned integer weight [{Uid}] string={s}");
                    continue;
                }

                // Zero weights are skipped so that every kept entry covers at least one value of
                // the roll.
                if (weight == 0)
                {
                    Log.Error($"Weighted reward string has a zero weight [{Uid}] string={s}");
                    continue;
                }

                if (string.IsNullOrEmpty(rewardAndWeight[0]))
                {
                    Log.Error($"Weighted reward string has an invalid reward entry [{Uid}] string={s}");
                    continue;
                }

                WeightedRewards.Add(new KeyValuePair<string, uint>(rewardAndWeight[0], weight));
            }
        }

        // Pick an entry from the weighted list and return its value
        public string RollForReward()
        {
            if (WeightedRewards == null || WeightedRewards.Count == 0)
            {
                Log.Error($"Weighted rewards item has no rewards: {Uid}");
                return string.Empty;
            }

            uint totalWeight = 0;
            foreach (var wr in WeightedRewards)
            {
                totalWeight += wr.Value;
            }

            // Unity's integer Range excludes its upper bound, so rand falls in 1..totalWeight.
            // With weights 3 and 1, the total is 4: rolls 1-3 pick the first entry and a roll of 4
            // picks the second.
            var rand = UnityEngine.Random.Range(1, (int)totalWeight + 1);
            uint accumulatedWeight = 0;

            foreach (var wr in WeightedRewards)
            {
                accumulatedWeight += wr.Value;
                // The first entry whose running sum reaches rand wins, so each entry covers a span
                // of rolls as wide as its weight.
                if (accumulatedWeight >= rand)
                {
                    return wr.Key;
                }
            }

            // Shouldn't reach here, return the last entry
            return WeightedRewards[WeightedRewards.Count - 1].Key;
        }

        private string weightedRewardStrings;
    }
}
