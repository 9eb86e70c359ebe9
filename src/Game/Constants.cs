/*
 * Holds the fixed values the rest of the game looks up by name: string keys for analytics events,
 * player scalars, server message fields, localized strings and data tags, plus asset paths,
 * camera, input and world tuning numbers, layer indices and download limits. Nearly every member
 * is a const, so the compiler copies its value into each place that reads it, and a change takes
 * effect only once that code is rebuilt. The exceptions are finalDateTimeUtc and SPRITE_DATA_FILE,
 * which are plain static fields read at run time, and HALF_WORLD_SCALE, a property computed on
 * each read. The nested classes only group names; they hold no state and need no call order. The
 * System import supplies DateTime and Int32, and UnityEngine supplies Vector3 and ThreadPriority.
 */
using System;
using UnityEngine;

namespace Princess.Game
{
    /// <summary>
    /// Static, so it can't be instantiated. Every shown member of the nested classes is const or
    /// static, so they serve only as name groups, reached as in Constants.BI.Action.QUEST_START.
    /// Inside this class, the nested Application, Camera, Screen, Input and Animation hide the
    /// UnityEngine types with the same names, so code placed in here must fully qualify the engine
    /// types.
    /// </summary>
    public static class Constants
    {
        public class Build
        {
            /// <summary>
            /// The part after the last dot is the same digits as BUILD_NUMBER, but the two are
            /// separate literals, so editing one leaves the other unchanged.
            /// </summary>
            public const string VERSION = "1.9.3.231979";

            public const string BUILD_NUMBER = "231979";

            public const string BUNDLEID = "com.cytera.fairytales_goo";
        }
        
        public class Log
        {
            public const int MAX_LINE_LENGTH = 1024;
        }
        
        public class Audio
        {
            /// <summary>
            /// The two preference keys below are different strings from Player.SETTINGS_MUSIC_UID
            /// and SETTINGS_SOUND_UID, so a value stored under one of these keys is not found under
            /// the player scalar keys, and the reverse also holds.
            /// </summary>
            public const string PREFAB_NAME = "_AudioManager";
            public const string PLAYER_PREF_MUSIC = "player_pref_music";
            public const string PLAYER_PREF_SOUND = "player_pref_sound";

            public class Event
            {
                public class UI
                {
                    /// <summary>
                    /// The nesting Audio.Event.UI mirrors the slash-separated value, and
                    /// World.PATCH_SEW_SOUND_EVENT uses the same slash form.
                    /// </summary>
                    public const string BUTTON = "UI/Button";
                }
            }
        }
        
        public class Application
        {
            /// <summary>
            /// At 30 frames a second one frame lasts about 33.3 ms, and World.MAX_PHYSICS_TIME_STEP
            /// is the same period expressed in seconds.
            /// </summary>
            public const int TARGET_FRAME_RATE = 30;
            public const int RANDOM_SEED = 0;
            /// <summary>
            /// For scale, 10 ms is a little under a third of the roughly 33.3 ms frame that
            /// TARGET_FRAME_RATE gives.
            /// </summary>
            public const int MAX_LOOP_TIME_MS = 10;

            /// <summary>
            /// C# can't declare a DateTime as const, so this is a static field. It is not readonly
            /// either, so any code can reassign it, and every later read sees the new value.
            /// DateTime comparisons ignore Kind, so comparing it against a local-time value
            /// compares the raw clock readings with no conversion. It lines up only with values
            /// such as DateTime.UtcNow.
            /// </summary>
            public static DateTime finalDateTimeUtc = new DateTime(2017, 5, 1, 0, 0, 0, DateTimeKind.Utc);

            public const string DEFAULT_IOS_STORE_URL = "http://itunes.apple.com/app/id986113624?mt=8";
            public const string DEFAULT_GOOGLE_STORE_URL = "https://play.google.com/store/apps/details?id=com.cytera.fairytales_goo";
        }
        
        public class BI
        {
            /// <summary>
            /// Because this is a const bool, any if that tests it is decided at compile time, and
            /// the compiler treats the other branch as unreachable code.
            /// </summary>
            public const bool ENABLE_VERBOSE_IN_APP_CURRENCY_LOGGING = true;

            /// <summary>
            /// These event names, like all the string keys in this file, are plain text compared as
            /// written. FTUE is upper case while its neighbours are lower snake case, and an
            /// ordinal or == comparison tells case apart.
            /// </summary>
            public const string IN_APP_CURRENCY_ACTION = "in_app_currency_action";
            public const string TEST_IMPRESSION = "test_impression";
            public const string TIMING = "timing";
            public const string STEP_TIMING = "step_timing";
            public const string PLAYER_INFO = "player_info";
            public const string FTUE = "FTUE";
            public const string AD_ACTION = "ad_action";

            public class Timing
            {
                /// <summary>
                /// Holds the same text as Action.LOAD_GAME, so a consumer that sees only the string
                /// cannot tell which of the two was meant.
                /// </summary>
                public const string LOAD_GAME_TIMING_EVENT = "load_game";
                public const string START_UP = "start_up";
                public const string PATCHING = "patching";
                public const string LOCATION_LOAD = "location_load";
            }

            public class Action
            {
                // Actions that use IAP as the navigation action locatin
                public const string SKIP_MOVIE = "skip_movie";
                public const string SETTING_ADJUSTMENT = "setting_adjustment";
                public const string NOT_ENOUGH_RESOURCES = "not_enough_resources";
                public const string REPLAY_CONVERSATION = "replay_conversation";
                public const string OUTFIT_AVAILABLE = "outfit_available";
                public const string SHOW_ME_BUTTON = "show_me_button";
                public const string IN_APP_PURCHASE_PAGE_VISIT = "in_app_purchase_page_visit";
                public const string CHUNK_UNLOCK = "chunk_unlock";
                public const string CHUNK_SPEEDUP = "chunk_speedup";
                /// <summary>
                /// TUTORIAL and IAP below are capitalised, unlike the lower snake case values
                /// around them, and must be matched with that exact case.
                /// </summary>
                public const string TUTORIAL = "Tutorial";
                public const string PLACE_BUILDING = "place_building";
                public const string MOVE_BUILDING = "move_building";
                public const string MOMENT_START = "moment_start";
                public const string MOMENT_SPEEDUP = "moment_speedup";
                public const string QUEST_START = "quest_start";
                public const string QUEST_PROGRESS = "quest_progress";
                public const string QUEST_COMPLETE = "quest_complete";
                public const string CHARACTER_UNLOCK = "character_unlock";
                public const string IP_UNLOCK = "ip_unlock";
                public const string PLAYER_LEVEL_UP = "player_level_up";
                public const string OUTFIT_ACQUIRED = "outfit_acquired";
                public const string OUTFIT_CHANGE = "outfit_change";
                public const string FACADE_AVAILABLE = "facade_available";
                public const string FACADE_ACQUIRED = "facade_acquired";
                public const string FACADE_CHANGE = "facade_change";
                public const string CHARACTER_LEVEL_UP = "character_level_up";
                public const string ENTITY_SPEEDUP = "entity_speedup";
                public const string STORE_ENTITY = "store_entity";
                public const string UNSTORE_ENTITY = "unstore_entity";
                public const string CANNOT_STORE_ENTITY = "cannot_store_entity";
                public const string SELECT_PURCHASE = "select_purchase";
                public const string SELECT_PURCHASE_BUYOUT = "buyout";
                public const string SERVER_ERROR = "server_error";
                public const string PERF_STATS = "performance_stats";
                public const string AGE_GATE = "age_gate";
                public const string LOAD_GAME = "load_game";
                public const string HELP_BUTTON = "help_button";
                public const string RETRY_BUTTON = "retry_button";
                public const string RESTART_BUTTON = "restart_button";
                public const string DAILY_QUEST = "daily_quest";
                public const string CLIENT_ERROR = "client_error";
                public const string FAILED_RECEIPT = "failed_receipt";
                public const string IAP = "IAP";

