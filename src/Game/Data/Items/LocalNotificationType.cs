/*
 * Kinds of local notification the game can raise; Invalid is zero, the unset value.
 */
namespace Princess.Game.Data.Items {
    public enum LocalNotificationType {
        Invalid = 0,
        MomentComplete = 1,
        GroupedMomentsComplete = 2,
        ConstructionComplete = 3,
        ChunkUnlockComplete = 4,
        ResourceCollectReady = 5,
        ExitGame = 6,
        NewDailyQuest = 7,
    }
}
