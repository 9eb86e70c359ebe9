/*
 * Defines chunks that can be locked and unlocked, plus ConstantItem, a string constant with typed
 * readers. A chunk's unlock time and cost come from the first step of its Sequence, while its
 * requirements and rewards come from its own row. ChunkItem.Instance starts locked or unlocked
 * from a player scalar. It decides whether the player may unlock the chunk by combining the cost,
 * requirement, player level and neighbour checks. Lock and Unlock flip the state, and Unlock
 * removes any timer indicator that the two Create methods attached to the chunk's entity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using UnityEngine;

using Princess.Game.Player;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class ChunkItem : EntityItem
    {
        public string LockedStateScalar { get; private set; }

        /// <summary>
        /// Taken from the first sequence step's action time, cut to a whole number; 0 when there
        /// are no steps.
        /// </summary>
        public int ChunkUnlockTime
        {
            get
            {
                if (Sequence != null && Sequence.Steps != null && Sequence.Steps.Count > 0)
                    return (int)Sequence.Steps[0].ActionTime;
                else
                    return 0;
            }
        }

        /// <summary>
        /// Also read from the first sequence step; when there are no steps it is null, not an empty
        /// collection, and CanPayCost and PayCost pass that null on to PlayerData.
        /// </summary>
        public ReadOnlyCollection<string> Cost
        {
            get
            {
                if (Sequence != null && Sequence.Steps != null && Sequence.Steps.Count > 0)
                    return Sequence.Steps[0].Cost;
                else
                    return null;
            }
        }
        public ReadOnlyCollection<string> Requirement { get { return this.requirement.AsReadOnly(); } }
        public ReadOnlyCollection<string> UnlockReward { get { return this.unlockReward.AsReadOnly(); } }

        private List<string> cost;
        private List<string> requirement;
        private List<string> unlockReward;

        public ChunkItem(Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            this.cost = json.TryGetArrayOfStrings("cost");
            this.requirement = json.TryGetArrayOfStrings("requirement");
            this.unlockReward = json.TryGetArrayOfStrings("unlockReward");
            this.LockedStateScalar = json.TryGetString("lockedState");
        }

        public class Instance
        {
            public ChunkItem Item;

            public Instance(ChunkItem item)
            {
                this.Item = item;

                // The chunk starts locked when its locked-state scalar is above zero; Lock and
                // Unlock later change only this in-memory flag, not the scalar.
                this.IsLocked = Service.Get<PlayerData>().GetScalar(item.LockedStateScalar) > 0;
            }

            public bool IsLocked { get; private set; }

            /// <summary>
            /// CanUnlock is CanUnlockWithoutPaying plus the cost check; all other conditions are
            /// shared.
            /// </summary>
            public bool CanUnlock { get { return CanPayCost && HasRequirements && HasUnlockLevelRequirement && IsLocked && HasUnlockedNeighbor; } }
            public bool CanUnlockWithoutPaying { get { return HasRequirements && HasUnlockLevelRequirement && IsLocked && HasUnlockedNeighbor; } }

            public bool CanPayCost { get { return Service.Get<PlayerData>().Has(Item.Cost); } }
            public bool PayCost()
            {
                return Service.Get<PlayerData>().PayCostIfPossible(Item.Cost);
            }

            public bool HasRequirements { get { return Service.Get<PlayerData>().Has(Item.Requirement); } }

            /// <summary>
            /// Compared with the player's level scalar: a chunk with UnlockLevel 5 opens at player
            /// level 5 or above.
            /// </summary>
            public bool HasUnlockLevelRequirement { get { return Service.Get<PlayerData>().GetScalar("level") >= Item.UnlockLevel; } }

            /// <summary>
            /// Probes one footprint away from the chunk's owner tile in each of the four axis
            /// directions. Example: owner tile (8, 8) and footprint (4, 4) probe (8, 12), (12, 8),
            /// (8, 4) and (4, 8). An unlocked neighbour returns true at once, and a chunk with no
            /// neighbouring chunk also passes; the result is false only when neighbours exist and
            /// all are locked.
            /// </summary>
            public bool HasUnlockedNeighbor
            {
                get
                {
                    EntityChunkModule chunk = Service.Get<Location>().GetChunk(Item.Uid);
                    var hasNeighborChunk = false;
                    foreach (var direction in new Vector2[]
                    { 
                        new Vector2(0, 1),
                        new Vector2(1, 0),
                        new Vector2(0, -1),
                        new Vector2(-1, 0)
                    })
                    {
                        Vector2 neighborPosition = chunk.Owner.Tile + Vector2.Scale(direction, this.Item.Footprint);
                        EntityChunkModule neighborChunk = Service.Get<Location>().FindChunkContaining(neighborPosition);

                        if(neighborChunk != null)
                        {
                            hasNeighborChunk = true;
                        }

                        if (neighborChunk != null && !neighborChunk.Locked)
                            return true;
                    }

                    if(!hasNeighborChunk)
                    {
                        return true;
                    }

                    return false;
                }
            }

            /// <summary>
            /// Lock and Unlock return true only when the state really changed, so a repeated call
            /// returns false and does nothing.
            /// </summary>
            public bool Lock()
            {
                if (!this.IsLocked)
                {
                    this.IsLocked = true;
                    return true;
                }
                return false;
            }

            public bool Unlock()
            {
                if (this.IsLocked)
                {
                    this.IsLocked = false;
                    // The stored removal action is run and then cleared, so a new indicator can be
                    // created later.
                    if (this.chunkUnlockingIndicatorRemovalCallback != null)
                    {
                        chunkUnlockingIndicatorRemovalCallback();
                        chunkUnlockingIndicatorRemovalCallback = null;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Holds the removal action returned by AddIndicator. Both Create methods share it, so
            /// at most one indicator of either kind is attached at a time.
            /// </summary>
            private Action chunkUnlockingIndicatorRemovalCallback = null;
            public void CreateChunkUnlockIndicator()
            {
                if (this.chunkUnlockingIndicatorRemovalCallback == null)
                {
                    Entity entity = Service.Get<Location>().GetFirstEntity(this.Item.Uid);
                    // The unlock time of the first entity's ChunkItem is passed to the indicator
                    // together with the ChunkUnlocking state.
                    int chunkUnlockTime = (entity.Item as ChunkItem).ChunkUnlockTime;
                    EntityIndicatorModule entityIndicatorModule = entity.GetModule<EntityIndicatorModule>();
                    if (entityIndicatorModule != null)
                    {
                        this.chunkUnlockingIndicatorRemovalCallback = entityIndicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.ChunkUnlocking, chunkUnlockTime);
                    }
                }
            }

            public void CreateChunkCompletedIndicator()
            {
                if (this.chunkUnlockingIndicatorRemovalCallback == null)
                {
                    Entity entity = Service.Get<Location>().GetFirstEntity(this.Item.Uid);
                    EntityIndicatorModule entityIndicatorModule = entity.GetModule<EntityIndicatorModule>();
                    if (entityIndicatorModule != null)
                    {
                        // The completed indicator gets a duration of 0.
                        this.chunkUnlockingIndicatorRemovalCallback = entityIndicatorModule.AddIndicator(EntityIndicatorModule.IndicatorState.IndicatorTimerComplete, 0);
                    }
                }
            }

        }

    }

    public class ConstantItem : BaseItem
    {
        public ConstantItem(Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            this.Value = json.TryGetString("value");
        }
        public string Value { get; private set; }

        /// <summary>
        /// Each typed getter parses Value again on every read. IntValue uses the current culture,
        /// while FloatValue uses the invariant culture, so 1.5 parses the same on every device.
        /// Text in the wrong format throws FormatException.
        /// </summary>
        public int IntValue
        {
            get
            {
                return Convert.ToInt32(this.Value);
            }
        }

        public float FloatValue
        {
            get
            {
                return Convert.ToSingle(this.Value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Convert.ToBoolean accepts True or False in any letter case; other text throws
        /// FormatException.
        /// </summary>
        public bool BoolValue
        {
            get
            {
                return Convert.ToBoolean(this.Value);
            }
        }

    }
}
