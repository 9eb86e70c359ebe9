/*
 * Defines a timed world event read from a catalog row: minimum level, art keys, event XP and
 * currency scalar uids, and an ordered list of phase uids that Init resolves into
 * WorldEventPhaseItem objects. The nested Instance holds per-run state. It records the player's
 * level at the event's start in a player scalar and tracks which phase is active.
 * IsAvailableToPlayer combines the inherited time frame with the level gate. CleanupExpiredData
 * first pays out completed phases and then zeroes the event currency and every resource tagged
 * with this event. Init must run before EventPhases is read, because the phase list is only built
 * there.
 */
using System.Collections.Generic;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;
using System.Collections.ObjectModel;
using System;

namespace Princess.Game.Data.Items
{
    public class WorldEventItem : DurationItem
    {
        /// <summary>
        /// Runtime state for one running event, layered on the duration instance from the base
        /// class.
        /// </summary>
        public class Instance : DurationItem.Instance
        {
            private const string LEVEL_START_SCALAR_PREFIX = "event_start_level";
            private PlayerData playerData;

            public int LastViewedEventXpAmount = -1;

            public Instance(WorldEventItem item)
                : base(item)
            {
                playerData = Service.Get<PlayerData>();

                // The start level is written only while the stored scalar reads 0, so the first
                // Instance stamps the player's current level and later Instances leave it alone.
                if (playerData != null && LevelStarted == 0)
                {
                    playerData.SetScalar(EventLevelStartScalarUid, playerData.GetScalar("level"), null);
                }

                // The loop does not stop at the first match, so when several phases qualify, the
                // last one in list order becomes ActivePhase; if none qualify, it stays null.
                for (int i = 0; i < item.EventPhases.Count; ++i)
                {
                    if (item.EventPhases[i].MeetsStartRequirements)
                    {
                        ActivePhase = item.EventPhases[i];
                    }
                }
            }

            public string EventLevelStartScalarUid
            {
                get
                {
                    // For an event with Uid "spring", this builds the scalar key
                    // "event_start_level_spring".
                    return string.Format("{0}_{1}", LEVEL_START_SCALAR_PREFIX, EventItem.Uid);
                }
            }

            public int LevelStarted
            {
                get
                {
                    if (playerData != null)
                    {
                        return playerData.GetScalar(EventLevelStartScalarUid);
                    }
                    else
                    {
                        // Without player data the start level reads as 0, the same as "not
                        // recorded".
                        return 0;
                    }
                }
            }

            public WorldEventItem EventItem
            {
                get
                {
                    // This is null if the wrapped Item is not a WorldEventItem.
                    return Item as WorldEventItem;
                }
            }

            public WorldEventPhaseItem ActivePhase { get; private set; }

            public string TimeRemainingFormattedString
            {
                get
                {
                    var result = string.Empty;
                    var stringTable = Service.Get<StringData>();
                    if (stringTable != null)
                    {
                        // Shows days and hours when at least a day remains, for example 2 days 5
                        // hours gives "2" + days suffix + " 5" + hours suffix. Below a day it
                        // shows hours and minutes. Below an hour it shows minutes only, clamped at
                        // 0 so an overrun shows zero. The result is empty if there is no string
                        // table.
                        if (TimeRemaining.Days > 0)
                        {
                            result = $"{TimeRemaining.Days}{stringTable.GetString("str_ui_days_short")} {TimeRemaining.Hours}{stringTable.GetString("str_ui_hours_short")}";
                        }
                        else if (TimeRemaining.Hours > 0)
                        {
                            result = $"{TimeRemaining.Hours}{stringTable.GetString("str_ui_hours_short")} {TimeRemaining.Minutes}{stringTable.GetString("str_ui_minutes_short")}";
                        }
                        else
                        {
                            result = $"{Math.Max(TimeRemaining.Minutes, 0)}{stringTable.GetString("str_ui_minutes_short")}";
                        }
                    }

                    return result;
                }
            }

            public void UpdateEventPhases()
            {
                for (int i = 0; i < EventItem.EventPhases.Count; ++i)
                {
                    // UpdatePhaseScalar returns true only for a phase that moved from NotStarted
                    // to Active during this call, so ActivePhase changes only to newly started
                    // phases, with later phases in the list winning.
                    if (EventItem.EventPhases[i].UpdatePhaseScalar())
                    {
                        ActivePhase = EventItem.EventPhases[i];
                    }
                }
            }
        }

