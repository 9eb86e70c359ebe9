/*
 * Entity module with no state or behaviour: its constructor, Attach and Detach are all empty.
 */
using UnityEngine;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Asset;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.World;

namespace Princess.Game.World.Module
{
    //-----------------------------------------
    // EntityConstructionModule
    //-----------------------------------------
    public class EntityConstructionModule : Module<Entity>
    {
        public EntityConstructionModule() { }
        public override void Attach() { }

        public override void Detach() { }

    }
}
