/*
 * Exposes a wrapped service as an untyped Instance, plus an Unset method.
 */
namespace Princess.Utils
{
    public interface IServiceWrapper
    {
        object Instance { get; }
        void Unset();
    }
}
