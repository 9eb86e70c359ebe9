/*
 * Loads "Facade" rows as FacadeItem objects, initialises each after the base post-load step, and
 * then waits for the WORLD_EVENT_LOADED game event to map generator resources to the facades whose
 * sequence steps reward them. The handler kept in eventStartedListener is removed at the start of
 * BuildResourceGenerators, so one subscription leads to one build. Facades tagged @UNUSED or
 * without a sequence contribute nothing.
 */
using Princess.Game.Data.Items;
using Princess.Utils.MetaData;
using Princess.Game.Events;
using Princess.Utils;

namespace Princess.Game.Data.Tables
{
    public class FacadeTable : BaseTable<BaseItem>
    {
        // Table name
        public override string TableName
        {
            get { return "Facade"; }
        }

        // Create a new item
        public override BaseItem CreateItem(Row row, Catalog catalog)
        {
            return new FacadeItem(row, catalog);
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
                // With no GameEvents service the handler is not registered, so the resource map is
                // not built from this path.
                eventStartedListener = gameEvents.AddEventHandler(GameEventType.WORLD_EVENT_LOADED, (args) =>
                {
                    BuildResourceGenerators();
                });
            }
        }

        // Here we associate entities with any table entries that are resources that they reward.
        // This reference will be used when looking for players who dont have any generators for resources they need for content.
        public override void BuildResourceGenerators()
        {
            GameEvents gameEvents = Service.Get<GameEvents>();
            if (gameEvents != null)
            {
                // Unsubscribing before the scan keeps a later WORLD_EVENT_LOADED from repeating
                // the build.
                gameEvents.RemoveEventHandler(GameEventType.WORLD_EVENT_LOADED, eventStartedListener);
            }

            foreach (var entry in data)
            {
                FacadeItem item = entry.Value as FacadeItem;

                if (item.HasTag("@UNUSED"))
                {
                    continue;
                }

                // Only sequence step rewards are scanned; each reward string is parsed and kept
                // when its resource is a generator resource, so a step rewarding such a resource
                // adds an entry for it pointing at this facade.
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

                            if (Service.Get<GameData>().IsGeneratorResource(resource))
                            {
                                resourceGenerators.Add(resource, item);
                            }
                        }
                    }
                }
            }
        }
    }
}