                /// <summary>
                /// The only int in this class. It sits beside PASS and NO_PASS, the two string
                /// outcomes kept with it.
                /// </summary>
                public const int FALLBACK_PASS_AGE = 16;
                public const string PASS = "pass";
                public const string NO_PASS = "no_pass";

                /// <summary>
                /// ERROR_SCREEN contains a space and capitals and SETTING is capitalised, so
                /// neither follows the lower snake case of the other values.
                /// </summary>
                public const string ERROR_SCREEN = "Error Screen";
                public const string SETTING = "Setting";
                public const string RATE_APP_SCREEN = "rate_app_screen";
                /// <summary>
                /// The name differs from the value; a lookup matches on the string quest_guidance,
                /// not on the identifier.
                /// </summary>
                public const string QUEST_SHOW_ME_IAP = "quest_guidance";
                public const string NAVIGATION_ACTION = "navigation_action";
                public const string PAGE_VIEW_ACTION = "page_view";

                // Sales
                public const string SALES_SCREEN = "sales_screen";   // the full screen accessed from the hud button
                public const string SALES_HUD = "sales_hud";     // sales hud 
                
                // WorldEvent BI
                public const string EVENT_START = "event_start";
                public const string EVENT_PROGRESS = "event_progress";
                public const string EVENT_COMPLETE = "event_complete";
                public const string SPAWN_EVENT_CLEARABLE = "spawn_event_clearable";
                public const string TAP_EVENT_CLEARABLE = "tap_event_clearable";
            }

            /// <summary>
            /// Several values here equal those in NavigationActionLocations: the three rate-app
            /// strings and the two sales splash strings are identical, and DAILY_QUEST_PAGE_VIEWED
            /// matches NavigationActionLocations.DAILY_QUEST_LOG. A value alone therefore does not
            /// say which group it came from.
            /// </summary>
            public class PageViewTypes
            {
                public const string WELCOME_PACKAGE_SCREEN_ONE = "welcome_currency_pack1";
                public const string WELCOME_PACKAGE_SCREEN_TWO = "welcome_currency_pack2";
                public const string DAILY_QUEST_PAGE_VIEWED = "daily_quest_log";
                public const string DAILY_QUEST_TREASURE_CHEST = "daily_quest_treasure_chest";
                public const string RATE_APP_ENJOYING_GAME = "enjoying_game";
                public const string RATE_APP_RATE_ME = "rate_me";
                public const string RATE_APP_IMPROVE = "help_us_improve";
                public const string SALES_SPLASH_PERCENT_OFF = "sales_splash_percent_off";
                public const string SALES_SPLASH_PERCENT_BONUS = "sales_splash_percent_bonus";
                public const string WORLD_EVENT_INFO_SCREEN = "event_info";	
            }

            public class NavigationActionButtons
            { 
                /// <summary>
                /// Buttons on different screens share text: both BUY constants are buy, and
                /// WELCOME_PACKAGE_SCREEN_CANCEL, DAILY_QUEST_CANCEL and SALES_SPLASH_SCREEN_CANCEL
                /// are all cancel. Which screen a press came from has to be carried by the location
                /// value, not by the button string.
                /// </summary>
                public const string WELCOME_PACKAGE_SCREEN_BUY = "buy";
                public const string WELCOME_PACKAGE_SCREEN_CANCEL = "cancel";
                public const string DAILY_QUEST_CHEST_CLICK = "daily_quest_treasure_chest_click";
                public const string DAILY_QUEST_CANCEL = "cancel";
                public const string GO_BUTTON = "go";
                public const string RATE_APP_YES = "yes";
                public const string RATE_APP_NO = "no";
                public const string SALES_SPLASH_SCREEN_BUY = "buy";
                public const string SALES_SPLASH_SCREEN_CANCEL = "cancel";
            }

            public class NavigationActionLocations
            {
                public const string WELCOME_PACKAGE_LOCATION_ONE = "welcome_currency_popup_1";
                public const string WELCOME_PACKAGE_LOCATION_TWO = "welcome_currency_popup_2";
                /// <summary>
                /// Not the same string as PageViewTypes.DAILY_QUEST_TREASURE_CHEST, which has no s
                /// after quest, so a match against one of them never matches the other.
                /// </summary>
                public const string DAILY_QUEST_TREASURE_CHEST = "daily_quests_treasure_chest";
                public const string DAILY_QUEST_LOG = "daily_quest_log";
                public const string RATE_APP_RATE_ME = "rate_me";
                public const string RATE_APP_ENJOYING_GAME = "enjoying_game";
                public const string RATE_APP_IMPROVE = "help_us_improve";
                public const string QUESTS_PURCHASE_CURRENCY = "quest_to_buy";
                public const string SALES_SPLASH_PERCENT_OFF = "sales_splash_percent_off";
                public const string SALES_SPLASH_PERCENT_BONUS = "sales_splash_percent_bonus";
                /// <summary>
                /// Differs from PaymentActionEvent.STORE only in its first letter's case, and an
                /// ordinal comparison treats the two as different values.
                /// </summary>
                public const string IAP_SCREEN = "store";
            }

            public class RetryTypes
            {
                /// <summary>
                /// Five retry types, kept apart from the three outcome strings in RetryActions that
                /// follow.
                /// </summary>
                public const string BUNDLE_LOADING = "bundle_loading";
                public const string MANIFEST_LOADING = "manifest_loading";
                public const string NO_CONNECTION = "no_connection";
                public const string CONNECTION_LOST = "connection_lost";
                public const string IAP_UNAVAILABLE = "iap_unavailable";
            }

            public class RetryActions
            {
                public const string ATTEMPT = "attempt";
                public const string FAILURE = "failure";
                public const string SUCCESS = "success";
            }

