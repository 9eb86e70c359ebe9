/*
 * Server-side state of one placed entity, read from JSON with every key expected to be present:
 * the keys, uid, tile position, rotation, centered flag and a nested sequence state. A null object
 * leaves all fields at their defaults, and ToJson always throws.
 */
using System;
using UnityEngine;
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Utils.Json;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class EntityServerData : IJsonSerializable
    {
        public EntityServerData()
        {
        }
        public long Key { get; set;}
        public long RewardCharacterKey;
        public string Uid{ get; set;}
        public Vector2 Tile{ get; set;}
        public long Rotation{ get; set;}
        public ServerSequenceState SequenceState = new ServerSequenceState();
        public bool Centered{ get; set;}

        public void FromJson(JSONObject json)
        {
            if (json == null)
            {
                return;
            }

            Key = (long)json["key"];
            RewardCharacterKey = (long)json["rewardCharacterKey"];
            Uid = (string)json["uid"];
            // Relies on an explicit conversion operator from the JSON value to Vector2.
            Tile = (Vector2)json["tile"];
            Rotation = (long)json["rotation"];
            // SequenceState is created along with the object, so it is filled in place rather than
            // replaced.
            SequenceState.FromJson((JSONObject)json["sequenceState"]);
            Centered = (bool)json["centered"];
        }

        public JSONObject ToJson()
        {
            throw new System.NotImplementedException();
        }
    }
}
