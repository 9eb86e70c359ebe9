using System;
using System.Collections.Generic;

using Boomlagoon.JSON;

using Fabric;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.GUI;

using UnityEngine;

using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player.Achievement;
using Princess.Game.Player.Module;
using Princess.Game.Player.Stats;
using Princess.Game.UX;
using Princess.Game.UX.Screens;

namespace Princess.Game.Player.Module
{
	/// <summary>
	/// Quest module.
	/// </summary>
	public partial class QuestModule : Module<GamePlayer>, IDebugGUI, IPersistable
	{
		/// <summary>
		/// Is there a quest completion flow happening now?
		/// </summary>
		private bool questCompletionFlowAction;

		/// <summary>
		/// Holds teh quick access dictionary
		/// </summary>
		private Dictionary<string, QuestItem.Instance> quests = new Dictionary<string, QuestItem.Instance>();

		/// <summary>
		/// List of quests waiting for quest completion flow to finish
		/// </summary>
		private List<Action> queuedCompletedQuests = new List<Action>();


		/// <summary>
		/// Construct
		/// </summary>
		public QuestModule()
		{
		}


		//Interface Persistable

		/// <summary>
		/// Interface Persistable
		/// Save
		/// </summary>
		/// <param name="json">JSON.</param>
		void IPersistable.Save(JSONObject json)
		{
			JSONArray questList = new JSONArray();
			foreach (KeyValuePair<string, QuestItem.Instance> questEntry in quests)
			{
				// Only quests past Available are saved. Available quests are expected to be
				// rebuilt through AddQuest.
				if (questEntry.Value.State <= QuestItem.QuestState.Available)
				{
					continue;
				}

				JSONObject questObject = new JSONObject();
				((IPersistable)questEntry.Value).Save(questObject);

				questList.Add(questObject);
			}

			json[PersistenceName] = questList;
		}

		/// <summary>
		/// Interface Persistable
		/// Load: rebuilds each saved quest (the ones past Available) from its "key" and steps;
		/// quests no longer in game data, or already present, are skipped.
		/// </summary>
		/// <param name="json">JSON.</param>
		void IPersistable.Load(JSONObject json)
		{
			JSONArray questList = (JSONArray)json[PersistenceName];
			GameData gameData = Service.Get<GameData>();
			if (questList == null || gameData == null)
			{
				return;
			}

			for (int i = 0; i < questList.Length; ++i)
			{
				JSONObject questObject = (JSONObject)questList[i];
				QuestItem quest;
				if (!gameData.TryGetItem((string)questObject["key"], out quest) || quest == null || quests.ContainsKey(quest.Uid))
				{
					continue;
				}

				QuestItem.Instance instance = new QuestItem.Instance(quest);
				((IPersistable)instance).Load(questObject);
				quests.Add(quest.Uid, instance);
				instance.OnLoad();
			}
		}

		/// <summary>
		/// Interface Persistable
		/// Init
		/// </summary>
		void IPersistable.Init()
		{
		}

		/// <summary>
		/// Return the name that can be used to display this in the debug menu.
		/// </summary>
		/// <returns>The string that can be used to label this segment of the debug menu.</returns>
		string IDebugGUI.DisplayName { get { return "Quests"; } }

		/// <summary>
		/// Draw any debuggery in GUI code
		/// </summary>
		void IDebugGUI.DrawGUI()
		{
			foreach (KeyValuePair<string, QuestItem.Instance> kvp in quests)
			{
				QuestItem.Instance instance = kvp.Value;
				GUILayout.Label(kvp.Key);
				GUILayout.Label(instance.State.ToString());
				GUILayout.Label("Steps");
				foreach (QuestObjectiveItem.Instance objective in instance.Steps)
				{
					DebugGUI.ToggleField("Complete", objective.IsComplete);
					int currCount = Mathf.Min(objective.CurrentCount, objective.Count);
					if (currCount < objective.Count)
					{
						GUILayout.Label(string.Format("{0}/{1}", currCount, objective.Count));
					}
					else
					{
						GUILayout.Label("Complete");
					}
				}
			}
		}

		/// <summary>
		/// Gets the name of the persistence.
		/// </summary>
		/// <value>The name of the persistence.</value>
		override public string PersistenceName
		{
			get { return "quests"; }
		}

		public Dictionary<string, QuestItem.Instance> ActiveQuests { get { return quests; } }

		/// <summary>
		/// Add the quest.
		/// </summary>
		/// <param name="quest">Quest.</param>
		public void AddQuest(QuestItem quest)
		{
			Log.Info("Adding quest {0}", quest.Uid);
			if (quests.ContainsKey(quest.Uid))
			{
				throw new InvalidOperationException(string.Format("Cannot add the same quest twice: {0}", quest.Uid));
			}
			quest.HasStarted = true;
			// The starting state comes from the player scalar named by the quest uid. Only
			// Archived or Available are expected here, and any other state is logged but still
			// used.
			QuestItem.QuestState state = (QuestItem.QuestState)Service.Get<PlayerData>().GetScalar(quest.Uid);
			if (state != QuestItem.QuestState.Archived && state != QuestItem.QuestState.Available)
			{
				Log.Error("unexpected quest state when creating quest: {0}", state.ToString());
			}
			QuestItem.Instance instance = new QuestItem.Instance(quest, state);
			quests.Add(quest.Uid, instance);
			// Always forced to Available after being added, whatever state was read.
			instance.SetState(QuestItem.QuestState.Available, null);
		}