            /// <summary>
            /// Snake case reason strings for currency events. A few repeat values from other
            /// groups, for example CHARACTER_UNLOCK here has the same text as
            /// Action.CHARACTER_UNLOCK.
            /// </summary>
            public class InAppCurrencyEventType
            {
                // Earn
                public const string LOGIN = "login";
                // Outfit
                public const string OUTFIT_CRAFTING = "outfit_crafting";
                // Facade
                public const string FACADE_CRAFTING = "facade_crafting";                
                // Entity
                public const string ENTITY_PURCHASE = "entity_purchase";
                public const string ENTITY_COLLECT = "entity_collect";
                public const string ENTITY_PLACE = "entity_place";
                // Player
                public const string PLAYER_LEVEL_UP_REWARD = "player_level_up_reward";
                // IAP
                public const string HARD_CURRENCY_PURCHASE = "hard_currency_purchase";
                public const string SOFT_CURRENCY_PURCHASE = "soft_currency_purchase";
                // Welcome Package
                public const string WELCOME_CURRENCY_SOFT = "welcome_currency_pack_soft";
                public const string WELCOME_CURRENCY_HARD = "welcome_currency_pack_hard";
                public const string WELCOME_CURRENCY_PACK = "welcome_currency_pack";
                // SpeedUp
                public const string SPEED_UP = "speed_up";
                /// <summary>
                /// SPEED_UP_TUTORIAL is speedup_tutorial, with no underscore between speed and up,
                /// unlike SPEED_UP and the SPEEDUP_ names below, which keep their own spellings.
                /// </summary>
                public const string SPEED_UP_TUTORIAL = "speedup_tutorial";
                //Moments
                public const string MOMENT_REWARD = "moment_reward";
                //Quests
                public const string QUEST_REWARD = "quest_reward";
                public const string QUEST_CHAIN_REWARD = "quest_chain_reward";
                //Character Unlock
                public const string CHARACTER_UNLOCK = "character_unlock";
                //Buyout
                public const string BUYOUT_TUTORIAL = "buyout_tutorial";
                // Tutorial
                public const string TUTORIAL_GROUP_FINISHED = "tutorial_group_reward";

                public const string SEQUENCE_STEP_START = "sequence_step_start";
                public const string BUYOUT_CHARACTER_UNLOCK = "buyout_character_unlock";
                public const string BUYOUT_OUTFIT_UNLOCK = "buyout_outfit_unlock";
                public const string BUYOUT_FACADE_UNLOCK = "buyout_facade_unlock";
                public const string SPEEDUP_BUILDING_COLLECTING = "speedup_building_collecting";
                public const string SPEEDUP_BUILDING_CONSTRUCTION = "speedup_building_construction";
                public const string SPEEDUP_CHUNK_UNLOCK = "speedup_chunk_unlock";
                public const string SPEEDUP_CHEST_UNLOCK = "speedup_chest_unlock";
                public const string SPEEDUP_MOMENT_SPEEDUP = "speedup_moment_speedup";
                public const string DAILY_QUEST_REWARD = "daily_quest_reward";
            }

            public class InAppCurrencyEventContext
            {
                /// <summary>
                /// The only two context values shown, kept separate from the event type strings
                /// above.
                /// </summary>
                public const string CONSUMABLE = "consumable";
                public const string DURABLE = "durable";
            }

            public class PaymentActionEvent
            {
                public const string STORE = "Store";
                /// <summary>
                /// Lower case iap differs from Action.IAP, which is upper case, and both differ
                /// from STORE with its capital S.
                /// </summary>
                public const string IAP = "iap";
                public const string PAYMENT_ACTION = "payment_action";
            }

            public class LocalNotification
            {
                public const string PLACEMENT = "local_notification";

                public const string TYPE_VIEW = "view";
                public const string TYPE_CLOSE = "close";
            }

            /// <summary>
            /// Analytics strings for the video ad flow. PLACEMENT_SPEED_UP has the same text as
            /// InAppCurrencyEventType.SPEED_UP, so the two can only be told apart by the event they
            /// are sent with.
            /// </summary>
            public class MoPub
            {
                public const string CREATIVE = "rewarded_video";
                public const string PLACEMENT_APP_START = "app_start";
                public const string PLACEMENT_QUEST_CAROUSEL = "quest_carousel";
                public const string PLACEMENT_SPEED_UP = "speed_up";
                public const string PLACEMENT_IAP_STORE = "iap_store";
                public const string PLACEMENT_IN_GAME_OBJECT = "in_game_object";

                public const string TYPE_QUALIFIED_USER = "qualified_user";
                public const string TYPE_TRIGGER_ACHIEVED = "trigger_achieved";
                public const string TYPE_OFFER_EXTENDED = "offer_extended";
                public const string TYPE_OFFER_ACCEPTED = "offer_accepted";
                public const string TYPE_REWARD_RECEIVED = "reward_received";
            }
        }

        /// <summary>
        /// Unlike BI.MoPub above, this class holds lookup keys rather than analytics values. The
        /// scalar keys are lower snake case, the unit names are PascalCase, and the DataConstants
        /// and AdTypeActiveConstants keys are upper snake case, each exactly as written.
        /// </summary>
        public class MoPub
        {
            public const string VIDEO_AD_LIMIT_SCALAR = "video_ad_limit";
            public const string VIDEO_AD_FIRST_SETUP_SCALAR = "video_ad_first_setup";
            public class VideoAdUnitNames
            {
                public const string IAP_STORE = "IapStore";
                public const string QUEST_COMPLETE = "QuestComplete";
                public const string MARKETPLACE = "Marketplace";
                public const string IN_GAME_OBJECT = "InGameObject";
                public const string SPEED_UP = "SpeedUp";
                public const string QUEST_CAROUSEL = "QuestCarousel";
            }

            public class DeviceTypes
            {
                public const string PHONE = "Phone";
                public const string TABLET = "Tablet";
            }

            public class DataConstants
            {
                public const string REWARD_UID = "MOPUB_REWARD";
                public const string MAX_SPEED_UP_TIME_UID = "MOPUB_VIDEO_AD_SPEED_UP_TIME";
                public const string MIN_LEVEL_UID = "MOPUB_VIDEO_AD_REQUIREMENT_MIN_LEVEL";
                public const string MIN_AGE_UID = "MOPUB_VIDEO_AD_REQUIREMENT_MIN_AGE";
                public const string ADS_PER_TIME_INTERVAL_UID = "MOPUB_VIDEO_AD_ADS_PER_INTERVAL";
                /// <summary>
                /// Lacks the _UID suffix of its neighbours but holds the same upper case key form.
                /// </summary>
                public const string IS_PAYER_REQUIREMENT = "MOPUB_VIDEO_AD_REQUIREMENT_IS_PAYER";
            }

            public class AdTypeActiveConstants
            {
                public const string SHOW_IAP = "MOPUB_SHOW_IAP_ADS";
                public const string SHOW_SPEED_UP = "MOPUB_SHOW_SPEEDUP_ADS";
                public const string SHOW_QUEST = "MOPUB_SHOW_QUEST_ADS";
                public const string SHOW_WORLD_OBJECT = "MOPUB_SHOW_WORLD_ADS";
            }
        }

        public class Player
        {
            // player scalars
            public const string STORYBOARD_INTRO_SCALAR_UID = "storyboard_intro_viewed";   // player scalar value for the storyboard intro movie
            public const string IAP_CONSENT_SCALAR_UID = "iap_consent_viewed";             // player scalar which is tracked for the in app purchase consent
            public const string SETTINGS_MUSIC_UID = "settings_music";                     // player scalar which determines if music is on or not
            public const string SETTINGS_SOUND_UID = "settings_sound";                     // player scalar which determines if sfx is on or not
            public const string SETTINGS_LANGUAGE_UID = "settings_language";               // player scalar which determines the user language. This may not always be in english!
            /// <summary>
            /// Same text as Language.ENGLISH_LANGUAGE_UID. The two are separate consts, so changing
            /// one does not change the other.
            /// </summary>
            public const string ENGLISH_LANGUAGE_UID = "en_us";                            // Static english language for consideration    

