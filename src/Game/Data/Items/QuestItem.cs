/*
 * Holds one quest's catalog data (start conditions, conversations, rewards, objective steps) and
 * decides when the quest is handed to the player's QuestModule, while the nested Instance tracks a
 * player's progress through QuestState. On Init, or a later FinalizeInitialization call for event
 * items, the quest starts at once if its player scalar reads Available; if the scalar reads
 * Unavailable, it starts when the start conditions already hold, or else subscribes to their
 * scalars and starts on the first update that satisfies them. An Instance changes state through
 * SetState, which asks the server first; on success the State setter refreshes the item's
 * SortFlags and fires QUEST_STATE_CHANGE, and StartState runs that state's step. The chain runs
 * Available, Viewed, InProgress, Completed, Collected, and QuestModule.QuestCompletionFlowActive
 * makes completion flows run one at a time.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System;

using Boomlagoon.JSON;

using Princess.Game.Data;
using Princess.Game.BILogging;
using Princess.Game.Player;
using Princess.Game.Events;
using Princess.Game.Player.Module;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.MetaData;

namespace Princess.Game.Data.Items
{
    /// <summary>
    /// Quest item contains information about an objective.
    /// </summary>
    public class QuestItem : GameItem
    {
        /// <summary>
        /// Order matters: the stored quest scalar is compared with &gt;= against these values, so
        /// Collected and Expired must keep their values and order; only Archived follows them.
        /// </summary>
        public enum QuestState
        {
            /// <summary>
            /// Values run from 0 to 7 in this order. SetState never sends Unavailable to the server
            /// and applies it locally instead, and UpdateEventQuestScalar writes 0 to reset a quest
            /// to this state.
            /// </summary>
            Unavailable,
            Available,
            Viewed,
            InProgress,
            Completed,
            Collected,
            Expired,
            Archived
        }

        /// <summary>
        /// Follows the same bit assigned information in QuestLogScreen.cs
        /// Used to create a bit string and allow for quest sorting
        /// </summary>
        [FlagsAttribute]
        public enum QuestItemFlags
        {
            /// <summary>
            /// The bits start at 1 &lt;&lt; 1, so value 1 is never used. CompareTo sorts by the
            /// whole integer in descending order, so Pinned (32) outranks every other combination:
            /// InProgress|Event|Available|Completed is only 2+4+8+16 = 30. Likewise Available alone
            /// (8) sorts ahead of InProgress|Event (6).
            /// </summary>
            None = 0,
            InProgress = 1 << 1,
            Event = 1 << 2,
            Available = 1 << 3,
            Completed = 1 << 4,
            Pinned = 1 << 5
        }

        /// <summary>
        /// Each entry is parsed with GameData.ParseReward, and only the parsed scalar name is used,
        /// as the subscription key in RegisterListener.
        /// </summary>
        List<string> startConditions;
        /// <summary>
        /// Bind ids returned by RegisterScalarUpdate, kept so UnregisterListener can drop every
        /// subscription and clear the list.
        /// </summary>
        List<int> scalarUpdates = new List<int>();
        /// <summary>
        /// Built once in the constructor from the QuestObjective sheet, in catalog order; each
        /// Instance creates one step instance per entry.
        /// </summary>
        List<QuestObjectiveItem> steps;
        List<string> rewards;
        string startConversation;
        string endConversation;
        string endDescription;
        /// <summary>
        /// Written by Instance through the *Flag properties and read as one integer by
        /// Instance.CompareTo to order the quest log.
        /// </summary>
        public BitFlags SortFlags;

        /// <summary>
        /// Represents quest giver outfit id (Quest Character Outfit).
        /// </summary>
        public string QuestGiverOutfit { get; private set; }

        /// <summary>
        /// The field holds a string key, and the getter resolves it through StringData on every
        /// read, so the setter must be given the key, not display text.
        /// </summary>
        public string EndDescription { get { return Service.Get<StringData>().GetString(endDescription); } private set { endDescription = value; } }

        /// <summary>
        /// Takes the content group from the quest giver's outfit and returns an empty string when
        /// no outfit with that id can be found.
        /// </summary>
        public override string ContentGroup
        {
            get
            {
                OutfitItem outfit;
                Service.Get<GameData>().TryGetItem<OutfitItem>(this.QuestGiverOutfit, out outfit);
                return outfit != null ? outfit.ContentGroup : string.Empty;
            }
        }

        /// <summary>
        /// An inactive event quest is never eligible; otherwise the quest must not be disabled and
        /// PlayerData.Has must accept the start-condition list.
        /// </summary>
        bool isEligibleToStart
        {
            get {
                if (this.IsInactiveEventItem)
                {
                    return false;
                }
                return !IsDisabled && Service.Get<PlayerData>().Has(this.startConditions);
            }
        }

        /// <summary>
        /// Uses &gt;= on the stored scalar, so a value of Collected (5), Expired (6) or Archived
        /// (7) all count as collected.
        /// </summary>
        bool hasCollected { get { return Service.Get<PlayerData>().GetScalar(this.Uid) >= (int)QuestState.Collected; } }
        /// <summary>
        /// Uses &gt;= on the stored scalar, so both Expired (6) and Archived (7) count as expired.
        /// </summary>
        bool hasExpired { get { return Service.Get<PlayerData>().GetScalar(this.Uid) >= (int)QuestState.Expired; } }

        public string QuestChain { get; private set; }
        /// <summary>
        /// Prefers the quest chain's title when the chain exists and has a non-empty title, and
        /// otherwise falls back to the item's own Title.
        /// </summary>
        public string QuestTitle
        {
            get
            {
                if (HasQuestChain)
                {
                    var quest_chain = Service.Get<GameData>().GetItem<QuestChainItem>(QuestChain);

                    if (quest_chain != null && !string.IsNullOrEmpty(quest_chain.Title))
                    {
                        // return the quest chain title instead
                        return quest_chain.Title;
                    }
                }

                return Title;
            }
        }

        /// <summary>
        /// Loaded from journalPinned; each new Instance copies it into PinnedFlag.
        /// </summary>
        public bool Pinned
        {
            get;
            set;
        }

        /// <summary>
        /// Set to true by Instance.Load. FinalizeInitialization, the scalar listener and
        /// ScalarTriggeredStart all check it before starting the quest.
        /// </summary>
        public bool HasStarted
        {
            get;
            set;
        }

        public string StartConversation
        {
            get
            {
                return startConversation;
            }
        }

        /// <summary>
        /// Returns a read-only wrapper around the rewards list instead of a copy.
        /// </summary>
        public ReadOnlyCollection<string> Rewards { get { return this.rewards.AsReadOnly(); } }

        public bool HasQuestChain
        {
            get
            {
                return !string.IsNullOrEmpty(QuestChain);
            }
        }

        /// <summary>
        /// True only when the chain item exists and this quest sits at index 0 of it; a quest
        /// without a chain, or whose chain item is missing, returns false.
        /// </summary>
        public bool FirstInQuestChain
        {
            get
            {
                if (HasQuestChain)
                {
                    var quest_chain = Service.Get<GameData>().GetItem<QuestChainItem>(QuestChain);

                    if (quest_chain != null)
                    {
                        return (quest_chain.GetIndexOfQuest(this.Uid) == 0);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Compares this quest's index with the chain's last index; in a three-quest chain, index 2
        /// gives true. A quest without a chain, or whose chain item is missing, returns false.
        /// </summary>
        public bool LastInQuestChain
        {
            get
            {
                if (HasQuestChain)
                {
                    var quest_chain = Service.Get<GameData>().GetItem<QuestChainItem>(QuestChain);

                    if (quest_chain != null)
                    {
                        return (quest_chain.GetIndexOfQuest(this.Uid) == (quest_chain.Quests.Count - 1));
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the optional catalog fields with TryGet* calls, then resolves each step id to a
        /// row in the QuestObjective sheet.
        /// </summary>
        public QuestItem(Row row, Catalog jsonCatalog)
            : base(row, jsonCatalog)
        {
            this.startConditions = row.TryGetArrayOfStrings("startConditions");
            this.startConversation = row.TryGetString("startConversation");
            this.endConversation = row.TryGetString("endConversation");
            this.rewards = row.TryGetArrayOfStrings("rewards");
            this.QuestGiverOutfit = row.TryGetString("questGiver");
            this.QuestChain = row.TryGetString("questChain");
            this.EndDescription = row.TryGetString("endDescription");
            this.Pinned = row.TryGetBool("journalPinned");

            List<string> ids = row.TryGetArrayOfStrings("steps");
            Sheet steps_sheet = jsonCatalog.GetSheet("QuestObjective");
            this.steps = new List<QuestObjectiveItem>(ids.Count);
            // A step id with no row throws KeyNotFoundException. The exception is logged and the
            // quest marked disabled, and the loop keeps going, so the steps that do resolve are
            // still added.
            for (int i = 0; i < ids.Count; ++i)
            {
                try
                {
                    this.steps.Add(new QuestObjectiveItem(steps_sheet.GetRow(ids[i]), jsonCatalog));
                }
                catch (KeyNotFoundException e)
                {
                    Log.Error(e.ToString());
                    disabled = true;
                }
            }
        }

        /// <summary>
        /// Event items skip FinalizeInitialization here, so they only take part once that method is
        /// called separately.
        /// </summary>
        public override void Init()
        {
            base.Init();
            if (!IsEventItem)
            {
                FinalizeInitialization();
            }
        }

        /// <summary>
        /// When the quest has not started, CreateInstanceForStateAvailable acts only on a scalar of
        /// Available and RegisterListener only on Unavailable, so a scalar in any other state
        /// starts nothing and registers nothing.
        /// </summary>
        public void FinalizeInitialization()
        {
            if (IsDisabled)
            {
                return;
            }

            if (!HasStarted)  // only create the instance if its not already been created during load
            {
                CreateInstanceForStateAvailable();
                RegisterListener();
            }
        }

        /// <summary>
        /// Only inactive event quests are changed. If the quest ever reached Available or beyond,
        /// it is marked Expired: InProgress (3) becomes 6, and Archived (7) also drops to 6.
        /// Otherwise the scalar is reset to 0 (Unavailable).
        /// </summary>
        public void UpdateEventQuestScalar()
        {
            QuestState state = (QuestState)Service.Get<PlayerData>().GetScalar(this.Uid);
            if (IsInactiveEventItem)
            {
                if (state >= QuestState.Available)
                {
                    Service.Get<PlayerData>().SetScalar(this.Uid, (int)QuestState.Expired);
                }
                else
                {
                    Service.Get<PlayerData>().SetScalar(this.Uid, 0);
                }
            }
        }

        /// <summary>
        /// Starts the quest only when the scalar equals Available exactly; later states do not
        /// match.
        /// </summary>
        void CreateInstanceForStateAvailable()
        {
            int questState = Service.Get<PlayerData>().GetScalar(this.Uid);
            if (questState == (int)QuestState.Available)
            {
                Start();
            }
        }
        /// <summary>
        /// Runs only while the scalar reads Unavailable. If the conditions already hold, the quest
        /// starts at once; otherwise one subscription is made for each start condition.
        /// </summary>
        void RegisterListener()
        {
            int questState = Service.Get<PlayerData>().GetScalar(this.Uid);
            if (questState != (int)QuestState.Unavailable)
            {
                return;
            }

            if (this.isEligibleToStart)
            {
                this.Start();
                return;
            }

            PlayerData playerData = Service.Get<PlayerData>();
            for (int i = 0; i < this.startConditions.Count; ++i)
            {
                int amount;
                string name;
                GameData.ScalarOperation op;
                GameData.ParseReward(startConditions[i], out amount, out name, out op);

                // The callback ignores the changed values and re-checks the full eligibility. Once
                // one update satisfies it, Start drops every subscription, so the quest starts at
                // most once through this path.
                this.scalarUpdates.Add(playerData.RegisterScalarUpdate(name,
                    (string newValue, string oldValue, string updateUid, int bindId) =>
                {
                    if (this.isEligibleToStart && !HasStarted)
                    {
                        Start();
                    }
                }));
            }
        }
        /// <summary>
        /// Unregisters every stored bind id and empties the list, so calling it again does nothing.
        /// </summary>
        void UnregisterListener()
        {
            PlayerData playerData = Service.Get<PlayerData>();
            foreach (int bindId in this.scalarUpdates)
            {
                playerData.UnregisterScalarUpdate(bindId);
            }
            this.scalarUpdates.Clear();
        }
        /// <summary>
        /// Unregisters the listeners before adding the quest, so a scalar update arriving
        /// afterwards cannot start it a second time. When there is no GamePlayer or QuestModule,
        /// the listeners are still dropped but the quest is not added anywhere.
        /// </summary>
        void Start()
        {
            UnregisterListener();

            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                QuestModule module = player.GetModule<QuestModule>();
                if (module != null)
                {
                    module.AddQuest(this);
                }
            }
        }

        /// <summary>
        /// Used when a scalar is updated and the quest should be restarted
        /// not a running quest.
        /// </summary>
        public void ScalarTriggeredStart()
        {
            // Unlike the listener path, this checks hasCollected, so a collected or expired quest is
            // never restarted by a scalar.
            if (!IsDisabled && !HasStarted && !hasCollected)
            {
                Start();
            }
        }

        /// <summary>
        /// Only removes the start-condition subscriptions; it does not touch any Instance or the
        /// player scalar.
        /// </summary>
        public void Stop()
        {
            UnregisterListener();
        }

        /// <summary>
        /// Each of these five properties reads or writes a single QuestItemFlags bit in SortFlags;
        /// the other bits keep their values.
        /// </summary>
        public bool InProgressFlag
        {
            get { return SortFlags.IsSetInt((int)QuestItemFlags.InProgress); }
            set { SortFlags.SetValueInt(value, (int)QuestItemFlags.InProgress); }
        }
        public bool EventFlag
        {
            get { return SortFlags.IsSetInt((int)QuestItemFlags.Event); }
            set { SortFlags.SetValueInt(value, (int)QuestItemFlags.Event); }
        }
        public bool AvailableFlag
        {
            get { return SortFlags.IsSetInt((int)QuestItemFlags.Available); }
            set { SortFlags.SetValueInt(value, (int)QuestItemFlags.Available); }
        }
        public bool CompletedFlag
        {
            get { return SortFlags.IsSetInt((int)QuestItemFlags.Completed); }
            set { SortFlags.SetValueInt(value, (int)QuestItemFlags.Completed); }
        }
        public bool PinnedFlag
        {
            get { return SortFlags.IsSetInt((int)QuestItemFlags.Pinned); }
            set { SortFlags.SetValueInt(value, (int)QuestItemFlags.Pinned); }
        }

        /// <summary>
        /// Instances of this QuestItem are created in the player data
        /// </summary>
        public class Instance : IPersistable
        {
            /// <summary>
            /// Backing field for State; the constructor and SetStateSuccess write it only through
            /// the State setter.
            /// </summary>
            QuestState state;
            /// <summary>
            /// Set by AdvanceQuest when every step was already done while the quest was Available.
            /// Completed then queues the completion flow at once, and Collected closes the
            /// objective screen and clears the flag.
            /// </summary>
            bool completedWhenAvailable = false;
            /// <summary>
            /// One instance per item step, in the same order; the constructor creates them and Load
            /// rebuilds them.
            /// </summary>
            List<QuestObjectiveItem.Instance> stepInstances;

            OutfitItem questGiverOutfit;
            /// <summary>
            /// Id of the LOADING_END handler; 0 means no handler was registered.
            /// </summary>
            int locationLoadedEventId;
            public QuestItem Item { get; private set; }
            /// <summary>
            /// The value is assigned before the event check, so the log line shows the requested
            /// transition. For an inactive event quest the state is forced to Expired, and no flags
            /// are updated and no event fires.
            /// </summary>
            public QuestState State
            {
                get { return this.state; }
                private set
                {
                    Log.Info(string.Format("Quest {0} change state {1} => {2}", Item.Uid, state.ToString(), value.ToString()));
                    this.state = value;
                    
                    // Quest instance shouldn't be created if it is an expired event item
                    // PlayerData, the creator of a QuestItem.Instance, knows not create one of these for an inactive event item, but just in case...
                    if (Item.IsInactiveEventItem)
                    {
                        Log.Error("Attempting to set state of a quest for an expired event: {0}", Item.Uid);
                        this.state = QuestState.Expired;
                        return;
                    }

                    SetStateFlag(this.state);

                    Service.Get<GameEvents>().FireEvent(GameEventType.QUEST_STATE_CHANGE, new object[] { this.Item.Uid, this.state });
                }
            }
            
            /// <summary>
            /// Clears the three state bits and then sets at most one, so Viewed, Collected, Expired
            /// and the other states leave only the Event and Pinned bits, which stay untouched.
            /// </summary>
            void SetStateFlag(QuestState state)
            {
                this.Item.InProgressFlag = false;
                this.Item.AvailableFlag = false;
                this.Item.CompletedFlag = false;

                switch (state)
                {
                    case QuestState.InProgress:
                        this.Item.InProgressFlag = true;
                        break;
                    case QuestState.Available:
                        this.Item.AvailableFlag = true;
                        break;
                    case QuestState.Completed:
                        this.Item.CompletedFlag = true;
                        break;
                    default:
                        // Do nothing.
                        break;
                }
            }
            /// <summary>
            /// Returns true when the tutorial_complete scalar is nonzero, and also when PlayerData
            /// is unavailable.
            /// </summary>
            bool IsTutorialActive
            {
                get
                {
                    PlayerData player_data = Service.Get<PlayerData>();
                    if (player_data != null)
                    {
                        return 0 != player_data.GetScalar("tutorial_complete");
                    }
                    return true;
                }
            }

            public bool Complete { get { return this.State == QuestState.Completed; } }
            
            public ReadOnlyCollection<QuestObjectiveItem.Instance> Steps { get { return this.stepInstances.AsReadOnly(); } }

            /// <summary>
            /// Returns null and logs an error when the outfit was not found, when the quest has no
            /// outfit id, or when the constructor exited early for an inactive event. The two
            /// properties below read it more than once, so they can log once per read.
            /// </summary>
            public string QuestGiver
            {
                get
                {
                    if (questGiverOutfit == null)
                    {
                        Log.Error("Quest - {0} is missing QuestGiverOutfit. Quest Log Sorting may not work.", Item.Uid);
                        return null;
                    }
                    return questGiverOutfit.Character;
                }
            }

            /// <summary>
            /// Falls back to 0 when there is no quest giver or no matching character; CompareTo
            /// uses this value as its second sort key.
            /// </summary>
            public int QuestContentGroupUnlockLevel
            {
                get
                {
                    // Certain quests don't have a QuestGiverOutfit, so return a default 0 here (see DE7317)
                    if (QuestGiver == null)
                    {
                        return 0;
                    }

                    CharacterItem character;
                    Service.Get<GameData>().TryGetItem<CharacterItem>(QuestGiver, out character);
                    if (character == null)
                    {
                        Log.Error("QuestGiver {0} is a non-existent character. Quest {1} is attempting to use it in QuestContentGroupUnlockLevel.",
                            QuestGiver, Item.Uid);
                        return 0;
                    }
                    return character.ContentGroupUnlockLevel;
                }
            }

            /// <summary>
            /// Falls back to an empty string in the same cases as the unlock level; CompareTo uses
            /// it as its third sort key.
            /// </summary>
            public string QuestContentGroup
            {
                get
                {
                    // Certain quests don't have a QuestGiverOutfit, so return a default string.empty here (see DE7317)
                    if (QuestGiver == null)
                    {
                        return string.Empty;
                    }

                    CharacterItem character;
                    Service.Get<GameData>().TryGetItem<CharacterItem>(QuestGiver, out character);
                    if (character == null)
                    {
                        Log.Error("QuestGiver {0} is a non-existent character. Quest {1} is attempting to use it in QuestContentGroup.",
                            QuestGiver, Item.Uid);
                        return string.Empty;
                    }
                    return character.ContentGroup;
                }
            }

            /// <summary>
            /// True for a quest in a chain that is not the chain's first quest. Because
            /// FirstInQuestChain is false when the chain item is missing, such a quest also
            /// auto-starts.
            /// </summary>
            public bool ShouldAutoStart
            {
                get
                {
                    if (Item.HasQuestChain && !this.Item.FirstInQuestChain)
                    {
                        return true;
                    }
                    return false;
                }
            }
            
            bool badged = false;
            /// <summary>
            /// QUEST_BADGE_UPDATE fires only when the value actually changes, so setting the same
            /// value again raises no event.
            /// </summary>
            public bool Badged { get { return badged; }
                set {

                    if (badged != value)
                    {
                        badged = value;                        
                        Service.Get<GameEvents>().FireEvent(GameEventType.QUEST_BADGE_UPDATE, new object[] { badged });
                    }
                }
            }

            /// <summary>
            /// Writes State directly, so the state event fires but no server command is sent and
            /// StartState does not run.
            /// </summary>
            public Instance(QuestItem item, QuestState initInState = QuestState.Unavailable)
            {
                this.Item = item;

                Item.PinnedFlag = Item.Pinned;
                Item.EventFlag = Item.IsActiveEventItem;

                // Returning here leaves stepInstances and questGiverOutfit null for the expired
                // event instance.
                if (this.Item.IsInactiveEventItem)
                {
                    Log.Error("Attempting to create an instance of a quest for an expired event: {0}", item.Uid);
                    this.State = QuestState.Expired;
                    return;
                }
                this.State = initInState;
                if (!String.IsNullOrEmpty(item.QuestGiverOutfit))
                {
                    Service.Get<GameData>().TryGetItem<OutfitItem>(item.QuestGiverOutfit, out this.questGiverOutfit);
                    if (questGiverOutfit != null)
                    {
                        // With no Location service yet, the indicator setup waits for the next
                        // LOADING_END event; otherwise it is done immediately.
                        if (Service.Get<Location>() == null)
                        {
                            this.locationLoadedEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.LOADING_END, SetupCharacterListener);
                        }
                        else
                        {
                            this.SetupCharacterListener(null);
                        }
                    }
                }
                this.stepInstances = new List<QuestObjectiveItem.Instance>(this.Item.steps.Count);
                for (int i = 0; i < this.Item.steps.Count; ++i)
                {
                    QuestObjectiveItem.Instance q = new QuestObjectiveItem.Instance(this.Item.steps[i]);
                    this.stepInstances.Add(q);
                }
            }
            /// <summary>
            /// Takes the state from the player scalar rather than from the JSON, which holds only
            /// step data. Saved steps are matched to item steps by their key; a step with no saved
            /// entry keeps its fresh state, and saved entries with unknown keys are ignored.
            /// </summary>
            void IPersistable.Load(JSONObject json)
            {
                if (Item.IsInactiveEventItem)
                {
                    return;
                }
                // order is important
                int questState = Service.Get<PlayerData>().GetScalar(this.Item.Uid);
                this.State = ((QuestState)questState);
                Item.HasStarted = true;

                this.stepInstances = new List<QuestObjectiveItem.Instance>(this.Item.steps.Count);
                JSONArray savedSteps = (JSONArray)json["steps"];
                for (int i = 0; i < this.Item.steps.Count; ++i)
                {
                    QuestObjectiveItem.Instance stepInstance = new QuestObjectiveItem.Instance(this.Item.steps[i]);
                    this.stepInstances.Add(stepInstance);

                    // Now, find the persisted data for this step
                    for (int j = 0; j < savedSteps.Length; ++j)
                    {
                        JSONObject savedStep = (JSONObject)savedSteps[j];
                        string key = (string)savedStep["key"];
                        if (stepInstance.Uid == key)
                        {
                            ((IPersistable)stepInstance).Load(savedStep);
                            break;
                        }
                    }
                }
            }
            /// <summary>
            /// Writes the quest uid as key plus one JSON object per step; the quest state is not
            /// written here because Load reads it back from the player scalar.
            /// </summary>
            void IPersistable.Save(JSONObject json)
            {
                json["key"] = this.Item.Uid;
                JSONArray steps = new JSONArray();
                for (int i = 0; i < this.stepInstances.Count; ++i)
                {
                    JSONObject step = new JSONObject();
                    ((IPersistable)this.stepInstances[i]).Save(step);
                    steps.Add(step);
                }
                json["steps"] = steps;
            }
            void IPersistable.Init()
            {
            }

            /// <summary>
            /// When called as a LOADING_END handler, it first removes itself, so it runs once per
            /// registration. It then marks the quest giver's first entity in the location so the
            /// character module can show the quest indicator.
            /// </summary>
            void SetupCharacterListener(object[] args)
            {
                if (this.locationLoadedEventId != 0)
                {
                    Service.Get<GameEvents>().RemoveEventHandler(GameEventType.LOADING_END, this.locationLoadedEventId);
                }
                Location loc = Service.Get<Location>();
                Entity entity = loc.GetFirstEntity(this.QuestGiver);
                if (entity != null)
                {
                    EntityCharacterModule characterModule = entity.GetModule<EntityCharacterModule>();
                    if (characterModule != null)
                    {
                        characterModule.AddQuestListenerForIndicator(this.Item.Uid);
                    }
                }
            }

            /// <summary>
            /// Acts only when the quest is not yet Completed and every step is done. From Viewed it
            /// moves through InProgress before Completed, so the server receives each transition,
            /// and the callback runs after the Completed request succeeds; from Available or any
            /// other state nothing happens.
            /// </summary>
            public void CompleteQuestIfObjectivesAreComplete(Action callback)
            {
                // if quest is done as a result of this update, set the state
                if (!Complete && AreStepInstancesCompleted)
                {
                    if (State == QuestState.Viewed)
                    {
                        SetState(QuestState.InProgress, () =>
                        {
                            SetState(QuestState.Completed, callback);
                        });
                    }
                    else if (State == QuestState.InProgress)
                    {
                        SetState(QuestState.Completed, callback);
                    }
                }
            }

            /// <summary>
            /// A change to any state other than Unavailable goes through the server. The same
            /// state, or Unavailable, is applied locally at once, so StartState runs again; for
            /// example, SetState(Completed) while already Completed re-runs the Completed step and
            /// calls onComplete.
            /// </summary>
            public void SetState(QuestState newState, Action onComplete)
            {
                if (newState != this.State && newState != QuestState.Unavailable)
                {
                    // Changed State
                    this.SendSetStateCommand(newState, onComplete);
                }
                else
                {
                    // StateState
                    this.SetStateSuccess(newState, onComplete);
                }
            }

            /// <summary>
            /// The state whose server request is pending; Unavailable means no request is in
            /// flight.
            /// </summary>
            QuestState currentlySendingState = QuestState.Unavailable;

            /// <summary>
            /// A second request for the same pending state is dropped, and its onComplete is never
            /// called. A request for a different state replaces the pending value and is sent as
            /// well.
            /// </summary>
            void SendSetStateCommand(QuestState newState, Action onComplete)
            {
                if (QuestState.Unavailable != this.currentlySendingState && this.currentlySendingState == newState)
                {
                    return;
                }
                this.currentlySendingState = newState;
                string playerId = Service.Get<GamePlayer>().PlayerId;
                PlayerQuestStateSetCommand cmd = new PlayerQuestStateSetCommand(this.Item.Uid, (int)newState, playerId,
                    (PlayerQuestStateSetResponse response) =>
                    {
                        this.currentlySendingState = QuestState.Unavailable;
                        // A status of 0 applies the state. Any other status reports a server error
                        // and leaves the local state and the callback untouched.
                        if (response.Status == 0u)
                        {
                            this.SetStateSuccess(newState, onComplete);
                        }
                        else
                        {
                            Service.Get<IServerAPI>().ServerError(String.Format("Failed to set quest {0}, new state {1}.  Reason: {2}", this.Item.Uid, newState, response.Reason), response.Status);
                        }
                    });
                Service.Get<IServerAPI>().Sync(cmd);
            }
            /// <summary>
            /// The callback runs after StartState, so it sees any follow-up transition StartState
            /// has already requested.
            /// </summary>
            void SetStateSuccess(QuestState newState, Action onComplete)
            {
                this.State = newState;
                StartState();
                if (onComplete != null)
                {
                    onComplete();
                }
            }

            public bool HasStartConversation()
            {
                return !string.IsNullOrEmpty(Item.startConversation);
            }

            /// <summary>
            /// Logs the replay to BI and opens the start conversation, calling the callback when
            /// the dialog closes. When the quest has no start conversation, the callback is never
            /// called.
            /// </summary>
            public void ReplayStartConversation(Action conversationCompleteCallback)
            {
                if (!string.IsNullOrEmpty(Item.startConversation))
                {
                    Service.Get<BI>().SendReplayConversationAction(Item.StartConversation, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString());
                    CharacterDialogScreen screen = new CharacterDialogScreen(Item.startConversation);
                    screen.OnModalResult += (_, __) => conversationCompleteCallback();
                    screen.Load();
                }
            }

            /// <summary>
            /// Only Available or InProgress with every step done counts as complete. A Viewed quest
            /// whose steps are all done just resumes tracking, and a Completed quest is only
            /// badged.
            /// </summary>
            public void OnLoad()
            {
                // NOTE: only run this on load!
                if (this.State == QuestState.Available ||
                    this.State == QuestState.Viewed ||
                    this.State == QuestState.InProgress)
                {
                    if (IsComplete)
                    {
                        SetState(QuestState.Completed, null);
                    }
                    else
                    {
                        StartTracking();
                    }
                }
                else if (State == QuestState.Completed)
                {
                    Badged = true;
                }
            }

            /// <summary>
            /// Sorts by SortFlags descending, then by unlock level ascending, then by content group
            /// ignoring case, and breaks ties within a group by title. For example, two quests with
            /// flags 8 and 8 and unlock levels 3 and 5 put the level 3 quest first.
            /// </summary>
            public int CompareTo(Instance that)
            {
                int a = that.Item.SortFlags.GetInt() - this.Item.SortFlags.GetInt();

                if (a != 0)
                {
                    return a;
                }

                int b = this.QuestContentGroupUnlockLevel -
                    that.QuestContentGroupUnlockLevel;

                if (b != 0)
                {
                    return b;
                }

                if (this.QuestContentGroup.Equals(that.QuestContentGroup))
                {
                    return String.Compare(this.Item.Title, that.Item.Title, System.StringComparison.OrdinalIgnoreCase);
                }

                return String.Compare(this.QuestContentGroup,
                    that.QuestContentGroup, System.StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Runs after each successful state change. For an auto-start chain quest the steps
            /// cascade: Available leads to Viewed, which leads to InProgress, which becomes
            /// Completed if the steps are already done.
            /// </summary>
            void StartState()
            {
                switch (this.state)
                {
                    case QuestState.Available:
                        // Non-chained quests wait at Available with a badge until the player opens
                        // them through AdvanceQuest or Viewed.
                        if (this.ShouldAutoStart)
                        {
                            StartAvailableQuest();
                        }
                        else
                        {
                            Badged = true;
                        }
                        StartTracking();
                        break;
                    case QuestState.Viewed:
                        if (!this.ShouldAutoStart)
                        {
                            Badged = false;
                        }
                        SetState(QuestState.InProgress, null);
                        break;
                    case QuestState.InProgress:
                        Service.Get<BI>().SendQuestStartAction(Item.Uid, this.Item.GetEventOrContentGroup, this.Item.ContentGroupUnlockLevel.ToString(), String.Empty);
                        if (IsComplete)
                        {
                            SetState(QuestState.Completed, null);
                        }
                        break;
                    case QuestState.Completed:
                        // Without the tutorial check or completedWhenAvailable, a Completed quest
                        // waits for AdvanceQuest to start the completion flow.
                        if (IsTutorialActive || completedWhenAvailable)
                        {
                            QueueCompleteAvailableQuest();
                        }
                        break;
                    case QuestState.Collected:
                        // Collected ends the flow that QueueCompleteAvailableQuest started by
                        // clearing QuestCompletionFlowActive. The BI calls only report the quest
                        // rewards, plus the chain rewards when this is the chain's last quest.
                        GamePlayer player = Service.Get<GamePlayer>();
                        if (player != null)
                        {
                            QuestModule module = player.GetModule<QuestModule>();
                            if (module != null)
                            {
                                module.RemoveQuest(Item.Uid);
                                module.QuestCompletionFlowActive = false;
                            }
                        }
                        Badged = false;
                        Service.Get<BI>().SendInAppCurrencyActionMultiple(Item.Rewards,
                            Item.Uid, 1, Item.GetEventOrContentGroup, "quest_reward", "consumable", false);

                        if (Item.LastInQuestChain)
                        {
                            var quest_chain_item = Service.Get<GameData>().GetItem<QuestChainItem>(Item.QuestChain);

                            Service.Get<BI>().SendInAppCurrencyActionMultiple(quest_chain_item.Rewards,
                            quest_chain_item.Uid, 1, Item.GetEventOrContentGroup, "quest_chain_reward", "consumable", false);
                        }
                        if (completedWhenAvailable)
                        {
                            QuestObjectiveScreen screen = Service.Get<ScreenManager>().GetScreen<QuestObjectiveScreen>();
                            if (screen != null)
                            {
                                screen.Close(null);
                            }
                            completedWhenAvailable = false;
                        }
                        break;
                    default:
                        break;
                }
            }

            /// <summary>
            /// Player-driven step. From Available it records whether the steps are already done and
            /// opens the quest; from Completed it starts the completion flow; any other state
            /// returns false.
            /// </summary>
            public bool AdvanceQuest()
            {
                switch (this.State)
                {
                    case QuestState.Available:
                        this.completedWhenAvailable = AreStepInstancesCompleted; // if open and done complete while viewing
                        StartAvailableQuest();
                        return true;
                    case QuestState.Completed:
                        QueueCompleteAvailableQuest();
                        return true;
                    default:
                        return false;
                }
            }
            
            /// <summary>
            /// Viewed is requested first, then the start conversation opens. The objective screen
            /// opens now only when the quest was not already done and no objective screen exists;
            /// StartConversationDone handles it again after the dialog.
            /// </summary>
            void StartAvailableQuest()
            {
                SetState(QuestState.Viewed, null);

                if (!string.IsNullOrEmpty(Item.startConversation))
                {
                    CharacterDialogScreen screen = new CharacterDialogScreen(Item.startConversation);
                    screen.OnModalResult += (object result, object cookie) => StartConversationDone();
                    screen.Load();
                }
                if (!completedWhenAvailable)
                {
                    QuestObjectiveScreen screen = Service.Get<ScreenManager>().GetScreen<QuestObjectiveScreen>();
                    if (screen == null)
                    {
                        screen = new QuestObjectiveScreen(this);
                        screen.Load();
                    }
                }
            }

            /// <summary>
            /// Only one completion flow runs at a time. While one is active, this one is queued on
            /// the module; otherwise it claims the flag and runs immediately. Nothing happens when
            /// there is no player or QuestModule.
            /// </summary>
            void QueueCompleteAvailableQuest()
            {
                GamePlayer player = Service.Get<GamePlayer>();
                if (player != null)
                {
                    QuestModule module = player.GetModule<QuestModule>(); 
                    if (module != null)
                    {
                        if (module.QuestCompletionFlowActive)
                        {
                            module.QueueQuestCompletionFlow(CompleteAvailableQuest);
                        }
                        else
                        {
                            module.QuestCompletionFlowActive = true;
                            CompleteAvailableQuest();
                        }
                    }
                }
            }

            /// <summary>
            /// Handles end conversation or calls EndConversationDone to give rewards
            /// </summary>
            void CompleteAvailableQuest()
            {
                // With an end conversation, the dialog is shown first; then EndConversationDone
                // shows the completion screen, and closing it moves the quest to Collected.
                Service.Get<BI>().SendQuestCompleteAction(Item.Uid, Item.GetEventOrContentGroup, Item.ContentGroupUnlockLevel.ToString(), String.Empty);
                if (!string.IsNullOrEmpty(Item.endConversation))
                {
                    CharacterDialogScreen screen = new CharacterDialogScreen(Item.endConversation);
                    screen.OnModalResult += (object result, object cookie) => EndConversationDone(() => SetState(QuestState.Collected, null));
                    screen.Load();
                }
                else
                {
                    EndConversationDone(() => SetState(QuestState.Collected, null));
                }
            }

            /// <summary>
            /// Grants the item's rewards through GameData.GiveRewards; nothing happens when
            /// GameData is unavailable.
            /// </summary>
            void RewardQuest()
            {
                GameData data = Service.Get<GameData>();
                if (data != null && !data.GiveRewards(this.Item.rewards, false))
                {
                    return;
                }
            }

            /// <summary>
            /// Registers callbacks only on steps that are not yet complete. Each update reports
            /// progress to BI, then either completes the quest (this needs Available or InProgress)
            /// or sets the badge: off for Viewed, InProgress and Collected, on for Available and
            /// Completed.
            /// </summary>
            void StartTracking()
            {
                foreach (QuestObjectiveItem.Instance step in this.stepInstances)
                {
                    if (!step.IsComplete)
                    {
                        step.RegisterUpdateCallback(
                            () =>
                            {
                                Service.Get<BI>().SendQuestProgressAction(Item.Uid, step.Item.Uid, this.Item.GetEventOrContentGroup, this.Item.ContentGroupUnlockLevel.ToString(), String.Empty);
                                if (IsComplete)
                                {
                                    Badged = true;
                                    SetState(QuestState.Completed, null);
                                }
                                else
                                {
                                    if (this.State == QuestState.Viewed ||
                                        this.State == QuestState.InProgress ||
                                        this.State == QuestState.Collected)
                                    {
                                        Badged = false;
                                    }
                                    else if (this.state == QuestState.Available || this.state == QuestState.Completed)
                                    {
                                        Badged = true;
                                    }
                                }
                            }
                        );
                    }
                }
            }

            /// <summary>
            /// Stop quest tracking.
            /// </summary>
            public void Stop()
            {
                foreach (QuestObjectiveItem.Instance step in this.stepInstances)
                {
                    step.UnRegisterUpdateCallback();
                }
            }

            /// <summary>
            /// When the quest was already done while Available, no objective screen is opened;
            /// otherwise the open screen is refreshed or a new one is loaded.
            /// </summary>
            void StartConversationDone()
            {
                if (completedWhenAvailable)
                {
                    // screen already opened
                    return;
                }
                QuestObjectiveScreen screen = Service.Get<ScreenManager>().GetScreen<QuestObjectiveScreen>();
                if (screen != null)
                {
                    screen.UpdateQuestView(this);
                }
                else
                {
                    screen = new QuestObjectiveScreen(this);
                    screen.Load();
                }
            }

            /// <summary>
            /// The badge is cleared in every case, but only an Available quest moves to Viewed; any
            /// other state just runs the callback immediately.
            /// </summary>
            public void Viewed(Action onComplete)
            {
                Badged = false;
                if (State != QuestState.Available)
                {
                    if (onComplete != null)
                    {
                        onComplete();
                    }
                    return;
                }
                SetState(QuestState.Viewed, onComplete);
            }

            /// <summary>
            /// The callback runs when the QuestCompleteScreen's modal result arrives, not when the
            /// screen is loaded.
            /// </summary>
            void EndConversationDone(Action callback)
            {
                QuestCompleteScreen questCompleteScreen = new QuestCompleteScreen(Item.Uid);
                questCompleteScreen.OnModalResult += (object result, object cookie) =>
                {
                    callback();
                };
                questCompleteScreen.Load();
            }

            /// <summary>
            /// Are all the quest step instances complete
            /// </summary>
            public bool AreStepInstancesCompleted
            {
                get
                {
                    foreach (QuestObjectiveItem.Instance step in this.stepInstances)
                    {
                        if (!step.IsComplete)
                        {
                            return false;
                        }
                    }

                    return true;
                }
            }

            /// <summary>
            /// Also requires InProgress or Available. For example, a Viewed quest whose steps are
            /// all done returns false, which leaves its completion to
            /// CompleteQuestIfObjectivesAreComplete.
            /// </summary>
            bool IsComplete
            {
                get
                {
                    foreach (QuestObjectiveItem.Instance step in this.stepInstances)
                    {
                        if (!step.IsComplete)
                        {
                            return false;
                        }
                    }
                    if (this.State != QuestState.InProgress && this.State != QuestState.Available)
                    {
                        return false;
                    }
                    return true;
                }
            }
        }
    }
}
