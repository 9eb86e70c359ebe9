/*
 * Defines a daily objective that wraps one quest objective, with a difficulty, a reward and a list
 * of requirements checked against PlayerData. The nested Instance holds per-player progress: the
 * collected flag and an active copy of the objective, saved into and loaded from a single JSON
 * object. Comparison puts objectives the player can start ahead of ones they cannot, then orders
 * them by difficulty.
 */
using Princess.Game.Player;
using Princess.Utils;
using Princess.Utils.MetaData;
using System;
using System.Collections.Generic;

namespace Princess.Game.Data.Items
{
    public class DailyObjectiveItem : GameItem, IComparable<DailyObjectiveItem>
    {
        public class Instance : IPersistable
        {
            public bool Collected;

            public QuestObjectiveItem.Instance activeObjective;

            public DailyObjectiveItem Item;

            public Instance(DailyObjectiveItem item)
            {
                this.Item = item;
                activeObjective = new QuestObjectiveItem.Instance(this.Item.Objective);
            }

            /// <summary>
            /// Load replaces the active objective with a new one before reading, so the objective's
            /// own fields come from the same JSON object as the collected flag.
            /// </summary>
            void IPersistable.Load(Boomlagoon.JSON.JSONObject json)
            {
                Collected = (bool)json["collected"];
                activeObjective = new QuestObjectiveItem.Instance(Item.Objective);
                (activeObjective as IPersistable).Load(json);
            }

            void IPersistable.Save(Boomlagoon.JSON.JSONObject json)
            {
                json["collected"] = Collected;
                (activeObjective as IPersistable).Save(json);
            }

            void IPersistable.Init()
            {
            }

            public string Uid
            {
                get { return Item.Uid; }
            }

            public string Reward
            {
                get { return Item.Reward; }
            }
        }

        public DailyObjectiveItem(Row row, Catalog jsonCatalog) : base(row, jsonCatalog)
        {
            var objectiveUid = row.TryGetString("objective");
            var questObjectivesCatalog = jsonCatalog.GetSheet("QuestObjective");
            // Creates a separate QuestObjectiveItem from the QuestObjective sheet row named by the
            // objective uid.
            Objective = new QuestObjectiveItem(questObjectivesCatalog.GetRow(objectiveUid), jsonCatalog);
            Difficulty = row.TryGetInt("difficulty");
            Reward = row.TryGetString("reward");
            requirements = row.TryGetArrayOfStrings("requirements");
        }

        public QuestObjectiveItem Objective { get; private set; }

        public int Difficulty { get; private set; }

        public string Reward { get; private set; }

        List<string> requirements;
        public bool MeetRequirements()
        {
            var playerData = Service.Get<PlayerData>();
            // Without PlayerData, no objective counts as available.
            if (playerData == null)
            {
                return false;
            }
            return playerData.Has(requirements);
        }

        public int CompareTo(DailyObjectiveItem that)
        {
            bool thisCanBeActivated = this.MeetRequirements();
            bool thatCanBeActivated = that.MeetRequirements();
            // If neither can be activated, then return that they are the same (0)
            if (!thisCanBeActivated && !thatCanBeActivated)
            {
                return 0;
            }
            // Example: if A meets its requirements with difficulty 3 and B does not, A sorts
            // first. If both meet them, with difficulties 2 and 1, the difficulty 1 objective
            // sorts first.
            if (!thisCanBeActivated)
            {
                return 1;
            }
            if (!thatCanBeActivated)
            {
                return -1;
            }
            if (this.Difficulty < that.Difficulty)
            {
                return -1;
            }
            else if (this.Difficulty > that.Difficulty)
            {
                return 1;
            }
            return 0;
        }
    }
}
