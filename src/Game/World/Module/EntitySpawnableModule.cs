/*
 * Gives an entity a spawnable item instance built from its item on Attach, and exposes that
 * instance and its item under the persistence name "spawnables".
 */
using Princess.Game.Data;
using Princess.Game.Data.Items;
using UnityEngine;
using Princess.Game.Server.Commands;

namespace Princess.Game.World.Module
{
    public class EntitySpawnableModule : Utils.Module<Entity>
    {
        public override string PersistenceName { get { return "spawnables"; } }

        public string EntityUid
        {
            get
            {
                return Owner.Item.Uid;
            }
        }

        public SpawnableItem.Instance ItemInstance { get; private set; }

        public SpawnableItem Item { get { return ItemInstance.Item; } }

        public override void Attach()
        {
            // If Owner.Item is not a SpawnableItem, the as-cast passes null to the instance
            // constructor.
            ItemInstance = new SpawnableItem.Instance(Owner.Item as SpawnableItem);
        }

        public override void Detach()
        {
            base.Detach();
        }
    }
}