            public const string PLAYER_NOTIFICATION_STATE_UID = "player_notification_state";
            /// <summary>
            /// The _YES and _NO constants are the two values stored under this key.
            /// </summary>
            public const string PLAYERPREFS_SERVEROVERRIDE_RESET_KEY = "ServerOverrideReset"; // Key to track if we want to rest the server to default each time we start
            public const string PLAYERPREFS_SERVEROVERRIDE_RESET_KEY_YES = "yes";
            public const string PLAYERPREFS_SERVEROVERRIDE_RESET_KEY_NO = "no";
            public const string PLAYERPREFS_SERVEROVERRIDE_USERIP_KEY = "ServerOverrideUserIP";
            /// <summary>
            /// The seven constants ending in DEFAULT, DEV, QA, QA2, STAGE, USERIP and PROD are the
            /// values stored under this key. PLAYERPREFS_SERVEROVERRIDE_USERIP_KEY above is a
            /// separate key, not one of these values.
            /// </summary>
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY = "ServerOverride"; // Player pref key for setting the server override
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_DEFAULT = "default";
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_DEV = "dev";
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_QA = "qa";
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_QA2 = "qa2";
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_STAGE = "stage";
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_USERIP = "userip";
            public const string PLAYERPREFS_SERVEROVERRIDE_KEY_PROD = "prod";

            public const string LOAD_ONLY_UNLOCKED_BUNDLES_PREFS_KEY = "Princess_DebugOnlyLoadUnlockedBundles";
        }

        public class Values
        {
            /// <summary>
            /// Evaluated at compile time to 86400. As an int it overflows when multiplied by more
            /// than 24855 days, since int.MaxValue divided by 86400 is about 24855.1, so longer
            /// spans need a long or TimeSpan.
            /// </summary>
            public const int ONE_DAY_IN_SECONDS = 1 * 24 * 60 * 60;
        }

        public class DailyObjectives
        {
            /// <summary>
            /// Upper snake case keys, the same form used for the video ad data keys, the Screen
            /// keys and the welcome package and rate-app constants in Data.
            /// </summary>
            public const string NUMBER_OF_DAILY_OBJECTIVES_UID = "NUMBER_OF_DAILY_OBJECTIVES";
            public const string DAILY_OBJECTIVE_UNLOCK_REQUIREMENT_UID = "DAILY_OBJECTIVE_UNLOCK_REQUIREMENT";
            public const string DAILY_OBJECTIVE_RESET_TIME_UID = "DAILY_OBJECTIVE_RESET_TIME";
        }

        public class Tutorial
        {
            public const string TUTORIAL_COMPLETE_SCALAR = "tutorial_complete";  // The key used to tell us if the tutorial has been completed
            public const string TUTORIAL_GROUP_INDEX_SCALAR = "tutorial_group_index";		// Key used to determine which tutorial group the player should be shown next.
            public const string TUTORIAL_SUPPRESS_WANDER = "suppress_wander";       // Key for player data to control random chance for characters to wander.
            public const string TUTORIAL_SUPPRESS_DOOBERS = "suppress_doobers";     // Key for player data to control timer and random triggering for doobers.
            public const string SUPPRESS_BUILDING_INDICATOR_UID = "suppress_building_collect_indicators";  // Hides all collect indicators for buildings to prevent issues with Tutorial highlighting.
            public const string SUPPRESS_EXTERIOR_MOMENT_SPEED_UP_SCREEN = "suppress_exterior_moment_speed_up_screen";  // Used to bypass the speed up screen in the exterior world
            public const string TUTORIAL_XP_BAR_SCALAR = "hud_btn_exp_disabled";            // If the XP button is disabled or not
            public const string TUTORIAL_BUTTON_SETTINGS_SCALAR = "hud_btn_settings_disabled";    // Used to disabled/enable the settings button
            public const string TUTORIAL_BUTTON_MARKET_SCALAR = "hud_btn_market_disabled";           // Uas to disable/enable the marketplace button
            public const string TUTORIAL_BUTTON_TASK_SCALAR = "hud_btn_task_disabled";             // Used to disable/enable the tasks button
            public const string TUTORIAL_BUTTON_QUEST_SCALAR = "hud_btn_quest_disabled";           // Used to disable/enable the quest button
            public const string TUTORIAL_BUTTON_INVENTORY_SCALAR = "hud_btn_inventory_disabled";       // Used to disable/enable the inventory button
            public const string TUTORIAL_BUTTON_HARD_CURRENCY_SCALAR = "hud_btn_hard_disabled";      // Used to disable/enable the hard currency button
            public const string TUTORIAL_BUTTON_SOFT_CURRENCY_SCALAR = "hud_btn_soft_disabled";      // Used to disable/enable the soft currency button
            public const string TUTORIAL_FAIRY_GOD_MOTHER_LOCATION_MOMENT_SCALAR = "tutorial_fgm_location_moment";  // Used to create a moment for the FGM to run to inside the Castle during the tutorial
            public const string TUTORIAL_FGM_DIALOG_TEXT = "tutorial_fgm_location_moment_text";  // Used to display a bit of text during the FGM moment
            public const string TUTORIAL_SHOW_SPEEDUP_SCREEN_SCALAR = "tutorial_show_speedup_screen";       // Used to determine if we want to show the speed up screen in the tutorial or not
            /// <summary>
            /// These two are PascalCase name prefixes rather than scalar keys like the rest of the
            /// class, so they are matched against object names, not stored player values.
            /// </summary>
            public const string TUTORIAL_LEVEL_UP_SCREEN = "LevelUpScreen";  // Name prefix used for the level up screen
            public const string TUTORIAL_CHARACTER_TASK_SCREEN = "CharacterTaskScreen"; // Name prefix used for the character screen during a character task

        }

        public class Camera
        {
            /// <summary>
            /// The distances keep MIN_DISTANCE 300 ≤ DISTANCE 450 ≤ MAX_DISTANCE 1500, and both UI
            /// zoom values, 350 and 600, fall inside that range. The epic range of 250 to 500
            /// starts below MIN_DISTANCE.
            /// </summary>
            public const float FOV = 10.0f;
            public const float DISTANCE = 450.0f;
            public const float MIN_DISTANCE = 300.0f;
            public const float MAX_DISTANCE = 1500.0f;
            public const float UI_CHARACTER_ZOOM_VALUE = 350.0f;
            public const float UI_BUILDING_ZOOM_VALUE = 600.0f;
            public const float UI_CHARACTER_MOVEMENT_LERP_VALUE = 6.0f;
            public const float UI_CHARACTER_ZOOM_LERP_VALUE = 4.0f;
            public const float CHARACTER_EPIC_MOMENT_ZOOM = 0.0f;
            public const float EPIC_MIN_DISTANCE = 250.0f;
            public const float EPIC_MAX_DISTANCE = 500.0f;
            public const float ZOOM_LERP_SPEED = 8.0f;
            public const float AUDIO_LISTENER_LERP_SPEED = 6.0f;
            public const float ZOOM_MODIFIER = 395.0f;
            public const float PLACEMENT_MIN_PAN = 0.25f;
            public const float FAR_PLANE_MULT = 1.9f;
            public const float NEAR_PLANE_MULT = 0.5f;
            public const float PAN_FRICTION = 10.0f;
            public const float MIN_PAN_DISTANCE = 0.2f;
            public const float AUDIO_LISTENER_MAX_Y = 200.0f;
            /// <summary>
            /// Ends with GAMEOBJECT_NAME after a Cameras/ prefix, but the two are separate
            /// literals, so renaming the object means editing both.
            /// </summary>
            public const string GAMEOBJECT_PATH = "Cameras/LocationCamera";
            public const string GAMEOBJECT_NAME = "LocationCamera";
            public const string GAMEOBJECT_AUDIO_LISTENER = "AudioListener";
        }
        
