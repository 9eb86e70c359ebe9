/*
 * One entity change from a delta: the entity key, its server state and a quantity, read from
 * "key", "entity" and "qty". A null object leaves the defaults, and ToJson always throws.
 */
using System;
using Boomlagoon.JSON;
using Princess.Utils;

using Princess.Utils.Json;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class EntityDelta : IJsonSerializable
    {
        public long Key;
        public EntityServerData Entity = new EntityServerData();
        public int Qty;

        public EntityDelta()
        {
        }

        public void FromJson(JSONObject json)
        {
            if (json == null)
            {
                return;
            }

            Key = (long)json["key"];
            Entity.FromJson((JSONObject)json["entity"]);
            Qty = (int)json["qty"];
        }

        public JSONObject ToJson()
        {
            throw new System.NotImplementedException();
        }
    }
}
