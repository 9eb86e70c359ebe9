/*
 * Holds the data for one step of a sequence, all read in the row constructor: rewards, event
 * rewards, cost, repeat count, wait and action times, crafting list, ready indicator and an
 * auto-collect tag. The nested Instance carries per-run state for a step. That state covers how
 * many times the step has repeated, an optional construction time that replaces the action time, a
 * remaining-time value and a reward pre-rolled from the owner's weighted table.
 * SequenceItem.Instance calls End on the current step instance and advances only when it returns
 * true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Princess.Game.World;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Data.Items 
{
    public class SequenceStepItem : GameItem 
    {
        /// <summary>
        /// Base and event reward lists; Rewards picks eventRewards while the item counts as an
        /// active event item.
        /// </summary>
        private List<string> rewards;
        private List<string> eventRewards;
        private int repeatCount;
        private float waitTime;
        private float actionTime;
        private bool autoCollect;
        private string craftingList;
        private List<string> cost;
        private string readyIndicator;

        /// <summary>
        /// Leaves every step field unset; only the row constructor fills in the step data.
        /// </summary>
        public SequenceStepItem() :base()
        {

        }

        public SequenceStepItem(Utils.MetaData.Row json, Utils.MetaData.Catalog jsonCatalog, string eventUid = "", EntityItem entity = null) : base(json, jsonCatalog) { 
            rewards = json.TryGetArrayOfStrings("rewards");
            eventRewards = json.TryGetArrayOfStrings("eventRewards");
            // Clamped to at least 1, so a missing, zero or negative repeatCount in the data
            // becomes 1.
            repeatCount = System.Math.Max(1, json.TryGetInt("repeatCount"));
            waitTime = json.TryGetFloat("waitTime");
            actionTime = json.TryGetFloat("actionTime");
            actionActivity = json.TryGetString("actionActivity");
            cost = json.TryGetArrayOfStrings("cost");
            readyIndicator = json.TryGetString("readyIndicator");
            craftingList = json.TryGetString("craftingList");
            // Auto-collect comes from the @AUTO_COLLECT tag, not from a column.
            autoCollect = HasTag("@AUTO_COLLECT");

            EventUid = eventUid;
            Owner = entity;
        }

        public string actionActivity { get; private set; }
        public ReadOnlyCollection<string> Cost { get { return cost != null ? cost.AsReadOnly() : null; } }

        public ReadOnlyCollection<string> Rewards 
        { 
            get 
            {
                // When IsActiveEventItem holds, eventRewards is returned even if it is null, with
                // no fallback to rewards.
                if(IsActiveEventItem)
                {
                    return eventRewards != null ? eventRewards.AsReadOnly() : null;
                }
                return rewards != null ? rewards.AsReadOnly() : null;
            }
        }

        public int RepeatCount { get { return repeatCount; } }
        public float ActionTime { get { return actionTime; } }
        public EntityItem Owner { get; private set; }

        // MARK: - instance

        public class Instance : ISequenceStepItem 
        {
            public SequenceStepItem item;

            public int currentRepeatCount;
            /// <summary>
            /// When set, ActionTime returns constructionTime instead of the step's own actionTime.
            /// </summary>
            private bool hasConstructionState;
            private float constructionTime;
            /// <summary>
            /// A reward rolled once per instance from the owner's weighted table; Rewards prefers
            /// it over the item's lists.
            /// </summary>
            private List<string> storedWeightedReward;

            public Instance(SequenceStepItem item) 
            {
                this.item = item;
                hasConstructionState = false;
                currentRepeatCount = 0;
                // RemainingTime starts at -1, and its public setter leaves updates to the caller.
                RemainingTime = -1;
                InitWeightedReward();
            }

            public Instance(SequenceStepItem item, bool hasConstructionState, float constructionTime) 
            {
                this.item = item;
                this.hasConstructionState = hasConstructionState;
                this.constructionTime = constructionTime;
                currentRepeatCount = 0;
                RemainingTime = -1;
                InitWeightedReward();
            }

            private void InitWeightedReward()
            {
                // Rolling here, only once, keeps the reward stable for the life of this instance,
                // so it does not change on each read of Rewards.
                if(item.Owner != null && item.Owner.HasWeightedReward)
                {
                    storedWeightedReward = new List<string>();
                    //Pre-roll the reward for the item
                    storedWeightedReward.Add(item.Owner.WeightedRewardItem.RollForReward());
                }
            }

            public ReadOnlyCollection<string> Cost { get { return item.Cost; } }

            public ReadOnlyCollection<string> Rewards 
            { 
                get 
                {
                    if(storedWeightedReward != null && storedWeightedReward.Count > 0)
                    {
                        return storedWeightedReward.AsReadOnly();
                    }
                    return item.Rewards; 
                } 
            }

            public bool UsesCrafting { get { return item.HasTag("@CRAFTING"); } }

            public bool HasTag(string tag) 
            {
                return item.HasTag(tag);
            }

            public bool CanPayCost 
            { 
                get 
                {
                    // Checks the step's cost list through PlayerData. PayCost pays it the same way
                    // and reports whether the payment went through.
                    return Service.Get<PlayerData>().Has(item.Cost);
                }
            }

            public bool PayCost() 
            {
                return Service.Get<PlayerData>().PayCostIfPossible(item.Cost);
            }

            public float ActionTime 
            { 
                get { 
                    if (hasConstructionState) 
                        return constructionTime; 
                    return item.actionTime; 
                } 
            }

            public int RemainingTime { get; set; }

            public float WaitTime 
            { 
                get 
                { 
                    return item.waitTime; 
                } 
            }

            public string ReadyIndicator 
            { 
                get 
                { 
                    return item.readyIndicator; 
                } 
            }

            public string CraftingList 
            { 
                get 
                { 
                    return item.craftingList; 
                } 
            }

            public bool HasReward 
            {
                get {
                    // HasReward and RewardIcon look only at the base rewards list, not at
                    // eventRewards or the pre-rolled weighted reward.
                    return item.rewards.Count > 0;
                }
            }

            public string RewardIcon 
            {
                get {
                    if (item.rewards.Count == 0) 
                    {
                        return string.Empty;
                    }
                    
                    int unused;
                    string rewardItemUid;
                    GameData.ScalarOperation unusedOperation;
                    // Only the item UID is kept from the first parsed reward; the amount and the
                    // operation are discarded. An unknown UID gives an empty icon.
                    GameData.ParseReward(item.rewards[0], out unused, out rewardItemUid, out unusedOperation);
                    GameItem rewardItem = Service.Get<GameData>().GetItem(rewardItemUid) as GameItem;
                    if (rewardItem == null) 
                    {
                        return string.Empty;
                    }
                    return rewardItem.Icon;
                }
            }

            public bool AutoCollect {
                get 
                {
                    return item.autoCollect;
                }
            }

            /// <summary>
            /// Counts one completed run and returns true once the count reaches repeatCount: with
            /// 3, the first two calls return false and the third returns true. The counter is not
            /// reset here, so later calls keep returning true.
            /// </summary>
            public bool End(Entity owner) 
            {
                currentRepeatCount++;
                if (currentRepeatCount < item.repeatCount) 
                {
                    return false;
                }

                return true;
            }
        }
    }
}
