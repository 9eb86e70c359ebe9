/*
 * Bit flags for creating and for editing entities; each member is a distinct power of two, so
 * several combine with bitwise OR.
 */
namespace Princess.Game {
    using System;

    [Flags]
    public enum CreateEntityFlags {
        None = 0,
        Init = 1,
        Pathing = 2,
        Bounce = 4,
        BuildingTrans = 8,
        ForceVisible = 16,
        FromMarket = 32,
        ForTest = 64,
        InitCharacterPosition = 128,
        /// <summary>
        /// Init, Pathing and BuildingTrans together: 1 | 2 | 8 = 11.
        /// </summary>
        Default = Init | Pathing | BuildingTrans,
    }

    [Flags]
    public enum EntityEditFlags {
        None = 0,
        PurchaseOnPlace = 1,
        DropOnEnter = 2,
        ShowPlacementPrefab = 4,
        EditInPlace = 8,
        RemoveFromStorageOnPlace = 16,
        PlaceFromIAPStore = 32,
        CanStore = 64,
        Moved = 128,
        Default = 0,
    }
}
