/*
 * Describes what it costs to unlock a character and turns that into concrete amounts. The row
 * gives one resource id per rarity tier, and GetScaledCost multiplies each by a factor from the
 * graduation item chosen by unlock level, by the character's own unlock level and by the
 * active-event flag. The nested Instance fixes an unlock level and caches the scaled cost. Its
 * Init registers the needed resource drops with PlayerData and listens for changes to each
 * resource it needs, firing CHARACTER_UNLOCK_UPDATE. Complete or Dispose detaches those listeners.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using UnityEngine;

using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class CharacterUnlockItem : GameItem
    {
        public CharacterUnlockItem(Row row, Catalog catalog) : base(row, catalog)
        {
            rewards = row.TryGetArrayOfStrings("rewards");
            this.CharacterUid = row.TryGetString("character"); 

            // The list always holds four entries, in tier order common, uncommon, rare, epic, and
            // GetScaledCost pairs them by position with the graduation multipliers.
            this.resourceCost = new List<string>();
            this.resourceCost.Add(row.TryGetString("commonCost"));
            this.resourceCost.Add(row.TryGetString("uncommonCost"));
            this.resourceCost.Add(row.TryGetString("rareCost"));
            this.resourceCost.Add(row.TryGetString("epicCost"));
        }

        private List<string> resourceCost;
        public ReadOnlyCollection<string> ResourceCost { get { return resourceCost.AsReadOnly(); } }

        private List<string> rewards;
        /// <summary>
        /// Each read wraps the rewards list in a new read-only view.
        /// </summary>
        public ReadOnlyCollection<string> Rewards { get { return new ReadOnlyCollection<string>(this.rewards); } }
        public string CharacterUid { get; private set; }

        private CharacterItem associatedCharacter;
        /// <summary>
        /// The lookup result is cached only when it is found; while it stays null, the lookup runs
        /// again on every read.
        /// </summary>
        public CharacterItem AssociatedCharacter
        {
            get
            {
                if (associatedCharacter == null)
                {
                    GameData gameData = Service.Get<GameData>();
                    if (gameData != null)
                        gameData.TryGetItem<CharacterItem>(CharacterUid, out associatedCharacter);
                }
                return associatedCharacter;
            }
        }

        /// <summary>
        /// Each entry has the form multiplier*resource. Example: multipliers [5, 2] with costs [r1,
        /// r2, r3, r4] give only 5*r1 and 2*r2, because the loop stops at the shorter list. Without
        /// GameData or a matching graduation item, the result is one empty string, not an empty
        /// sequence.
        /// </summary>
        public IEnumerable<string> GetScaledCost(int relativeUnlockLevel)
        {
            GameData gameData = Service.Get<GameData>();
            if (gameData != null)
            {
                GraduationItem graduationItem;
                // A character that cannot be found is treated as unlock level 0 for the graduation
                // lookup.
                int characterLevel = (AssociatedCharacter == null) ? 0 : AssociatedCharacter.UnlockLevel;
                
                gameData.TryGetGraduationItem(relativeUnlockLevel, characterLevel, IsActiveEventItem, out graduationItem);
                if (graduationItem != null)
                {
                    ReadOnlyCollection<int> scalars = graduationItem.CharacterUnlockCost;
                    List<string> scaledCost = new List<string>(scalars.Count);
                    for (int i = 0; i < Mathf.Min(scalars.Count, this.ResourceCost.Count); i++)
                    {
                        scaledCost.Add(string.Format("{0}*{1}", scalars[i], this.ResourceCost[i]));
                    }
                    return scaledCost;
                }
            }
            return new string[] { string.Empty };
        }
        
        /// <summary>
        /// Event membership follows the associated character when it is known and falls back to
        /// this item's own values.
        /// </summary>
        public override bool IsEventItem { get { return (AssociatedCharacter != null) ? AssociatedCharacter.IsEventItem : base.IsEventItem; } }
        public override string EventUid { get { return (AssociatedCharacter != null) ? AssociatedCharacter.EventUid : base.EventUid; } }

        /// <summary>
        /// Gives the icon of the character's default outfit, or an empty string when the character,
        /// its outfit uid or the outfit is missing.
        /// </summary>
        public string GetCharacterIcon()
        {
            CharacterItem characterItem = (CharacterItem)Service.Get<GameData>().GetItem(CharacterUid);
            if (characterItem != null)
            {
                string outfitItemUid = characterItem.DefaultOutfit;
                if (!string.IsNullOrEmpty(outfitItemUid))
                {
                    OutfitItem outfitItem = (OutfitItem)Service.Get<GameData>().GetItem(outfitItemUid);
                    if (outfitItem != null)
                    {
                        return outfitItem.Icon;
                    }
                }
            }
            return string.Empty;
        }


        public class Instance : System.IDisposable
        {
            public Instance(CharacterUnlockItem item, int contentGroupUnlockLevel)
            {
                this.Item = item;
                // Levels below 1 are raised to 1. Item must be assigned first, because the
                // UnlockLevel setter reads it to compute the scaled cost.
                this.UnlockLevel = Mathf.Max(1, contentGroupUnlockLevel);
            }

            public CharacterUnlockItem Item { get; private set; }

            private int unlockLevel;
            public int UnlockLevel
            {
                get { return this.unlockLevel; }
                private set
                {
                    this.unlockLevel = value;
                    this.scaledCost = this.Item.GetScaledCost(this.unlockLevel);
                }
            }
            /// <summary>
            /// The constructor replaces this through the UnlockLevel setter, so ScaledCost always
            /// matches UnlockLevel.
            /// </summary>
            private IEnumerable<string> scaledCost = new List<string>(4); // 4 resources for costs
            public IEnumerable<string> ScaledCost { get { return scaledCost; } }
            /// <summary>
            /// True when no entry parses to a positive amount, so a cost whose multipliers are all
            /// zero counts as free.
            /// </summary>
            public bool IsScaledCostZero
            {
                get
                {
                    foreach (string cost in scaledCost)
                    {
                        int amt;
                        string id;
                        GameData.ScalarOperation op;
                        GameData.ParseReward(cost, out amt, out id, out op);
                        if (amt > 0)
                        {
                            return false;
                        }
                    }
                    return true;
                }
            }

            public bool CanComplete { get { return Service.Get<PlayerData>().Has(this.scaledCost); } }

            private List<int> scalarUpdates = new List<int>();

            /// <summary>
            /// Called once after construction: it starts the listeners and tells PlayerData which
            /// resources this unlock needs, tagged with the unlock uid.
            /// </summary>
            public void Init()
            {
                this.RegisterListeners();

                Service.Get<PlayerData>().AddNeededResourceDrops(scaledCost, this.Item.Uid);
            }

            public void RegisterListeners()
            {
                PlayerData playerData = Service.Get<PlayerData>();
                foreach (string cost in scaledCost)
                {
                    int amt;
                    string id;
                    GameData.ScalarOperation op;
                    GameData.ParseReward(cost, out amt, out id, out op);
                    // Only resources with a positive amount are watched, and each registration id
                    // is kept so UnregisterListeners can remove it.
                    if (amt > 0)
                    {
                        this.scalarUpdates.Add(playerData.RegisterScalarUpdate(id, (newValue, oldValue, updateUid, bindId) =>
                        {
                            Log.Info("Updating character unlock {0} to entity {1}", this.Item.Uid, this.Item.CharacterUid);
                            Service.Get<GameEvents>().FireEvent(GameEventType.CHARACTER_UNLOCK_UPDATE, this.Item.CharacterUid, this);
                        }));
                    }
                }
            }
            private void UnregisterListeners()
            {
                PlayerData playerData = Service.Get<PlayerData>();
                foreach (int conditionId in this.scalarUpdates)
                {
                    playerData.UnregisterScalarUpdate(conditionId);
                }
            }
            /// <summary>
            /// Always reports success; its only work is detaching the resource listeners.
            /// </summary>
            public bool Complete(Entity owner)
            {
                this.UnregisterListeners();
                return true;
            }

            public void Dispose()
            {
                this.UnregisterListeners();
            }
        }
    }
}
