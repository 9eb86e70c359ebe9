/*
 * Tracks the player's active world event as a duration item, persisted under the name "event", and
 * exposes that event, its currency, its phase XP and its graduation data. Static Global accessors
 * reach the module through the GamePlayer service and return null at any missing link. When
 * loading completes, quest event states are refreshed before WORLD_EVENT_LOADED is fired. The info
 * screen records its show date once its modal result arrives.
 */
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Data.RBO;
using UnityEngine;
using Boomlagoon.JSON;
using Princess.Utils.Diagnostics;
using Princess.Game.Data.Extensions;
using Princess.Utils.Extensions;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.Events;

/*****

CONTENT BEGINS

*****/

namespace Princess.Game.Player.Module
{
    public class WorldEventModule : DurationItemModule
    {
        /// <summary>
        /// Cached once in the constructor; when it is null, GetEventGraduationItem returns null.
        /// </summary>
        GameData gameData = null;

        /// <summary>
        /// Passed to each WorldEventInfoScreen this module creates.
        /// </summary>
        public bool ShowAsAlertScreen = true;

        public WorldEventModule()
        {
            this.gameData = Service.Get<GameData>(); // service manager!
        }
        
        /// <summary>
        /// Null when nothing is active, or when the active duration instance is not a
        /// WorldEventItem.Instance, because of the as cast.
        /// </summary>
        public WorldEventItem.Instance ActiveEvent
        {
            get
            {
                return this.activeDurationInstance as WorldEventItem.Instance;
            }
        }

        public override string PersistenceName
        {
            get
            {
                return "event";
            }
        }

        public PlayerScalarItem ActiveEventCurrency
        {
            get
            {
                if (this.ActiveEvent == null)
                {
                    return null;
                }
                else if (this.ActiveEvent.EventItem == null)
                {
                    return null;
                }

                return this.ActiveEvent.EventItem.EventCurrencyItem;
            }
        }

        /// <summary>
        /// Resolves through the GamePlayer service on each access instead of caching, so it returns
        /// null whenever no player is registered.
        /// </summary>
        public static WorldEventModule GlobalModule
        {
            get
            {
                var player = Service.Get<GamePlayer>();
                if (player == null)
                {
                    return null;
                }

                return player.GetModule<WorldEventModule>();
            }
        }

        public static WorldEventItem.Instance GlobalActiveEvent
        {
            get
            {
                var playerMod = GlobalModule;
                if (playerMod == null)
                {
                    return null;
                }

                return playerMod.ActiveEvent;
            }
        }

        public static PlayerScalarItem GlobalActiveEventCurrency
        {
            get
            {
                var playerMod = GlobalModule;
                if(playerMod == null)
                {
                    return null;
                }

                return playerMod.ActiveEventCurrency;
            }
        }

        /// <summary>
        /// If the item is not a WorldEventItem, the as cast passes null to the Instance
        /// constructor.
        /// </summary>
        protected override DurationItem.Instance CreateItemInstance(DurationItem item)
        {
            var durationItem = item as WorldEventItem;

            return new WorldEventItem.Instance(durationItem);
        }

        protected override DurationItem FindAnyActiveItem()
        {
            return SearchDataForActiveItem<WorldEventItem>();
        }

        public override void ShowInfoScreen()
        {
            if(this.ActiveEvent == null)
            {
                return;
            }

            var mgr = Service.Get<ScreenManager>();
            if(mgr != null)
            {
                // A new screen is built only when the ScreenManager returns no
                // WorldEventInfoScreen, so repeated calls don't stack popups.
                var popup = mgr.GetScreen<WorldEventInfoScreen>();
                if(popup == null)
                {
                    popup = new WorldEventInfoScreen(this.ActiveEvent, null, this.ShowAsAlertScreen);
                    popup.OnModalResult += delegate(object result, object cookie)
                    {
                        // set our "last info screen showdate"
                        SetLastInfoScreenShowDate();
                    };

                    popup.Load();
                }
            }

        }

        protected override void LoadingComplete()
        {
            base.LoadingComplete();

            // A missing QuestModule logs an error and returns early, so WORLD_EVENT_LOADED is not
            // fired in that case.
            var questMod = this.Owner.GetModule<QuestModule>();
            if (questMod == null)
            {
                Log.Error("No quest module");
                return;
            }
            else
            {
                questMod.UpdateEventQuestStates();
            }

            var gameEvents = Service.Get<GameEvents>();
            if(gameEvents != null)
            {
                gameEvents.FireEvent(GameEventType.WORLD_EVENT_LOADED, null);
            }
        }

        /// <summary>
        /// Returns 0 unless there is an active event, a PlayerData service and an active phase;
        /// otherwise it reads the scalar named by the phase's PhaseXp.
        /// </summary>
        public int GetEventXPScalar()
        {
            // this is actually the phase xp, not the event xp
            if(this.ActiveEvent != null)
            {
                var playerData = Service.Get<PlayerData>();
                if(playerData != null)
                {
                    if(this.ActiveEvent.ActivePhase != null)
                    {
                        return playerData.GetScalar(this.ActiveEvent.ActivePhase.PhaseXp, null);
                    }
                }
            }

            return 0;
        }

        public EventGraduationItem GetEventGraduationItem(int levelOffset)
        {
            if(this.gameData == null || this.ActiveEvent == null)
            {
                return null;
            }

            // The key is the event's starting level plus the offset: LevelStarted 3 with offset 2
            // looks up "event_5". The result is whatever TryGetItem writes to the out value.
            var item = this.ActiveEvent.LevelStarted + levelOffset;

            EventGraduationItem eventGrad;
            this.gameData.TryGetItem<EventGraduationItem>("event_" + item.ToString(), out eventGrad);

            return eventGrad;
        }
    }
}
