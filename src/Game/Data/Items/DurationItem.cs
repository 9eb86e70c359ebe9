/*
 * Base for content that is live for a set window: a start time and a length in days read from its
 * data row. On the first GAME_START after construction, UpdateState works out whether the window
 * is before, active or after. It uses the state stored in a player scalar to notice the moment an
 * active window has ended, and then unhooks itself. Subclasses can widen availability and clean up
 * data when a window closes, and the nested Instance forwards timing to its item.
 */
using System;

using Princess.Game.Events;
using Princess.Game.Player;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public abstract class DurationItem : GameItem, IComparable<DurationItem>
    {
        public enum AvailabilityState
        {
            BEFORE_OR_NEVER_SEEN,
            ACTIVE,
            AFTER,
        }

        public DurationItem(Row row, Catalog catalog) : base(row, catalog)
        {
            // startTime is an OLE Automation date number and duration is whole days, so EndTime is
            // StartTime plus that many days.
            StartTime = DateTime.FromOADate(row.TryGetFloat("startTime"));
            Duration = TimeSpan.FromDays(row.TryGetInt("duration"));
            var gameEvents = Service.Get<GameEvents>();
            // Without GameEvents the handler is never registered, and State keeps its default
            // until UpdateState is called some other way.
            if (gameEvents == null)
            {
                Log.Error("Missing game events");
                return;
            }
            gameStartEventId = gameEvents.AddEventHandler(GameEventType.GAME_START, UpdateState);
        }

        private int gameStartEventId;

        public DateTime StartTime { get; private set; }
        public TimeSpan Duration { get; private set; }
        public DateTime EndTime { get { return StartTime + Duration; } }

        public AvailabilityState State { get; private set; }

        public string ScalarName { get { return Uid + "_state"; } }

        public bool IsInTimeFrame
        {
            get
            {
                var now = DateUtils.GetServerDateTime();
                // Both bounds are inclusive and are compared against server time.
                return now >= StartTime && now <= EndTime;
            }
        }

        public virtual bool IsAvailableToPlayer
        {
            get { return IsInTimeFrame; }
        }

        public void UpdateState (object[] args)
        {
            var playerData = Service.Get<PlayerData>();
            if (playerData == null)
            {
                Log.Error("Missing player data");
                return;
            }

            // The stored int is cast to the enum in declaration order, so 0 is
            // BEFORE_OR_NEVER_SEEN, 1 is ACTIVE and 2 is AFTER.
            var previousAvailabilityState = (AvailabilityState)playerData.GetScalar(ScalarName);

            if (IsAvailableToPlayer)
            {
                State = AvailabilityState.ACTIVE;
            }
            else if (previousAvailabilityState == AvailabilityState.ACTIVE)
            {
                CleanupExpiredData();
                State = AvailabilityState.AFTER;
            }
            else if (previousAvailabilityState != AvailabilityState.AFTER)
            {
                State = AvailabilityState.BEFORE_OR_NEVER_SEEN;
            }
            else
            {
                State = AvailabilityState.AFTER;
            }

            playerData.SetScalar(ScalarName, (int)State);

            var gameEvents = Service.Get<GameEvents>();
            if (gameEvents == null)
            {
                Log.Error("Missing game events");
                return;
            }
            // Removing the handler makes this a once-per-registration check rather than one that
            // runs on every game start.
            gameEvents.RemoveEventHandler(GameEventType.GAME_START, gameStartEventId);
        }

        protected virtual void CleanupExpiredData()
        {
        }

        public virtual int CompareTo(DurationItem target)
        {
            // Items with equal start times compare as 0 even when their uids differ; otherwise
            // earlier starts sort first.
            if (this.Uid == target.Uid || this.StartTime == target.StartTime) { return 0; }
            return this.StartTime > target.StartTime ? 1 : -1;
        }

        public class Instance : IDisposable
        {
            protected DurationItem Item;

            public bool WasAvailableToPlayerLastSession { get; private set; }

            public Instance (DurationItem item)
            {
                Item = item;
            }

            public string Uid { get { return Item.Uid; } }
            public DateTime StartTime { get { return Item.StartTime; } }
            public DateTime EndTime { get { return Item.EndTime; } }
            public TimeSpan Duration { get { return Item.Duration; } }
            /// <summary>
            /// Goes negative once server time passes EndTime.
            /// </summary>
            public TimeSpan TimeRemaining { get { return EndTime - DateUtils.GetServerDateTime(); } }

            public bool IsInTimeFrame { get { return Item.IsInTimeFrame; } }
            public virtual bool IsAvailableToPlayer { get { return Item.IsAvailableToPlayer; } }

            public virtual void Dispose()
            {
            }
        }
    }
}
