/*
 * Contract for one step of a timed sequence: a cost it can check and pay, rewards and a reward
 * icon, action and wait times, optional crafting, tags, and a remaining time the caller may set.
 */
namespace Princess.Game.Data.Items {
    using System.Collections.ObjectModel;

    public interface ISequenceStepItem {
        bool UsesCrafting { get; }
        bool HasTag(string tag);
        bool CanPayCost { get; }
        bool PayCost();
        ReadOnlyCollection<string> Cost { get; }
        ReadOnlyCollection<string> Rewards { get; }
        float ActionTime { get; }
        float WaitTime { get; }
        string ReadyIndicator { get; }
        string CraftingList { get; }
        string RewardIcon { get; }
        bool HasReward { get; }
        int RemainingTime { get; set; }
    }
}