        public class Screen
        {
            /// <summary>
            /// Used as a per-inch figure: at 200 dots per inch, Input.PICK_DRAG_THRESHOLD_INCHES of
            /// 0.1 is 20 pixels.
            /// </summary>
            public const float DEFAULT_DPI = 200.0f;
            public const string ALERT_SCREEN_DELAY_UID = "ALERT_SCREEN_DELAY";
            public const string ALERT_SCREEN_HUD_WAIT_UID = "ALERT_SCREEN_HUD_WAIT";
            public const string PREPARING_VIDEO_AD_TIMEOUT_UID = "PREPARING_VIDEO_AD_TIMEOUT";
        }   
        
        public class Input
        {
            public const float DRAG_THRESHOLD = 0.1f;
            /// <summary>
            /// Given in inches rather than pixels, so it converts through a dots-per-inch value.
            /// With Screen.DEFAULT_DPI of 200, 0.1 inch becomes 20 pixels.
            /// </summary>
            public const float PICK_DRAG_THRESHOLD_INCHES = 0.1f;
            public const float SCROLL_MULTIPLIER = 50.0f;
            public const float PINCH_MULTIPLIER = 2.0f;
            // Duration before mouse down is considered a click and hold.
            public const float CLICK_AND_HOLD_TIME = 1.5f;
        }
        
        public class World
        {
            /// <summary>
            /// The road factor is exactly twice the tile factor, 20 against 10.
            /// </summary>
            public const float TILE_TO_WORLD_SCALE_FACTOR = 10.0f;
            public const float ROAD_TO_WORLD_SCALE_FACTOR = 20.0f;
            /// <summary>
            /// This is 1/30 of a second written as the nearest float, matching
            /// Application.TARGET_FRAME_RATE of 30.
            /// </summary>
            public const float MAX_PHYSICS_TIME_STEP = 0.033333335f;

            /// <summary>
            /// Returns (5, 0, 5), half of TILE_TO_WORLD_SCALE_FACTOR on x and z with y left at
            /// zero. It is built anew on each read, and because Vector3 is a struct every caller
            /// gets its own value, so changing one result leaves later reads unchanged.
            /// </summary>
            public static Vector3 HALF_WORLD_SCALE
            {
                get
                {
                    return new Vector3(TILE_TO_WORLD_SCALE_FACTOR / 2, 0, TILE_TO_WORLD_SCALE_FACTOR / 2);
                }
            }
            public const string PATCH_ANIM_PREFAB = "Art/Prefab/Entity/ent_mip_cons_patch_shuttle";
            public const string BORDER_STITCH_PREFAB = "Art/Prefabs/Stitching/mip_border_stitching";
            public const string BORDER_STITCH_MATERIAL = "Art/Prefabs/Stitching/mip_border_stitching_mat";
            public const string TERRAIN_OVERLAY_MATERIAL = "Art/Prefabs/mip_terrain_overlay_mat";
            public const string PATCH_SEW_SOUND_PREFAB = "Audio/Building Sound Prefabs/PatchSew";
            /// <summary>
            /// An event path in the same slash-separated form as Audio.Event.UI.BUTTON, unlike
            /// PATCH_SEW_SOUND_PREFAB above, which is a folder path.
            /// </summary>
            public const string PATCH_SEW_SOUND_EVENT = "UI/Patch/Sew";
            
        }

        public class Layer
        {
            /// <summary>
            /// Unity layer indices run from 0 to 31, and a LayerMask sets bit 1 &lt;&lt; index. For
            /// example, GROUND_LAYER 8 gives 256, and ground plus CHARACTER_LAYER 17 gives 256 |
            /// 131072 = 131328.
            /// </summary>
            public const int DEFAULT_LAYER = 0;
            public const int GROUND_LAYER = 8;
            public const int FOOTPRINT_COLLISION_LAYER = 11;
            public const int CONVERSATION_LIGHT_LEFT_LAYER = 13;
            public const int CONVERSATION_LIGHT_RIGHT_LAYER = 14;
            public const int ENTITY_EDIT_MODE_LAYER = 16;
            public const int CHARACTER_LAYER = 17;
        }

        public class Entity
        {
            public const string XFORM_NAME = "Xform";  // This is used to identify the root of any entity. This is setup in the exporter
            /// <summary>
            /// ROOT_NAME and ROOT_PATH_NAME hold the same text, and ANIMATOR_PATH_NAME is that root
            /// followed by /Model, so renaming the root in the model means updating all three.
            /// </summary>
            public const string ROOT_NAME = "AnimationRoot";
            public const string ROOT_PATH_NAME = "AnimationRoot";
            public const string ANIMATOR_PATH_NAME = "AnimationRoot/Model"; // the path that the animation component is set to
            public const string BADGE_ROOT_NAME = "Badges";
            /// <summary>
            /// A char const, so it can be passed straight to string.Split(char) or IndexOf(char)
            /// without allocating a string.
            /// </summary>
            public const char BADGE_ID_SEP = '_';
            public const string CHARACTER_ROOT_NAME = "CharacterAttach";

            // Constants for controlling materials used for transparent entity placement.
            public const string SHADER_NAME = "Princess/Unlit/Texture Tint";
            public const string TRANSPARENT_MATERIAL = "Art/transparent-entity";
            /// <summary>
            /// The four cost type values share the et_ prefix and differ only in the part after it.
            /// </summary>
            public const string DECOR_COST__TYPE = "et_decor";
            public const string BUILDABLE_COST__TYPE = "et_buildable";
            public const string LANDMARK_COST__TYPE = "et_landmark";
            public const string CLEARABLE_COST__TYPE = "et_clearable";
            /// <summary>
            /// Dotted keys, unlike the slash paths and snake case keys elsewhere in this class.
            /// </summary>
            public const string FOOTPRINT_INVALID_COLOR = "footprint.invalid";
            public const string FOOTPRINT_VALID_COLOR = "footprint.valid";
            public const string FOOTPRINT_VALID_EXTENDED_COLOR = "footprint.valid_extended";
            public const string FOOTPRINT_TARGET_COLOR = "footprint.target";

            public const float MOVE_SPEED_TASK_INCREASE = 2.0f;

            public const float PLACEMENT_MODE_COLLISION_SIZE_MULTIPLY = 1.0f;
            public const float PLACEMENT_MODE_COLLISION_SIZE_ADD = 15.0f;
        }

        public class Animation
        {
            public class Character
            {
                /// <summary>
                /// The int constants below are the values this parameter takes. They are not
                /// contiguous: 0 and 1, then 100 and 103.
                /// </summary>
                public const string CONTROLLER_PARAM = "state";

