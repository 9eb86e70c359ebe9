/*
 * Contract for an item sold in the in-game market: display text, icon and tab, cost and sell price
 * as string lists, buy and sell actions each with a matching check, and the item's unlock level,
 * content group, event, storage and visibility state.
 */
namespace Princess.Game.Data.Items {
    using System.Collections.ObjectModel;

    public interface IMarketItem {
        string Uid { get; }
        string Title { get; }
        string Description { get; }
        string Icon { get; }
        ReadOnlyCollection<string> Cost { get; }
        ReadOnlyCollection<string> SellPrice { get; }
        string UiTab { get; }

        bool CanBuy();
        void Buy();
        bool CanSell();
        void Sell();

        int UnlockLevel { get; }
        int Price { get; }
        string ContentGroup { get; }
        bool IsContentGroupUnlocked { get; }
        int ContentGroupUnlockLevel { get; }
        int RelativeUnlockLevel { get; }

        int CompareTo(IMarketItem that);

        bool IsLocked { get; }
        bool IsCapped { get; }
        string EventUid { get; }
        bool IsEventItem { get; }
        bool IsAssociatedEventActive { get; }
        string EventPhaseUid { get; }
        bool IsRequiredEventPhaseUnlocked { get; }
        bool IsHidden { get; }
        bool InStorage { get; }
    }
}
