/*
 * Converts player XP into levels using the sorted EndXp caps of all LevelGraduationItems, where
 * the cap at index i is the highest XP of level i + 1. Init subscribes to the "xp" scalar and caps
 * it at MaxXp. Each XP change recomputes the level. On a rise, it grants the old level's
 * graduation rewards, stores "level", syncs a level-up command to the server, updates ratio
 * scalars, shows LevelUpScreen and sends analytics. Dispose removes the XP subscription. The
 * constructor needs the GameData service, and Init and UpdateXp need PlayerData.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Commands.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX.Screens;
using Princess.Game.BILogging;
using Princess.Utils;
using Debug=UnityEngine.Debug;
using Princess.Utils.Diagnostics;
using UnityEngine;

namespace Princess.Game.Data
{
    public class LevelUpData : IDisposable
    {
        int xpValueBindId;
        /// <summary>
        /// For example, with caps [100, 250, 500], XP 0-100 is level 1, 101-250 is level 2 and
        /// 251-500 is level 3.
        /// </summary>
        List<int> xpLevels = new List<int>();  // The xp cap for each level, level = index + 1

        public LevelUpData()
        {
            xpLevels.Clear();
            var endXpCaps = Service.Get<GameData>().GetItemsByType<LevelGraduationItem>();
            foreach (var xp in endXpCaps)
            {
                xpLevels.Add(xp.EndXp);
            }
            // Sorting makes list order match level order regardless of the order GameData returns
            // the items in.
            xpLevels.Sort();
        }

        public void Init()
        {
            var playerDataService = Service.Get<PlayerData>();
            if (playerDataService == null)
            {
                return;
            }
            int currentLevel;
            int xpThisLevel;
            int xpRemaining;
            CurrentLevelXp(out currentLevel, out xpThisLevel, out xpRemaining);
            xpValueBindId = playerDataService.RegisterScalarUpdate("xp", (newValue, oldValue, updateUid, bindId) => UpdateXp(Convert.ToInt32(newValue)));
            // The highest cap becomes the scalar cap for "xp".
            playerDataService.SetScalarCap("xp", MaxXp);
        }

        public int MaxLevel
        {
            get
            {
                if (xpLevels == null)
                {
                    return 0;
                }
                else
                {
                    return xpLevels.Count;
                }
            }
        }

        public int MaxXp
        {
            get
            {
                if (xpLevels == null || xpLevels.Count <= 0)
                {
                    return 0;
                }
                else
                {
                    return xpLevels[xpLevels.Count - 1];
                }
            }
        }

        private void UpdateXp(int newValue)
        {
            var playerDataService = Service.Get<PlayerData>();
            int newLevel;
            int xpThisLevel;
            int xpRemaining;
            var hasAnotherLevel = CurrentLevelXp(out newLevel, out xpThisLevel, out xpRemaining);

            // When XP passes the final cap, CurrentLevelXp returns false. The listener is removed
            // around the write of MaxXp so that the write does not re-enter UpdateXp, and is then
            // re-registered.
            if (!hasAnotherLevel)
            {
                // Reregister XP as a max level and reset xp
                playerDataService.UnregisterScalarUpdate(xpValueBindId);
                Service.Get<PlayerData>().SetScalar("xp", MaxXp);
                xpValueBindId = playerDataService.RegisterScalarUpdate("xp", (newValue1, oldValue, updateUid, bindId) => UpdateXp(Convert.ToInt32(newValue1)));
            }

            var oldLevel = playerDataService.GetScalar("level");
            if (newLevel > oldLevel)
            {
                LevelGraduationItem graduationItem;
                // The rewards come from the graduation item of the level being left. A jump from
                // level 2 to level 4 therefore grants only level 2's rewards.
                if (Service.Get<GameData>().TryGetLevelGraduationData(oldLevel, out graduationItem))
                {
                    Service.Get<GameData>().GiveRewards(graduationItem.Rewards);
                }

                // The new level is stored before the server sync, ratio update and level-up
                // screen, which all run after it.
                playerDataService.SetScalar("level", newLevel);
                Service.Get<IServerAPI>().Sync(new PlayerLevelUpCommand(Service.Get<GamePlayer>().PlayerId, null));
                playerDataService.UpdateRatioScalars(newLevel);
                var levelScreen = new LevelUpScreen(newLevel);
                levelScreen.Load();

                int newHard = Service.Get<PlayerData>().GetScalar("hard");
                int newSoft = Service.Get<PlayerData>().GetScalar("soft");
                Service.Get<BI>().SendPlayerInfo(newSoft, newHard);
                
                // The currency analytics event is sent only when a graduation item was found for
                // the old level.
                if (graduationItem != null)
                {
                    Service.Get<BI>().SendInAppCurrencyActionMultiple(graduationItem.Rewards, newLevel.ToString(), 1, string.Empty, "player_level_up_reward", "consumable", false);
                }
                
                Service.Get<BI>().SendPlayerLevelUpAction(newLevel, newHard, newSoft);
                
                var performance = Service.Get<ReleasePerformance>();
                if (performance != null)
                {
                    performance.SendMetrics("levelup");
                }
            }
        }

        public int ExperienceToLevel(int experience)
        {
            // The count starts at 1 and rises for each cap the XP exceeds. With caps [100, 250,
            // 500], XP 100 gives 1, XP 101 gives 2, and XP 600 gives 4, one past MaxLevel, since
            // this method does not clamp.
            int level = 1;
            foreach (var xp in xpLevels)
            {
                if (experience <= xp)
                {
                    break;
                }
                level++;
            }
            return level;
        }

        public int LevelToMinExperience(int level)
        {
            // The minimum XP is the previous level's cap + 1. With caps [100, 250, 500], level 1
            // gives 0, level 2 gives 101 and level 3 gives 251; higher levels clamp to the last
            // cap, giving 501.
            int xpIndex = level - 2;
            xpIndex = Mathf.Min(xpIndex, xpLevels.Count - 1);
            if (xpIndex < 0)
            {
                return 0;
            }

            return xpLevels[xpIndex] + 1;
        }

        public int LevelToMaxExperience(int level)
        {
            // With caps [100, 250, 500], level 1 gives 100 and level 3 gives 500. Levels above the
            // maximum also give 500, and levels of 0 or below give 0.
            int xpIndex = level - 1;
            xpIndex = Mathf.Min(xpIndex, xpLevels.Count - 1);
            if (xpIndex < 0)
            {
                return 0;
            }

            return xpLevels[xpIndex];
        }

        public bool CurrentLevelXp(out int currentLevel, out int currentLevelXp, out int xpToNextLevel)
        {
            return CurrentLevelXp(Service.Get<PlayerData>().GetScalar("xp"), out currentLevel, out currentLevelXp, out xpToNextLevel);
        }

        /// <summary>
        /// Returns false only when XP is beyond the final cap. With caps [100, 250, 500], XP 180
        /// gives level 2, 80 XP into the level and 150 XP per level, and returns true. XP 600
        /// clamps to level 3, with 500 and 0, and returns false. With no caps, it reports level 1,
        /// all XP as level XP and 0 to next, and returns true.
        /// </summary>
        public bool CurrentLevelXp(int currentXp, out int currentLevel, out int currentLevelXp, out int xpToNextLevel)
        {
            currentLevel = 1;
            currentLevelXp = 0;
            xpToNextLevel = 1;

            int previousXp = 0;
            int xp = 0;
            foreach (var cap in xpLevels)
            {
                xp = cap;
                if (currentXp <= cap)
                {
                    break;
                }
                currentLevel++;
                previousXp = xp;
            }

            if (currentLevel > MaxLevel && xpLevels.Count > 0)
            {
                currentLevel = MaxLevel;
                currentXp = MaxXp;
                // At the cap, the level XP reported is the full MaxXp, not the XP within the last
                // level.
                currentLevelXp = currentXp;
                xpToNextLevel = 0;
                return false;
            }

            currentLevelXp = currentXp - previousXp;
            xpToNextLevel = xp - previousXp;
            return true;
        }

        public void Dispose()
        {
            var playerDataService = Service.Get<PlayerData>();
            if (playerDataService == null)
            {
                return;
            }
            playerDataService.UnregisterScalarUpdate(xpValueBindId);
        }
    }
}
