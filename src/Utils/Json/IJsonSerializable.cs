/*
 * Converts an object to and from a Boomlagoon JSONObject: ToJson returns one and FromJson reads
 * one.
 */
using Boomlagoon.JSON;

namespace Princess.Utils.Json
{
    public interface IJsonSerializable
    {
        JSONObject ToJson();
        void FromJson( JSONObject json );
    }
}
