/*
 * Stages of asset loading: nothing, unlocked assets only, then everything.
 */
namespace Princess.Game.Asset.Loader {
    public enum AssetLoadState {
        NOT_LOADED = 0,
        ALL_UNLOCKED_ASSETS_LOADED = 1,
        ALL_ASSETS_LOADED = 2,
    }
}
