/*
 * Outer envelope of a server reply, carrying the protocol version, the server time as text and as
 * a numeric timestamp, and the raw "data" array. FromJson expects all four keys and copies the
 * data entries into a new list without parsing them; ToJson always throws.
 */
using System;

using System.Collections.Generic;

using Boomlagoon.JSON;

using Princess.Utils.Json;

namespace Princess.Game.Server.Veltanor.TransferObjects.Response
{
    public class ServerResponse : IJsonSerializable
    {
        public ServerResponse()
        {
        }
        public uint ProtocolVersion { get; protected set; }
        public string ServerTime { get; protected set; }
        public ulong ServerTimestamp { get; protected set; }
        public List<JSONValue> DataList { get; protected set; }

        public JSONObject ToJson()
        {
            throw new NotImplementedException();
        }

        public void FromJson( JSONObject jsonValue )
        {
            ProtocolVersion = (uint) jsonValue["protocolVersion"];
            ServerTime = (string) jsonValue["serverTime"];
            ServerTimestamp = (ulong) jsonValue["serverTimestamp"];
            DataList = new List<JSONValue>( jsonValue["data"].Array );
        }


    }
}