                // NOTE: These must match the values on the mecanim controller. Values are packed into a bit mask - for easy equals.
                public const int IDLE = 0;        // 0b0 == 0
                public const int WALK = 1;        // 0b1 == 1;
                public const int TASK = 100;
                public const int LEVEL_UP = 103;

                /// <summary>
                /// WAVE and IDLE_ACTIVE hold the same text as WAVE_CLIP_NAME and
                /// IDLE_ACTIVE_CLIP_NAME, but they are separate consts, so each pair has to be
                /// changed together by hand.
                /// </summary>
                public const string WAVE = "wave";
                public const string IDLE_ACTIVE = "idle_active";

                // animation names
                public const string LEVEL_UP_CLIP_NAME = "level_up";
                public const string IDLE_CLIP_NAME = "idle";
                public const string WAVE_CLIP_NAME = "wave";
                public const string IDLE_ACTIVE_CLIP_NAME = "idle_active";
                public const string TASK_IN_CLIP_NAME = "task_in";
                public const string TASK_LOOP_CLIP_NAME = "task_loop";
                public const string TASK_OUT_CLIP_NAME = "task_out";
                public const string WALK_CLIP_NAME = "walk";

                // Controls how much a character's idle speed can be randomly adjusted by
                public const float MIN_IDLE_SPEED = 0.75f;
                /// <summary>
                /// Together with MIN_IDLE_SPEED this gives a band from 0.75 to 1.25, which is 25
                /// percent either side of normal speed 1.0.
                /// </summary>
                public const float MAX_IDLE_SPEED = 1.25f;
            }

            public class Entity
            {
                /// <summary>
                /// Inside Animation, a bare Entity resolves to this nested class rather than to
                /// Constants.Entity, so code in here must write Constants.Entity to reach the other
                /// one.
                /// </summary>
                public const string BOUNCE = "Bounce";
                public const string SPAWN = "Spawn";
                public const string DESPAWN = "Despawn";
            }
        }

        public class Sales
        {
            // Sales
            public const string DAYS_STRING_UID = "str_ui_sale_day_string";	    // "{0} day left"
            public const string FINAL_DAY_STRING_UID = "str_ui_sale_final_day_string"; // "{0} day left"
        }

        public class UI
        {
            /// <summary>
            /// Resource-style paths relative to an asset root, with no file extension.
            /// </summary>
            public const string LOADING_SCREEN_PATH = "UI/Prefab/LoadingScreen/ui_app_loading_screen";
            
            // Textures
            public const string ICON_TEXTURE_PATH = "UI/Textures/Icons/";
            public const string STORY_ICON_TEXTURE_PATH = "UI/Textures/story_ip/";
            public const string STORY_IP_TAB_ICON_TEXTURE_PATH = "UI/Textures/ipTabs/";
            public const string CHARCTER_ICON_TEXTURE_PATH = "UI/Textures/character_icons/";
            public const string CHARACTER_TEXTURE_PATH = "UI/Textures/character/";
            public const string CHARACTER_CONVERSATION_TEXTURE_PATH = "UI/Textures/dialogue_character/";
            public const string CHARACTER_UI_TEXTURE_PATH = "UI/Textures/ui_character/";
            public const string VISUAL_STYLE_TEXTURE_PATH = "UI/Textures/visualStyle/";

            // Prefabs
            public const string PERFORMANCE_SCREEN_PATH = "UI/Prefab/util/ui_performance";
            
            /// <summary>
            /// A static field rather than a const, so it is read at run time and can be reassigned,
            /// and later reads see the new path.
            /// </summary>
            public static string SPRITE_DATA_FILE = "UI/data_sprites";

            /// <summary>
            /// Separate from Input.DRAG_THRESHOLD, which is 0.1; the two values are a hundredfold
            /// apart and are not interchangeable.
            /// </summary>
            public const float RESTRICTED_DRAG_THRESHOLD = 10.0f;
            public const float ITEM_HOLD_SECONDS = 0.25f;
            public const string INVENTORY_UID = "inventory";
            public const string SPLASH_SCREEN_NAME = "ui_splash_screen";
            public const string DEFAULT_COLLECT_INDICATOR_ICON = "checkmark";
            public const string SOFT_CURRENCY_INDICATOR_ICON = "soft_currency_indicator";

            // Alert screens
            public const float DEFAULT_RARE_DOOBER_COLLECT_DELAY = 1.2f;
            public const float CYTERA_QUOTE_TIME = 8.0f;

            public class StringUid
            {
                /// <summary>
                /// Title and body keys come in pairs for hard, soft and event currency, so each
                /// not-enough message needs both of its strings present.
                /// </summary>
                public const string NOT_ENOUGH_HARD_TITLE = "not_enough_hard_currency_title";
                public const string NOT_ENOUGH_HARD = "ui_not_enough_hard_currency";
                public const string NOT_ENOUGH_SOFT_TITLE = "not_enough_soft_currency_title";
                public const string NOT_ENOUGH_SOFT = "ui_not_enough_soft_currency";
                public const string NOT_ENOUGH_EVENT_TITLE = "not_enough_event_currency_title";
                public const string NOT_ENOUGH_EVENT = "ui_not_enough_event_currency";
                /// <summary>
                /// Ends in an underscore, so it forms a full key only once a suffix is appended.
                /// </summary>
                public const string NORMALIZED_DROP_UID_PREFIX = "normalized_drop_";
                // Single character time strings - used in multiple places
                public const string SINGLE_CHAR_DAYS = "str_ui_days_short";
                public const string SINGLE_CHAR_HOURS = "str_ui_hours_short";
                public const string SINGLE_CHAR_MINUTES = "str_ui_minutes_short";
                public const string SINGLE_CHAR_SECONDS = "str_ui_seconds_short";
                public const string EVERY_STRING = "marketplace_every";
                public const string PRODUCES_STRING = "str_ui_deco_produces";
                public const string REQUIRES_STRING = "str_ui_deco_requires";
                // Timer strings
                public const string TIMER_REMAINING_STRING_UID = "str_ui_speed_up_remaining";
                public const string TIMER_COMPLETE_STRING_UID = "ui_entity_status_timer_complete";

            }

            public class PrefabElements
            {
                public const string BUTTON_CLOSE = "close_button";
                public const string BUTTON_CLOSE_TWO = "close_button2";
                public const string BUTTON_CLOSE_THREE = "close_button3";
            }

            public class MarketPlaceFilters
            {
                /// <summary>
                /// Same text as Data.ALL_LOCATIONS; the other filters are single lower case words.
                /// </summary>
                public const string FILTER_ALL = "all";
                public const string ENTITY_FILTER_EVENT = "event";
                public const string ENTITY_FILTER_BUILDING = "building";
                public const string ENTITY_FILTER_DECOR = "decor";
                public const string ENTITY_FILTER_CHARACTER = "character";
                public const string ENTITY_FILTER_STORAGE = "storage";
            }
        }

