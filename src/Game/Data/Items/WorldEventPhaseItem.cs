/*
 * Models one phase of a world event. Its lifecycle is stored as an integer player scalar keyed by
 * the phase's own Uid, using PhaseState values. UpdatePhaseScalar moves the phase from NotStarted
 * to Active once server time has reached StartTime and the player meets the requirement list, then
 * registers a listener on the phase XP scalar. The listener, PhaseXpUpdate, marks the phase
 * Completed when XP reaches PhaseEndXp, unregisters itself and asks the global active event to
 * refresh its phases. RewardPhase grants the featured reward and the reward list and then marks
 * the phase Collected. Init runs UpdatePhaseScalar once so stored state is brought up to date on
 * load.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Utils;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    public class WorldEventPhaseItem : GameItem
    {
        /// <summary>
        /// These values are saved as integers in the player scalar named by Uid, so their order and
        /// numbering must stay stable.
        /// </summary>
        public enum PhaseState
        {
            NotStarted = 0,
            Active,
            Completed,
            Collected // Reward has been collected
        };

        public WorldEventPhaseItem(Row row, Catalog catalog) 
            : base(row, catalog)
        {
            // The start time is stored as an OLE Automation date: a count of days, with a fraction
            // for the time of day.
            StartTime = DateTime.FromOADate(row.TryGetFloat("startTime"));
            requirements = row.TryGetArrayOfStrings("startRequirements");
            rewards = row.TryGetArrayOfStrings("rewards");
            PhaseXp = row.TryGetString("phaseXP");
            PhaseEndXp = row.TryGetInt("phaseEndXp");

            featuredContent = row.TryGetArrayOfStrings("featuredContent");
            FeaturedReward = row.TryGetString("featuredReward");
        }

        public DateTime StartTime { get; private set; }
        public IEnumerable<string> Rewards { get { return rewards; } }
        public IEnumerable<string> Requirements { get { return requirements; } }
        public IEnumerable<string> FeaturedContent { get { return featuredContent; } }
        public string PhaseXp { get; private set; }
        public int PhaseEndXp { get; private set; }
        public string FeaturedReward { get; private set; }

        /// <summary>
        /// The icon path is resolved on the first read that finds the item and then cached. For an
        /// item whose Icon is "gem", the path is "UI/Textures/Icons/gem". It stays null while
        /// FeaturedReward is empty or cannot be resolved.
        /// </summary>
        public string FeaturedRewardIconPath
        {
            get
            {
                if (string.IsNullOrEmpty(featuredRewardIconPath) && !string.IsNullOrEmpty(FeaturedReward))
                {
                    var gameData = Service.Get<GameData>();
                    BaseItem item;
                    if (gameData != null && gameData.TryGetItem(FeaturedReward, out item) && item != null)
                    {
                        var gameItem = item as GameItem;
                        if (gameItem != null)
                        {
                            featuredRewardIconPath = "UI/Textures/Icons/" + gameItem.Icon;
                        }
                    }
                }

                return featuredRewardIconPath;
            }
        }

        public PlayerScalarItem PhaseXpItem
        {
            get
            {
                // This is a lazy lookup cached once it succeeds; until then each read retries the
                // GameData lookup.
                if (phaseXpItem == null)
                {
                    GameData gameDataService = Service.Get<GameData>();

                    if (gameDataService != null)
                    {
                        gameDataService.TryGetItem(PhaseXp, out phaseXpItem);
                    }
                }

                return phaseXpItem;
            }
        }

        public string TimeUntilUnlockFormattedString
        {
            get
            {
                var result = string.Empty;
                // The interval becomes negative once StartTime has passed. The days and hours
                // branches are then skipped, and the clamped minutes branch shows 0.
                var time = (StartTime - DateUtils.GetServerDateTime());
                var stringTable = Service.Get<StringData>();
                if (stringTable != null)
                {
                    if (time.Days > 0)
                    {
                        result = $"{time.Days}{stringTable.GetString("str_ui_days_short")} {time.Hours}{stringTable.GetString("str_ui_hours_short")}";
                    }
                    else if (time.Hours > 0)
                    {
                        result = $"{time.Hours}{stringTable.GetString("str_ui_hours_short")} {time.Minutes}{stringTable.GetString("str_ui_minutes_short")}";
                    }
                    else
                    {
                        result = $"{Math.Max(time.Minutes, 0)}{stringTable.GetString("str_ui_minutes_short")}";
                    }
                }

                return result;
            }
        }

        public bool MeetsStartRequirements
        {
            get
            {
                // Both gates must pass: server time at or after StartTime, and the player holding
                // the requirement list.
                return MeetsTimeRequirement && MeetsScalarRequirement;
            }
        }

        public bool MeetsTimeRequirement
        {
            get
            {
                var date = DateUtils.GetServerDateTime();
                return date >= StartTime;
            }
        }

        public bool MeetsScalarRequirement
        {
            get
            {
                var playerData = Service.Get<PlayerData>();
                if (playerData == null)
                {
                    return false;
                }
                // The requirement strings are handed to PlayerData.Has as a whole list.
                return playerData.Has(Requirements);
            }
        }

        public PhaseState CurrentState
        {
            get
            {
                var playerDataService = Service.Get<PlayerData>();
                if (playerDataService == null)
                {
                    return PhaseState.NotStarted;
                }
                // The raw scalar is cast straight to PhaseState; a stored value outside the enum
                // produces an unnamed state that matches none of the checks elsewhere.
                var state = playerDataService.GetScalar(Uid);
                return (PhaseState)state;
            }
        }

        public override void Init()
        {
            base.Init();
            // Evaluating state on load lets a phase that is already due become Active, and lets an
            // Active phase re-attach its XP listener.
            UpdatePhaseScalar();
        }

        /// <summary>
        /// This is the scalar-update callback for the phase XP scalar. newValue arrives as text and
        /// is converted with Convert.ToInt32.
        /// </summary>
        void PhaseXpUpdate(string newValue, string oldValue, string updateUid, int bindId)
        {
            int phaseXp = Convert.ToInt32(newValue);
            if (phaseXp >= PhaseEndXp)
            {
                var playerData = Service.Get<PlayerData>();
                if (playerData == null)
                {
                    return;
                }

                playerData.SetScalar(Uid, (int)PhaseState.Completed);
                // The bind id is reset to 0 because 0 is how UpdatePhaseScalar tells that no
                // listener is registered.
                playerData.UnregisterScalarUpdate(phaseUpdateBindId);
                phaseUpdateBindId = 0;

                var activeEvent = WorldEventModule.GlobalActiveEvent;
                if (activeEvent != null)
                {
                    // Refreshing the active event gives the other phases a chance to start and
                    // become ActivePhase now that this one is Completed.
                    activeEvent.UpdateEventPhases();
                }
            }
        }

        public bool UpdatePhaseScalar()
        {
            // True return means that this phase of an event has started
            bool result = false;

            var playerData = Service.Get<PlayerData>();
            if (playerData == null)
            {
                return result;
            }

            // NotStarted can only move to Active here, and only when both start requirements hold;
            // that transition is the only case that returns true.
            if (CurrentState == PhaseState.NotStarted)
            {
                if (MeetsStartRequirements)
                {
                    playerData.SetScalar(Uid, (int)PhaseState.Active);

                    // Registration is skipped when a bind id is already held, so repeated calls
                    // never stack listeners on the same scalar.
                    if (phaseUpdateBindId == 0)
                    {
                        phaseUpdateBindId = playerData.RegisterScalarUpdate(PhaseXp, PhaseXpUpdate);
                    }

                    result = true;
                }
            }
            else if (CurrentState == PhaseState.Active)
            {
                int currentPhaseXp = playerData.GetScalar(PhaseXp);
                // XP that already reached the end, for example on load, completes the phase
                // directly without going through PhaseXpUpdate, so no event refresh is triggered
                // on this path.
                if (currentPhaseXp >= PhaseEndXp)
                {
                    playerData.SetScalar(Uid, (int)PhaseState.Completed);
                }
                else
                {
                    if (phaseUpdateBindId == 0)
                    {
                        phaseUpdateBindId = playerData.RegisterScalarUpdate(PhaseXp, PhaseXpUpdate);
                    }
                }
            }

            return result;
        }

        public void RewardPhase()
        {
            // Only Completed phases pay out; once marked Collected, a second call returns here, so
            // a phase is never rewarded twice.
            if (CurrentState != PhaseState.Completed)
            {
                return;
            }

            var gameDataService = Service.Get<GameData>();
            if (gameDataService == null)
            {
                return;
            }

            var playerData = Service.Get<PlayerData>();
            if (playerData == null)
            {
                return;
            }

            // Give reward
            gameDataService.GiveReward(FeaturedReward);
            // The featured reward and the general reward list are both granted before the state
            // moves to Collected.
            gameDataService.GiveRewards(Rewards);

            // Mark collected
            playerData.SetScalar(Uid, (int)PhaseState.Collected);
        }

        private List<string> requirements;
        private List<string> rewards;
        private List<string> featuredContent;
        private string featuredRewardIconPath;
        private PlayerScalarItem phaseXpItem;
        private int phaseUpdateBindId;
    }
}
