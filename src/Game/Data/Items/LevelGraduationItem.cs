/*
 * Extends a graduation row with player level data: the XP at which the level ends, two difficulty
 * thresholds, level-up text and a reward list that GiveRewards hands to GameData.
 */
using Princess.Utils;
using Princess.Utils.MetaData;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Princess.Game.Data.Items
{
    public class LevelGraduationItem : GraduationItem
    {
        private List<string> rewards;

        public LevelGraduationItem (Row json, Catalog jsonCatalog) : base(json, jsonCatalog)
        {
            this.EndXp = json.TryGetInt("endXp");
            this.rewards = json.TryGetArrayOfStrings("rewards");
            this.MediumThreshold = json.TryGetFloat("mediumThreshold");
            this.HardThreshold = json.TryGetFloat("hardThreshold");
            this.LevelUpText = json.TryGetString("levelUpText");
        }

        public int EndXp { get; private set; }

        public float MediumThreshold { get; private set; }

        public float HardThreshold { get; private set; }

        public string LevelUpText { get; private set; }

        public ReadOnlyCollection<string> Rewards { get { return this.rewards.AsReadOnly(); } }

        /// <summary>
        /// Passes the read-only reward list to GameData; it does not guard against GameData being
        /// missing.
        /// </summary>
        public void GiveRewards()
        {
            Service.Get<GameData>().GiveRewards(this.Rewards);
        }
    }
}