        public class Assets
        {
            public const string MISSING_ASSET = "Art/Prefabs/Entities/missing_asset";
            public const string MISSING_ICON_ASSET = "UI/Textures/icon_missing";
            public const string ENTITY_PREFAB_PATH = "Art/Prefab/Entity/";
            public const string ENTITY_SOUND_PREFAB_PATH = "Audio/Building Sound Prefabs/";
            public const string CHUNK_PREFAB_PATH = "Art/Prefab/Chunk/";
            public const string CHARACTER_PREFAB_PATH = "Art/Prefab/Character/";
            public const string TASK_PREFAB_PATH = "Art/Prefab/Moments/";
            public const string SKIRT_PREFAB_PATH = "Art/Prefab/Skirt/";
            public const string PARTICLE_SYSTEM_PATH = "UI/Prefab/Particle/";
            public const string UI_ANIMATION_ROOT_PATH = "UI/"; // Root path for ui related animations assets "UI/KeyframeAnimations/Animation/<name>
            public const string ANIMATION_ROOT_PATH = "Art/"; // "Art/KeyframeAnimations/Animation/<name>
            public const string DESIGN_DATA_PATH = "Design/Data/";
            /// <summary>
            /// These const paths are concatenated at compile time: PATCHES_DATA_PATH is
            /// Design/Data/Patches/, BASEDATA_PATH is Design/Data/Patches/base, LOCALIZATION_PATH
            /// is Design/Data/Localization/, and STARTUPDATA_PATH is Design/Data/startup. Changing
            /// DESIGN_DATA_PATH moves all four.
            /// </summary>
            public const string PATCHES_DATA_PATH = DESIGN_DATA_PATH + "Patches/";
            public const string BASEDATA_PATH = PATCHES_DATA_PATH + "base";
            public const string LOCALIZATION_PATH = DESIGN_DATA_PATH + "Localization/";
            public const string STARTUPDATA_PATH = DESIGN_DATA_PATH + "startup";
            public const string FOOTPRINT_PREFAB = "Art/Prefab/FootprintObject";
            public const int ASSET_UNLOAD_WAIT_SECONDS = 2; // time to wait when an asset is marked for unload to do actual unload; if that asset is requested during this time it will go back to loaded and not unloaded
            /// <summary>
            /// The limit is 1 in general and 3 while the loading screen is up, per the constant
            /// that follows.
            /// </summary>
            public const int MAX_CONCURRENT_DOWNLOADS = 1;
            public const int MAX_CONCURRENT_DOWNLOADS_WHILE_AT_LOADING_SCREEN = 3;
            /// <summary>
            /// Only System and UnityEngine are imported, and System.Threading is not, so
            /// ThreadPriority here is UnityEngine's enum.
            /// </summary>
            public const ThreadPriority DOWNLOAD_THREAD_PRIORITY = ThreadPriority.Low;
            /// <summary>
            /// Network requests allow 5 attempts and bundle loads 3; the two limits are separate.
            /// </summary>
            public const int MAX_NETWORK_REQUEST_ATTEMPTS = 5;
            public const int MAX_BUNDLE_RETRY_ATTEMPTS = 3;
            public const float INITIAL_RETRY_DELAY = 0.5f;
            public const int MAX_CONCURRENT_LOADING = 1;
        }

        public class Data
        {
            // Entity Format Tags
            public const string AUTO_COLLECT_TAG = "@AUTO_COLLECT";
            public const string CRAFTING_TAG = "@CRAFTING";
            public const string UNLIMITED_TAG = "@UNLIMITED";
            public const string STATIC_TAG = "@STATIC";
            public const string NO_FOOTPRINT_TAG = "@NOFOOTPRINT";
            public const string INVENTORY_TAG = "@INVENTORY";
            public const string RESOURCE_ENTITY_TAG = "@RESOURCE_ENTITY";
            public const string AUTO_START_TAG = "@AUTO_START";
            public const string CUSTOM_MODEL_ALIGNMENT_TAG = "@CUSTOM_MODEL_ALIGNMENT";
            public const string HIDE_WHEN_PLAYER_SCALAR_ZERO_TAG = "@HIDE_WHEN_PLAYER_SCALAR_ZERO";
            public const string DISABLE_TAG = "@UNUSED";
            public const string STORE_TAG = "@STORE";
            public const string UNLOCK_TAG = "@UNLOCK";
            public const string TUTORIAL_TAG = "@TUTORIAL";
            public const string MYSTERY_TAG = "@MYSTERY";
            public const string ALL_LOCATIONS = "all";
            public const string IP_UNLOCK_TAG = "@IP_UNLOCK";
            public const string CHALLENGE_TAG = "@CHALLENGE";
            public const string VIDEO_AD_TAG = "@VIDEO_AD";
            public const string NO_STORE_TAG = "@NOSTORE";
            public const string EVENT_OPTIONAL_TAG = "@EVENTOPTIONAL";

            // Playerdata
            public const string HARD_CURRENCY_UID = "hard";
            public const string SOFT_CURRENCY_UID = "soft";
            public const string XP_UID = "xp";
            public const string LEVEL_UID = "level";
            public const string MIN_XP_LEVEL_UID = "level_min_xp";
            public const string MAX_XP_LEVEL_UID = "level_max_xp";
            public const string IS_PAYER_UID = "is_payer";
            public const string WELCOME_PACKAGE_SEEN_UID = "welcome_package_seen";

            // Welcome Package Constants
            public const string WELCOME_PACKAGE_UNLOCK_LEVEL_CONSTANT_UID = "WELCOME_PACKAGE_UNLOCK_LEVEL";
            public const string WELCOME_PACKAGE_MINIMUM_AGE_CONSTANT_UID = "WELCOME_PACKAGE_MINIMUM_AGE";

            // Rate this App Constants
            public const string RATE_APP_DAYS_AFTER_INSTALL_CONSTANT_UID = "RATE_THIS_APP_DAYS_AFTER_INSTALL";
            /// <summary>
            /// These scalar keys are camelCase, unlike the snake case player scalars elsewhere, and
            /// must be written with exactly this casing.
            /// </summary>
            public const string RATE_APP_LAST_MINOR_VERSION_SHOWN_SCALAR = "rateAppShownMinorVersion";
            public const string RATE_APP_LAST_MAJOR_VERSION_SHOWN_SCALAR = "rateAppShownMajorVersion";
            public const string RATE_APP_NEXT_SHOW_TIME_STAMP_SCALAR = "rateAppTimeStamp";

            // Helpshift Constants
            public const string DEFAULT_CUSTOMER_SUPPORT_URL = "http://help.fairytales.example/Games/Enchanted-Tales";
            /// <summary>
            /// Upper case keys for looking up URLs, separate from the literal default URL just
            /// above.
            /// </summary>
            public const string CUSTOMER_SUPPORT_CONSTANT_UID = "CUSTOMER_SUPPORT_URL";
            public const string VISIT_CYTERA_CONSTANT_UID = "VISIT_CYTERA_URL";
            public const string TERMS_OF_SERVICE_CONSTANT_UID = "TERMS_OF_SERVICE_URL";
            public const string PRIVACY_CONSTANT_UID = "PRIVACY_URL";

            public const string DAILY_OBJECTIVE_ENTITY_UID = "e_bldg_neu_daily_challenge";

            public const string MOPUB_ENTITY_UID = "e_video_ad";
            public const string STORAGE_COUNT_UID = "storage_count";