		/// <summary>
		/// Removes a quest from the ongoing quests list. 
		/// </summary>
		/// <remarks>
		/// This will only remove from the active quests list.
		/// </remarks>
		/// <param name="uid">The uid of the quest item to remove.</param>
		public void RemoveQuest(string uid)
		{
			QuestItem.Instance instance = null;
			quests.TryGetValue(uid, out instance);
			if (instance == null)
			{
				return;
			}
			instance.Stop();
			quests.Remove(uid);
		}

		/// <summary>
		/// Gets the state of the quest
		/// </summary>
		/// <param name="uid"></param>
		/// <returns></returns>
		public QuestItem.QuestState CurrentState(string uid)
		{
			QuestItem.Instance instance = null;
			if (this.quests.TryGetValue(uid, out instance))
			{
				return instance.State;
			}
			// Quests not in the dictionary fall back to the stored scalar, so archived or removed
			// quests still report a state.
			int state = Service.Get<PlayerData>().GetScalar(uid);
			return (QuestItem.QuestState)state;
		}

		/// <summary>
		/// Gets the number of ongoing quests being tracked.
		/// </summary>
		/// <remarks>
		/// This includes any completed quests that have not moved to the Archived state.
		/// </remarks>
		/// <value>The count.</value>
		public int Count
		{
			get { return quests.Count; }
		}

		/// <summary>
		/// Shows the quests.
		/// </summary>
		public void ShowQuests()
		{
			ScreenManager screenManager = Service.Get<ScreenManager>();

			QuestObjectiveScreen screen = screenManager.GetScreen<QuestObjectiveScreen>();
			if (screen == null)
			{
				screen = new QuestObjectiveScreen(null);
				screen.Load();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether a quest completion animation is taking place
		/// </summary>
		/// <value><c>true</c> if quest completion flow active; otherwise, <c>false</c>.</value>
		public bool QuestCompletionFlowActive
		{
			get { return questCompletionFlowAction; }
			set
			{
				// When a flow ends and completions are queued, the next queued completion starts
				// at once and the flag stays true, handing over to that flow. The flag clears only
				// when the queue is empty.
				if (questCompletionFlowAction && !value && queuedCompletedQuests.Count > 0)
				{
					queuedCompletedQuests[0]();
					queuedCompletedQuests.RemoveAt(0);
				}
				else
				{
					questCompletionFlowAction = value;
				}
			}
		}

		/// <summary>
		/// Queues the quest completion flow.
		/// </summary>
		/// <param name="questCompletion">Quest completion.</param>
		public void QueueQuestCompletionFlow(Action questCompletion)
		{
			// Only queues the completion. It runs when the current flow sets
			// QuestCompletionFlowActive to false, so callers must start it directly when no flow
			// is active.
			queuedCompletedQuests.Add(questCompletion);
		}

		/// <summary>
		/// Updates the event quest states.
		/// </summary>
		public void UpdateEventQuestStates()
		{
			IEnumerable<QuestItem> questItems = Service.Get<GameData>().GetItemsByType<QuestItem>();
			if (questItems == null) return;
			foreach (QuestItem item in questItems)
			{
				if (item.IsEventItem)
				{
					item.UpdateEventQuestScalar();
					item.FinalizeInitialization();
				}
			}
		}

		/// <summary>
		/// Guides the player to the first available event quest
		/// </summary>
		public void GuideToFirstAvailableEventQuest()
		{
			GameData gameData = Service.Get<GameData>();
			PlayerData playerData = Service.Get<PlayerData>();

			if (gameData == null || playerData == null) return;

			foreach (KeyValuePair<string, QuestItem.Instance> questEntry in quests)
			{
				QuestItem.Instance currQuest = questEntry.Value;

				if (currQuest != null && currQuest.Item.IsActiveEventItem)
				{
					//Optional event quests are skipped
					if (currQuest.Item.HasTag("@EVENTOPTIONAL"))
					{
						continue;
					}
					// The state is read from player data, not from the instance, so it reflects
					// the stored scalar.
					QuestItem.QuestState questState = (QuestItem.QuestState)playerData.GetScalar(currQuest.Item.Uid);
					if (questState == Princess.Game.Data.Items.QuestItem.QuestState.Available)
					{
						currQuest.AdvanceQuest();
						return;
					}
					else if (questState == QuestItem.QuestState.InProgress)
					{
						QuestObjectiveScreen screen = new QuestObjectiveScreen(currQuest);
						screen.Load();
						return;
					}
				}
			}

			// Reached when no required active event quest is Available or InProgress. It opens the
			// general quest screen.
			QuestObjectiveScreen generalQuestScreen = new QuestObjectiveScreen(null);
			generalQuestScreen.Load();
		}
	}
}
