/*
 * Whether an input event was consumed; NotEaten is 0, so it is the default.
 */
namespace Princess.Utils
{
    public enum EatResponse 
    {
        NotEaten,
        Eaten
    }
}