        public WorldEventItem(Row row, Catalog catalog) 
            : base(row, catalog)
        {
            // The constructor only copies raw catalog values; phase uids are resolved against
            // GameData later, in Init.
            MinimumLevel = row.TryGetInt("minimumLevel");

            EventIcon = row.TryGetString("eventIcon");
            EventTitleBg = row.TryGetString("eventTitleBg");
            EventSplashFrame = row.TryGetString("eventSplashFrame");

            featuredContent = row.TryGetArrayOfStrings("featuredContent");

            EventXpUid = row.TryGetString("eventXP");
            EventEndXp = row.TryGetInt("eventEndXP");

            EventCurrency = row.TryGetString("eventCurrency");

            eventPhaseUids = row.TryGetArrayOfStrings("eventPhases");
        }

        public IEnumerable<string> FeatureContent
        {
            get { return featuredContent; }
        }

        public ReadOnlyCollection<WorldEventPhaseItem> EventPhases
        {
            // The caller gets a read-only wrapper over eventPhases, which is null until Init has
            // built it.
            get { return eventPhases.AsReadOnly(); }
        }

        public int MinimumLevel { get; private set; }
        public string EventIcon { get; private set; }
        public string EventTitleBg { get; private set; }
        public string EventSplashFrame { get; private set; }
        public string EventXpUid { get; private set; }
        public int EventEndXp { get; private set; }

        // Event Currency
        public string EventCurrency { get; private set; }
        /// <summary>
        /// The lookup is lazy and cached once it succeeds; a failed lookup leaves the field null,
        /// so the next read tries again.
        /// </summary>
        public PlayerScalarItem EventCurrencyItem
        {
            get
            {
                if (eventCurrencyItem == null)
                {
                    GameData gameDataService = Service.Get<GameData>();

                    if (gameDataService != null)
                    {
                        gameDataService.TryGetItem(EventCurrency, out eventCurrencyItem);
                    }
                }

                return eventCurrencyItem;
            }
        }

        public PlayerScalarItem EventXpItem
        {
            get
            {
                if (eventXpItem == null)
                {
                    GameData gameDataService = Service.Get<GameData>();

                    if (gameDataService != null)
                    {
                        gameDataService.TryGetItem(EventXpUid, out eventXpItem);
                    }
                }

                return eventXpItem;
            }
        }

        public override bool IsAvailableToPlayer 
        { 
            get
            {
                var playerData = Service.Get<PlayerData>();
                if (playerData == null)
                {
                    Log.Error("Missing player data");
                    return false;
                }

                var currentLevel = playerData.GetScalar("level");
                // The level gate is inclusive: a player exactly at MinimumLevel qualifies if the
                // event is in its time frame.
                return IsInTimeFrame && currentLevel >= MinimumLevel;
            } 
        }

        /// <summary>
        /// Rewards are handled before progress is cleared, while each phase's Completed state is
        /// still stored. RewardPhase then moves each rewarded phase to Collected.
        /// </summary>
        protected override void CleanupExpiredData()
        {
            var playerData = Service.Get<PlayerData>();
            if (playerData == null)
            {
                Log.Error("Missing player data");
                return;
            }

            var gameData = Service.Get<GameData>();
            if (gameData == null)
            {
                Log.Error("Missing game data");
                return;
            }

            // Rewards
            foreach (var phase in EventPhases)
            {
                // Only Completed phases pay out; phases that are NotStarted, Active or already
                // Collected are skipped.
                if (phase.CurrentState == WorldEventPhaseItem.PhaseState.Completed)
                {
                    phase.RewardPhase();
                }
            }

            // Remove progress
            if (!string.IsNullOrEmpty(EventCurrency))
            {
                playerData.SetScalar(EventCurrency, 0);
            }

            // Every ResourceItem whose EventUid equals this event's Uid is reset to 0 for the
            // player.
            var eventResources = gameData.GetItemsOfTypeByEvent<ResourceItem>(Uid);
            foreach (var resource in eventResources)
            {
                playerData.SetScalar(resource.Uid, 0);
            }
        }

        public override void Init()
        {
            base.Init();

            var gameDataService = Service.Get<GameData>();
            if (gameDataService == null)
            {
                // If GameData is missing, eventPhases is never created and stays null.
                return;
            }

            eventPhases = new List<WorldEventPhaseItem>();
            for (int i = 0; i < eventPhaseUids.Count; ++i)
            {
                WorldEventPhaseItem phase;
                // Phase uids that fail to resolve are dropped silently, so EventPhases can be
                // shorter than the configured list; the order of the rest is kept.
                if (gameDataService.TryGetItem(eventPhaseUids[i], out phase) && phase != null)
                {
                    eventPhases.Add(phase);
                }
            }
        }

        private List<string> featuredContent;
        private List<string> eventPhaseUids;
        private List<WorldEventPhaseItem> eventPhases;
        private PlayerScalarItem eventCurrencyItem;
        private PlayerScalarItem eventXpItem;

    }
}
