/*
 * Game event kinds, covering patching and loading, gameplay, UI screens, localization and
 * purchases. Members take implicit values from 0 in declaration order, so inserting or reordering
 * one renumbers every member after it.
 */
namespace Princess.Game.Events
{
    public enum GameEventType
    {
        /// <summary>
        /// PATCHING_START to PATCHING_END and LOADING_START to LOADING_END mark the ends of each
        /// phase by name, with progress and milestone members between them.
        /// </summary>
        PATCHING_START,
        PATCHING_LOAD_SCREEN_PATCHED,
        PATCHING_UPDATE,
        PATCHING_ASSET,
        PATCHING_UNLOCKED_ASSETS_COMPLETE,
        PATCHING_END,
        LOADING_START,
        LOADING_UPDATE,
        LOADING_GAME_DATA_LOADED,
        LOADING_GAME_DATA_READY,
        LOADING_END,
        GAME_START,
        ENTITY_CREATED,
        EDIT_ENTITY_COLLISION_CHANGE,
        COLLECT_FROM_ENTITY,
        CHUNK_UNLOCKED,
        CHUNK_UNOBSCURED,
        ITEM_SOLD,
        ITEM_CRAFTED,
        /// <summary>
        /// ANY_ITEM_SOLD is its own member with its own value, separate from ITEM_SOLD.
        /// </summary>
        ANY_ITEM_SOLD,
        ENTITY_ADDED_TO_WORLD,
        ENTITY_READY_TO_COLLECT,
        EDIT_MODE,
        RESOURCE_DRAGGED_ON_ENTITY,
        TAP_ON_ENTITY,
        CHARACTER_TASK_COMPLETED,
        TASK_UI_CLOSED,
        TASK_STARTED,
        TASK_COMPLETED,
        TASK_READY_TO_COLLECT,
        TASK_RUNNING,
        LEVEL_UP_PLAYER,
        LEVEL_UP_CHARACTER,
        OUTFIT_CRAFTED,
        FACADE_CRAFTED,
        CHARACTER_SPAWN_FINISHED,
        CHARACTER_UNLOCKED,
        CHARACTER_UNLOCK_UPDATE,
        QUEST_STATE_CHANGE,
        QUEST_BADGE_UPDATE,
        INPUT_TAP_GAME,
        SCREEN_ADDED,
        SCREEN_REMOVED,
        SCREEN_VISIBILITY_CHANGED,
        LOCATION_LOADED,
        CHUNK_UNLOCK_TIMER_COMPLETED,
	    PLAYER_ID_SET,
        ENTITY_MOVED_IN_WORLD,
        ENTITY_DECOR_MOVED_IN_WORLD,
        ENTITY_DECOR_ADDED_TO_WORLD,
        LOCALIZATION_DATA_CHANGED,
        IN_APP_PURCHASE_SUCCESSFUL,
        LOADING_PLAYER_SCALARS_READY,
        ENTITY_STORED,
        ENTITY_PULLED_FROM_STORAGE,
        /// <summary>
        /// The comma after the last member is legal C# and adds no member.
        /// </summary>
        WORLD_EVENT_LOADED,
    }
}
