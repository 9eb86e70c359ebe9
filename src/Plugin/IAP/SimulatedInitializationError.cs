/*
 * Store errors that can be simulated; NONE is 0, so it is also the default value.
 */
namespace Princess.Plugin.IAP
{
    public enum SimulatedInitializationError
    {
        NONE,
        BILLING_NOT_SUPPORTED,
        GET_PRODUCTS_FAILED,
        GET_PRODUCTS_EMPTY,
        MULTIPLE_CONSUME,
        NO_VERIFICATION,
        NO_CONSUME
    }
}
