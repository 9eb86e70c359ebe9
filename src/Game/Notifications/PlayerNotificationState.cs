/*
 * Null is 0, so an unset or default value of this enum reads as Null.
 */
namespace Princess.Game.Notifications
{
    public enum PlayerNotificationState
    {
        Null            = 0,
        Grandfathered   = 1,
        NotAsked        = 2,
        SaidYes         = 3,
        SaidNo          = 4
    }
}
