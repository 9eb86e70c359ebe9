/*
 * Two-way conversion: ToJson returns a JSON string, and FromObject returns an ISerializable built
 * from an untyped object.
 */
namespace Princess.Plugin.IAP
{
    public interface ISerializable
    {
        string ToJson();

        ISerializable FromObject( object obj );
    }
}