            public const string CHEAT_DATE_OFFSET = "date_offset";
        }

        public class Language
        {
            /// <summary>
            /// Seven codes, each a lower case language, an underscore and a region, and
            /// ENGLISH_LANGUAGE_UID has the same text as Player.ENGLISH_LANGUAGE_UID.
            /// </summary>
            public const string ENGLISH_LANGUAGE_UID = "en_us";
            public const string GERMAN_LANGUAGE_UID = "de_de";
            public const string SPANISH_LANGUAGE_UID = "es_la";
            public const string FRENCH_LANGUAGE_UID = "fr_fr";
            public const string ITALIAN_LANGUAGE_UID = "it_it";
            public const string PORTUGUESE_LANGUAGE_UID = "pt_br";
            public const string RUSSIAN_LANGUAGE_UID = "ru_ru";
        }

        public class IAP
        {
            /// <summary>
            /// Five store names in lower snake case, each ending in store except
            /// GOOGLE_PLAY_STORE_NAME.
            /// </summary>
            public const string GOOGLE_PLAY_STORE_NAME = "google_play";
            public const string IOS_STORE_NAME = "ios_store";
            public const string WP_STORE_NAME = "wp_store";
            public const string WSA_STORE_NAME = "windows_store";
            public const string AMAZON_STORE_NAME = "amazon_store";
        }

        public class Roads
        {
            public const string ROAD_TILE_PREFAB = "Art/Prefabs/road_tile";
        }

        public class Pathing
        {
            public const float TurnSpeed = 10.0f;
            public const float DEFAULT_END_THRESHOLD = 0.001f;
            /// <summary>
            /// With MAX_WEIGHT at 255, which is byte.MaxValue, no byte can exceed it, and
            /// MIN_WEIGHT is 1, not 0.
            /// </summary>
            public const byte MAX_WEIGHT = 255;
            public const byte MIN_WEIGHT = 1;
        }

        public class Server
        {
            /// <summary>
            /// 180 seconds is 3 minutes. Declared as Int32, which is the same type as int.
            /// </summary>
            public const Int32 DefaultKeepAliveWaitTime = 180; // How often we want to announce ourselves (in seconds)

            /// <summary>
            /// The two pref keys are camelCase like the message fields below, but they are names
            /// for stored values, not fields sent in a message.
            /// </summary>
            public const string PREF_PLAYER_ID = "prefPlayerId";
            public const string PREF_PLAYER_SECRET = "prefPlayerSecret";
            public const string ACTION = "action";
            public const string ARGS = "args";
            public const string AUTH_KEY = "authKey";
            public const string BATCH = "batch";
            public const string COMMANDS = "commands";
            public const string DATA = "data";
            public const string EXPIRES = "expires";
            public const string LAST_LOGIN_TIME = "lastLoginTime";
            public const string PICKUP_MESSAGES = "pickupMessages";
            public const string PLAYER_ID = "playerId";
            public const string CREATE_PLAYER = "createPlayer";
            public const string PROTOCOL_VERSION = "protocolVersion";
            public const string REQUEST_ID = "requestId";
            public const string TOKEN = "token";
            public const string REQUEST_TOKEN = "requestToken";
            public const string RESULT = "result";
            public const string SERVER_TIME = "serverTime";
            public const string SERVER_TIMESTAMP = "serverTimestamp";
            public const string STATUS = "status";           
            public const string REASON = "reason";
            public const string RAW_ERROR = "rawError";            
            public const string TIME = "time";
            public const string USER_ID = "userId";
            public const string PREFIX = "prefix";
            public const string CLIENT_CHECKSUM_STRING = "clientState";
            public const string SECRET = "secret";
            public const string LIVENESS = "liveness";
            public const string ABTESTS = "abTests";
            public const string SETTINGS = "settings";
            public const string BLOB = "blob";
            public const string RECEIVED_FORCE_UPDATE = "receivedForceUpdate";
            public const string MESSAGE = "message";
            public const string LOCALE_PREFERENCE = "locale";
            public const string DEVICE_TOKEN = "deviceToken";
            public const string DEVICE_TYPE = "deviceType";
            public const string DEVICE_INFO = "deviceInfo";
            public const string TIME_ZONE_OFFSET = "timeZoneOffset";
            public const string FIRST_TIME_PLAYER = "firstTimePlayer"; // use this for "CreatePlayer" as well!
            public const string CREATED = "created";            
            public const string CLIENT_PREFS = "clientPrefs";
            public const string PLAYER_NAME = "playerName"; // used for login request
            /// <summary>
            /// Same text as SCALARS below, so the two constants are interchangeable in any message.
            /// </summary>
            public const string PLAYER_SCALARS = "scalars";
            public const string AGE = "age";
            public const string CLIENT_VERSION = "clientVersion";
            public const string CDN_ROOTS = "cdnRoots";
            public const string CMS_VERSION = "cmsVersion";
            public const string APP_CODE = "appCode";
            public const string ENVIRONMENT = "environment";
            public const string MANIFEST = "manifest";
            public const string MANIFEST_VERSION = "manifestVersion";
            public const string PATCHES = "patches";
            public const string CHUNK_UID = "chunkUid";
            public const string ITEM_UID = "itemUid";
            public const string ENTITY_UID = "entityUid";
            public const string CONTENT_GROUP_UID = "contentGroupUid";
            public const string CONTENT_GROUP_CHUNK_ID = "contentGroupChunkId";
            public const string SCALARS = "scalars";
            public const string VALUE = "value";
            public const string SCALAR = "scalar";
            public const string REWARD = "reward";
            public const string FULL_URLS = "fullUrls";
            public const string ENTITY_ID = "entityId";
            public const string TILE = "tile";
            public const string QUEST_UID = "questUid";
            public const string QUEST_STATE = "questState";
            public const string TASK_UID = "taskUid";
            public const string TASK_STATE = "taskState";
            public const string CHARACTER_UID = "characterUid";
            public const string CHARACTER_UNLOCK_UID = "characterUnlockUid";
            public const string OUTFIT_UID = "outfitUid";
            public const string ROAD_DELTAS = "roadDeltas";
            public const string SCALAR_UID = "scalarUid";
            public const string QUANTITY = "quantity";
            public const string ITEM_UID_QUANTITY_MAP = "itemUidQuantityMap";
            public const string RECEIPT = "receipt";
            public const string VENDOR_KEY = "vendorKey";
            public const string PLATFORM_NAME = "platformName";
            public const string EXTRA_PARAMS = "extraParams";
            public const string EXTRA_CONTEXT = "extraContext";

            public class Messages
            {
                /// <summary>
                /// Field names found inside a messages payload, kept apart from the top-level
                /// fields above.
                /// </summary>
                public const string MESSAGES = "messages";
                public const string DELTA = "delta";
                public const string REWARDS = "rewards";
                public const string ENTITIES = "entities";
            }
        }

        public class Tasks
        {
            public const float StartBufferSeconds = 2.0f;	// just an arbitrary buffer to account for transition to 
        }
        
        public class Performance
        {
            #region Stress Test

            /// <summary>
            /// A location uid string, kept in its own region apart from the gameplay constants.
            /// </summary>
            public const string STRESS_LOCATION = "loc_fairytales_stressed_out";

            #endregion
        }
    }
}
