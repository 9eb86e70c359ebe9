/*
 * Loads "Entity" rows as EntityItem objects and builds two lookups after loading. One maps a
 * character uid to the entity that rewards it and is built at once in Init. The other maps
 * generator resources to the entities that reward them and is built when the WORLD_EVENT_LOADED
 * game event fires, using the handler kept in eventStartedListener. Items tagged @UNUSED are left
 * out of both lookups. A static query lists buildings that unlock at a given relative level.
 */
using System.Collections.Generic;
using Princess.Utils;
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;
using Princess.Game.Events;

namespace Princess.Game.Data.Tables
{
    public class EntityTable : BaseTable<BaseItem>
    {
        /// <summary>
        /// Keyed by CharacterReward and filled only by BuildCharacterGenerators, with no step that
        /// clears it; Dictionary.Add throws ArgumentException on a repeated key, so each character
        /// uid can map to only one entity.
        /// </summary>
        private Dictionary<string, EntityItem> characterGenerators = new Dictionary<string, EntityItem>();
        
        // Table name
        public override string TableName
        {
            get { return "Entity"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new EntityItem(row, catalog);
        }

        public override void Init()
        {
            base.Init();

            foreach (var entry in data)
            {
                entry.Value.Init();
            }

            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                // Resource generators are built from this callback rather than here; with no
                // GameEvents service the handler is not registered and this path never builds the
                // resource map.
                eventStartedListener = gameEvents.AddEventHandler(GameEventType.WORLD_EVENT_LOADED, (args) =>
                {
                    BuildResourceGenerators();
                });
            }

            // Character generators are built immediately, without waiting for the event.
            BuildCharacterGenerators();
        }

        // Here we associate entities with any table entries that are resources that they reward.
        // This reference will be used when looking for players who dont have any generators for resources they need for content.
        public override void BuildResourceGenerators()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            if ( gameEvents != null )
            {
                // The handler is removed first, so one subscription leads to one build and a later
                // WORLD_EVENT_LOADED does not add the same entries again.
                gameEvents.RemoveEventHandler(GameEventType.WORLD_EVENT_LOADED, eventStartedListener);
            }

            GameData gameData = Service.Get<GameData>();
            if ( gameData == null )
            {
                // Without GameData no resource can be tested, so nothing is added; the handler has
                // already been removed at this point.
                return;
            }

            foreach (var entry in data)
            {
                var item = entry.Value as EntityItem;

                if ( item.HasTag("@UNUSED") )
                {
                    continue;
                }

                // An item with a weighted reward contributes only its WeightedRewards keys; its
                // Sequence is not consulted in this branch.
                if ( item.HasWeightedReward )
                {
                    var weightedRewardItem = item.WeightedRewardItem;
                    for ( int i = 0; i < weightedRewardItem.WeightedRewards.Count; ++i )
                    {
                        string resource;
                        int amount;
                        GameData.ScalarOperation operation;
                        // Each key is a reward string; ParseReward yields amount, resource and
                        // operation, and only the resource name is used to test whether it is a
                        // generator resource.
                        GameData.ParseReward(weightedRewardItem.WeightedRewards[i].Key,
                                                                out amount, out resource, out operation);

                        if (gameData.IsGeneratorResource(resource))
                        {
                            resourceGenerators.Add(resource, item);
                        }
                    }
                }
                else
                {
                    // Otherwise every reward string of every sequence step is parsed the same way;
                    // an item with no sequence adds nothing.
                    var seq = item.Sequence;
                    if (seq != null)
                    {
                        foreach (SequenceStepItem step in seq.Steps)
                        {
                            foreach (string reward in step.Rewards)
                            {
                                string resource;
                                int amount;
                                GameData.ScalarOperation operation;
                                GameData.ParseReward(reward, out amount, out resource, out operation);

                                if (gameData.IsGeneratorResource(resource))
                                {
                                    resourceGenerators.Add(resource, item);
                                }
                            }
                        }
                    }
                }
            }
        }

        //Builds a dictionary of characters and their character generator.
        public void BuildCharacterGenerators()
        {
            foreach (var entry in data)
            {
                var item = entry.Value as EntityItem;

                if (item.HasTag("@UNUSED"))
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(item.CharacterReward))
                {
                    // Entities with a null or empty CharacterReward are skipped; two entities
                    // rewarding the same character make Add throw.
                    characterGenerators.Add(item.CharacterReward, item);
                }
            }
        }

        //Takes the UID for a character to locate and return the associated character generator.
        public EntityItem GetCharacterGenerator(string characterUid)
        {
            // Uses the indexer, so a uid with no generator throws KeyNotFoundException instead of
            // returning null.
            return characterGenerators[characterUid];
        }

        /// <summary>
        /// Returns null when GameData or its EntityItem list is unavailable; otherwise a list,
        /// possibly empty, of entities whose RelativeUnlockLevel equals unlockLevel and whose
        /// content group is unlocked.
        /// </summary>
        public static IEnumerable<EntityItem> GetUnlockableBuildings(int unlockLevel)
        {
            List<EntityItem> items = new List<EntityItem>();
            GameData gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                return null;
            }

            IEnumerable<EntityItem> gameDataItems = gameData.GetItemsByType<EntityItem>();
            if (gameDataItems == null)
            {
                return null;
            }

            foreach (EntityItem item in gameDataItems)
            {
                EntityItem curItem = item;
                if ( curItem.IsEventItem || curItem.EntityType == "et_clearable" )
                { // Exclude building which part of an event.
                    //Exclude clearable items.
                    continue;
                }
                if (curItem.RelativeUnlockLevel == unlockLevel && curItem.IsContentGroupUnlocked)
                {
                    string curItemUid = curItem.Uid;
                    string[] splitName = curItemUid.Split('_');
                    // The uid is split on '_' and only its last piece compared, so
                    // "barn_construct" is dropped while "construct_barn" or "barnconstruct" is
                    // kept; an item is also dropped whenever its EntityType is empty.
                    if ( splitName[splitName.Length - 1] != "construct" && curItem.EntityType != string.Empty ) 
                    { // Exclude items that end with _construct and have an entity type of blank.
                        items.Add(curItem);
                    }
                }
            }
            return items;
        }
    }
}
