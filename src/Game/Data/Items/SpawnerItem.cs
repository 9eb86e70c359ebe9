using Princess.Game;
using Princess.Game.World;

namespace Princess.Game.Data.Items 
{
    /// <summary>
    /// Timed spawner describing what it spawns, how many at once and for how long.
    /// </summary>
    public class SpawnerItem : DurationItem 
    {
        public SpawnerItem(Utils.MetaData.Row row, Utils.MetaData.Catalog catalog) : base(row, catalog) {
            SpawnableLifespanInSeconds = row.TryGetInt("spawnableLifespanInSeconds");
            SpawnableCap = row.TryGetInt("spawnableCap");
            SpawnableEntityUid = row.TryGetString("spawnableEntityUid");
        }

        //Amount of time the spawnable sticks around before leaving
        public int SpawnableLifespanInSeconds { get; private set; }

        //Max number of spawnable that should be spawned alive
        public int SpawnableCap { get; private set; }

        //UID of the entity to spawn
        public string SpawnableEntityUid { get; private set; }

        /// <summary>
        /// Item is typed as the base item; SpawnableControllerItem recasts it.
        /// </summary>
        public class Instance : DurationItem.Instance 
        {
            public Instance(SpawnerItem item) : base(item) 
            {
                Item = item;
            }

            public SpawnerItem SpawnableControllerItem
            {
                get
                {
                    return Item as SpawnerItem;
                }
            }
        }
    }
}
