/*
 * Store setup stages in progress order; NOT_INITIALIZED is an alias with UNINITIALIZED's value 0.
 */
namespace Princess.Plugin.IAP
{
    public enum InitializationState
    {
        UNINITIALIZED,
        INITIALIZING,
        INITIALIZED_NEEDS_TO_GET_PRODUCTS,
        RETRIEVING_PRODUCTS,
        INITIALIZED_WITH_PRODUCTS,
        NOT_INITIALIZED = UNINITIALIZED
    }
}
