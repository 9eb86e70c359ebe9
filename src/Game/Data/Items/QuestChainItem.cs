/*
 * Holds an ordered chain of quest uids and a list of reward uids read from a catalog row. It
 * exposes both read-only and finds a quest's position within the chain.
 */
namespace Princess.Game.Data.Items
{
    using System.Collections.Generic;

    using Princess.Game.Data.QuestData;
    using Princess.Game.Events;
    using Princess.Utils;
    using Princess.Utils.MetaData;

    public class QuestChainItem : GameItem
    {
        private List<string> quests = null;
        private List<string> rewards = null;

        public QuestChainItem(Row row, Catalog jsonCatalog) 
            : base(row, jsonCatalog)
        {
            this.quests = row.TryGetArrayOfStrings("quests");
            this.rewards = row.TryGetArrayOfStrings("rewards");
        }

        /// <summary>
        /// Returns a read-only wrapper over the stored list rather than a copy.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<string> Quests
        {
            get
            {
                return this.quests.AsReadOnly();
            }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> Rewards
        {
            get
            {
                return this.rewards.AsReadOnly();
            }
        }

        public int NumberOfQuestsInChain
        {
            get
            {
                return this.quests.Count;
            }
        }

        /// <summary>
        /// Linear scan that returns the first matching index, or -1 when the uid is not in the
        /// chain; for quests a, b, c, asking for b gives 1.
        /// </summary>
        public int GetIndexOfQuest(string questUid)
        {
            for (int i = 0; i < this.quests.Count; i++)
            {
                if (questUid == this.quests[i])
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
