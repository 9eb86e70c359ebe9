/*
 * Phases in order from TUTORIAL at 0 to ACT4; Any comes last, with value 5.
 */
namespace Princess.Game.Player
{
    public enum GamePhase
    {
        TUTORIAL,
        ACT1,
        ACT2,
        ACT3,
        ACT4,
        Any
    }
}
