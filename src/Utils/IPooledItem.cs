/*
 * An object kept in a pool, with a Reset method taking no arguments.
 */
namespace Princess.Utils
{
    public interface IPooledItem
    {
        void Reset();
    }
}
