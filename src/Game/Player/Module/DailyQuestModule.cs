using System;
using System.Collections.Generic;

using Boomlagoon.JSON;

using Princess.Game;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Plugin.MoPub;
using Princess.Utils;
using Princess.Utils.Diagnostics;

using P31RestKit;

using UnityEngine;

namespace Princess.Game.Player.Module
{
	/// <summary>
	/// Quest module.
	/// </summary>
	public class DailyQuestModule : Module<GamePlayer>, IPersistable
	{
		private const string DailyQuestKey = "daily_quest";

		private const int SecondsInADay = 86400;

		private List<string> readyRewards = new List<string>();

		/// <summary>
		/// List of active and un-collected daily objectives
		/// </summary>
		private List<DailyObjectiveItem.Instance> activeDailyObjectives = new List<DailyObjectiveItem.Instance>();

		/// <summary>
		/// The date that the player last received a new set of daily objectives
		/// </summary>
		private DateTime lastDailyGenerationDate;

		/// <summary>
		/// List of rewards that the player earn but haven't collected yet
		/// </summary>
		private List<string> uncollectedRewards = new List<string>();

		/// <summary>
		/// Callback to remove the new quest indicator
		/// </summary>
		private Action newQuestIndicatorRemovalCallback;

		/// <summary>
		/// Callback to remove the objective complete indicator
		/// </summary>
		private Action completedQuestIndicatorRemovalCallback;

		private bool finishedLoading = false;

		private List<DailyObjectiveItem>[] availableObjectives;

		/// <summary>
		/// Construct
		/// </summary>
		public DailyQuestModule()
		{
			// Default used when game data or the NUMBER_OF_DAILY_OBJECTIVES constant is missing.
			// It also sizes availableObjectives, so every objective difficulty must stay below it.
			MaxNumberOfDailyObjectives = 4;

			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return;
			}

			ConstantItem maxNumberItem;
			if (!gameData.TryGetItem("NUMBER_OF_DAILY_OBJECTIVES", out maxNumberItem))
			{
				return;
			}

			MaxNumberOfDailyObjectives = maxNumberItem.IntValue;
		}


		//Interface Persistable

		/// <summary>
		/// Interface Persistable
		/// Load
		/// </summary>
		/// <param name="json">JSON.</param>
		void IPersistable.Load(JSONObject json)
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return;
			}

			// A save with no "daily" object skips straight to LoadingComplete, leaving
			// lastDailyGenerationDate at its default so the next reroll check treats the dailies
			// as overdue.
			JSONObject dailyObjectives = (JSONObject)json[PersistenceName];

			if (dailyObjectives != null)
			{
				JSONArray savedDailyObjectives = (JSONArray)dailyObjectives["activeObjectives"];
				for (int i = 0; i < savedDailyObjectives.Length; i++)
				{
					JSONObject objective = (JSONObject)savedDailyObjectives[i];
					string dailyKey = (string)objective["dailyKey"];
					DailyObjectiveItem dailyObjective;
					// Saved objectives whose key no longer exists in game data are dropped
					// silently, so the active list can come back shorter than saved.
					if (gameData.TryGetItem(dailyKey, out dailyObjective))
					{
						DailyObjectiveItem.Instance activeObjective = new DailyObjectiveItem.Instance(dailyObjective);
						((IPersistable)activeObjective).Load(objective);
						// The callback must be registered again after loading, or progress on
						// restored objectives would never move rewards into uncollectedRewards.
						activeObjective.activeObjective.RegisterUpdateCallback(ObjectiveCompleteCallback);
						activeDailyObjectives.Add(activeObjective);
					}
				}

				// Read without a presence check, and Save omits this key when the date was never
				// set, so loading relies on what the JSON library returns for a missing key.
				lastDailyGenerationDate = DateUtils.DateFromSeconds((int)dailyObjectives["lastGenerationDate"]);

				JSONArray savedRewards = (JSONArray)dailyObjectives["uncollectedRewards"];
				if (savedRewards != null)
				{
					for (int i = 0; i < savedRewards.Length; i++)
					{
						JSONObject reward = (JSONObject)savedRewards[i];
						uncollectedRewards.Add((string)reward["reward"]);
					}
				}

			}

			// Runs on every load, and the GAME_START handler in Attach skips its own call once
			// finishedLoading is set, so the check happens only once.
			LoadingComplete();
		}

		/// <summary>
		/// Interface Persistable
		/// Save
		/// </summary>
		/// <param name="json">JSON.</param>
		void IPersistable.Save(JSONObject json)
		{
			JSONObject dailyObjectives = new JSONObject();
			JSONArray objectives = new JSONArray();

			for (int i = 0; i < activeDailyObjectives.Count; i++)
			{
				JSONObject objective = new JSONObject();
				objective["dailyKey"] = activeDailyObjectives[i].Uid;
				((IPersistable)activeDailyObjectives[i]).Save(objective);
				objectives.Add(objective);
			}

			dailyObjectives["activeObjectives"] = objectives;
			// Year 1 means the date was never set (DateTime's default). It is left out so a
			// default date is never written as a negative epoch value.
			if (lastDailyGenerationDate.Year != 1)
			{
				dailyObjectives["lastGenerationDate"] = DateUtils.GetSecondsFromEpoch(lastDailyGenerationDate);
			}

			JSONArray rewards = new JSONArray();

			for (int i = 0; i < uncollectedRewards.Count; i++)
			{
				JSONObject reward = new JSONObject();
				reward["reward"] = uncollectedRewards[i];
				rewards.Add(reward);
			}

			dailyObjectives["uncollectedRewards"] = rewards;

			json[PersistenceName] = dailyObjectives;
		}

		/// <summary>
		/// Interface Persistable
		/// Init
		/// </summary>
		void IPersistable.Init()
		{
		}

		/// <summary>
		/// Gets the name of the persistence.
		/// </summary>
		/// <value>The name of the persistence.</value>
		override public string PersistenceName
		{
			get { return "daily"; }
		}

		/// <summary>
		/// Number of daily objectives per day
		/// </summary>
		public int MaxNumberOfDailyObjectives
		{ get; private set; }

		/// <summary>
		/// The number of active objectives.
		/// </summary>
		/// <value>The number of active objectives.</value>
		public int NumberOfActiveObjectives
		{
			get { return activeDailyObjectives.Count; }
		}

		/// <summary>
		/// How many seconds until the quests reset
		/// </summary>
		/// <value>The time until reset.</value>
		public int ServerTimeUntilReset
		{
			get
			{
				int hour, minute;
				GetResetHourAndMinute(out hour, out minute);
				DateTime now = DateUtils.GetServerDateTime();
				return SecondsUntilDailyResets(now, hour, minute);
			}
		}

		/// <summary>
		/// Gets the active daily objectives.
		/// </summary>
		/// <value>The active daily objectives.</value>
		public IEnumerable<DailyObjectiveItem.Instance> ActiveDailyObjectives
		{
			get { return activeDailyObjectives; }
		}

		/// <summary>
		/// Gets the number of rewards to collect.
		/// </summary>
		/// <value>The number of rewards to collect.</value>
		public int NumberOfRewardsToCollect
		{
			// Null-guarded even though the field is initialised where it is declared.
			get { return uncollectedRewards == null ? 0 : uncollectedRewards.Count; }
		}

		/// <summary>
		/// Gets the number of completed objectives.
		/// </summary>
		/// <value>The number of completed objectives.</value>
		public int NumberOfCompletedObjectives
		{
			get
			{
				int completedObjectives = 0;
				if (activeDailyObjectives == null || activeDailyObjectives.Count == 0)
				{
					return completedObjectives;
				}

				for (int i = 0; i < activeDailyObjectives.Count; i++)
				{
					// Collected flips as soon as an objective completes and its reward is queued
					// in uncollectedRewards, not when the player claims it, so this counts
					// completed objectives.
					if (activeDailyObjectives[i].Collected)
					{
						completedObjectives++;
					}
				}

				return completedObjectives;
			}
		}

		/// <summary>
		/// Attach this instance.
		/// </summary>
		override public void Attach()
		{
			int gameLoadedCallbackId = 0;

			// The handler removes itself after the first GAME_START, so the reload fallback runs
			// at most once per attach.
			gameLoadedCallbackId = Service.Get<GameEvents>().AddEventHandler(GameEventType.GAME_START,
				(args) =>
				{
					// Covers the case where Load was never called, for example when no save exists
					// yet.
					if (!finishedLoading)
					{
						LoadingComplete();
					}

					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.GAME_START, gameLoadedCallbackId);
				}
			);
		}

		/// <summary>
		/// Gets the number of rewards.
		/// </summary>
		/// <returns>The number of rewards.</returns>
		/// <param name="number">Number.</param>
		/// <param name="rewards">Rewards.</param>
		public void GetNumberOfRewards(int number, out List<string> rewards)
		{
			// The number parameter is not used. The list holds queued rewards first, then the
			// rewards of objectives that are not yet complete.
			rewards = new List<string>();

			for (int i = 0; i < uncollectedRewards.Count; i++)
			{
				rewards.Add(uncollectedRewards[i]);
			}

			for (int i = 0; i < activeDailyObjectives.Count; i++)
			{
				if (!activeDailyObjectives[i].Collected)
				{
					rewards.Add(activeDailyObjectives[i].Reward);
				}
			}
		}

		/// <summary>
		/// Opens the daily screen.
		/// </summary>
		public void OpenDailyScreen()
		{
			ClearAllIndicators();

			BI sessionTracker = Service.Get<BI>();

			DailyChallengesScreen screen =  new DailyChallengesScreen();

			// Rewards are granted when the screen closes: queued rewards move into readyRewards,
			// the queue is emptied, and they are granted, logged and shown as doobers.
			// readyRewards is then cleared so the next close starts empty.
			screen.OnModalResult += (result, cookie) =>
			                                                {
				Princess.Game.Data.GameData gameData = Service.Get<Princess.Game.Data.GameData>();

                if (gameData == null)
                {
                    return;
                }
			    if ((uncollectedRewards != null) && (readyRewards != null))
			    {
			        foreach (string reward in uncollectedRewards)
			        {
			            readyRewards.Add(reward);
			        }
			        uncollectedRewards.Clear();
			        gameData.GiveRewards(readyRewards);

			        if (sessionTracker != null)
			        {
			            sessionTracker.SendInAppCurrencyActionMultiple(readyRewards, "daily_quest", 1, string.Empty, "daily_quest_reward");
			        }

                    ScreenManager screenManager = Service.Get<ScreenManager>();
			        if (screenManager != null)
			        {
			            Location location = Service.Get<Location>();
                        if (location != null && location.DailyChallengeEntity != null)
                        {
			                screenManager.CreateMultipleDoobers(location.DailyChallengeEntity.SceneObject, readyRewards, Vector3.zero);
			            }
			        }

			        readyRewards.Clear();
			    }
            };

            screen.Load();

			if (sessionTracker != null)
			{
				sessionTracker.SendNavigationAction("daily_quest_treasure_chest_click", "daily_quests_treasure_chest");
			}
		}

		/// <summary>
		/// Generates the daily objectives.
		/// </summary>
		public void GenerateDailyObjectives()
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return;
			}

			// Clearing first means a reroll discards unfinished objectives. Rewards already earned
			// stay in uncollectedRewards.
			activeDailyObjectives.Clear();

			List<DailyObjectiveItem> objectives = new List<DailyObjectiveItem>();
			gameData.GetItemsByType(objectives);

			SortAndSeparateObjectives(objectives);

			// Slot i asks for difficulty i, so with the default 4 slots it picks one objective of
			// difficulty 0, 1, 2 and 3, falling back to easier pools when one is empty.
			for (int i = 0; i < MaxNumberOfDailyObjectives; i++)
			{
				DailyObjectiveItem item = GetRandomObjectiveWithDifficulty(objectives, i);
				if (item == null)
				{
					continue;
				}

				DailyObjectiveItem.Instance instance = new DailyObjectiveItem.Instance(item);
				activeDailyObjectives.Add(instance);
				// The callback is registered on the instance just added, so a skipped (null) slot
				// does not affect which element it goes to.
				instance.activeObjective.RegisterUpdateCallback(ObjectiveCompleteCallback);
			}

			// Server time is stored so ShouldRerollObjectives compares times on the same clock.
			lastDailyGenerationDate = DateUtils.GetServerDateTime();

			BI sessionTracker = Service.Get<BI>();
			if (sessionTracker != null)
			{
				sessionTracker.SendQuestStartAction(DailyQuestKey, string.Empty, string.Empty, "daily_quest");
			}

			ShowNewObjectivesIndicator();
		}

		private void SortAndSeparateObjectives(List<DailyObjectiveItem> objectives)
		{
			// Sorting uses the items' own ordering. The loop below stops at the first item that
			// fails MeetRequirements, so every item after it is excluded even if it would qualify.
			objectives.Sort();

			availableObjectives = new List<DailyObjectiveItem>[MaxNumberOfDailyObjectives];
			for (int i = 0; i < MaxNumberOfDailyObjectives; i++)
			{
				availableObjectives[i] = new List<DailyObjectiveItem>();
			}

			for (int i = 0; i < objectives.Count; i++)
			{
				if (!objectives[i].MeetRequirements())
				{
					break;
				}

				int difficulty = objectives[i].Difficulty;
				// Difficulty is used directly as an index, so it must be between 0 and
				// MaxNumberOfDailyObjectives - 1, or this throws.
				availableObjectives[difficulty].Add(objectives[i]);
			}
		}

		/// <summary>
		/// Gets a random objective with a certain difficulty. It'll go down from the given diffiulty and look for an existing objective. Returns if none are found.
		/// </summary>
		/// <returns>The random objective with difficulty.</returns>
		/// <param name="objectives">Objectives.</param>
		/// <param name="difficulty">Difficulty.</param>
		public DailyObjectiveItem GetRandomObjectiveWithDifficulty(List<DailyObjectiveItem> objectives, int difficulty)
		{
			// Clamps requests above the highest pool to the hardest pool before searching
			// downward.
			if (difficulty >= availableObjectives.Length)
			{
				difficulty = availableObjectives.Length - 1;
			}

			while (difficulty >= 0)
			{
				if (availableObjectives[difficulty] == null || availableObjectives[difficulty].Count == 0)
				{
					difficulty--;
				}
				else
				{
					break;
				}
			}
				
			if (difficulty < 0)
			{
				Log.Warning("No more eligible dailies are found in any difficulty");
				return null;
			}

			// Range with int arguments excludes the maximum, so the index is always valid for the
			// chosen pool. The check below compares it with the full objective list instead.
			int randomIndex = UnityEngine.Random.Range(0, availableObjectives[difficulty].Count);
			if (randomIndex >= objectives.Count)
			{
				Log.Error("Random index is outside the range of available objectives! Index: {0}, Objectives Count: {1}", randomIndex, objectives.Count);
				return null;
			}

			DailyObjectiveItem item = availableObjectives[difficulty][randomIndex];
			// Removing the pick stops the same objective appearing twice in one generation.
			availableObjectives[difficulty].RemoveAt(randomIndex);
			return item;
		}

		private void ObjectiveCompleteCallback()
		{
			BI sessionTracker = Service.Get<BI>();
			for (int i = 0; i < activeDailyObjectives.Count; i++)
			{
				// Every completed but unflagged objective is handled in one pass, so each reward
				// is queued exactly once however often the callback fires.
				if (activeDailyObjectives[i].activeObjective.IsComplete && !activeDailyObjectives[i].Collected)
				{
					uncollectedRewards.Add(activeDailyObjectives[i].Reward);
					activeDailyObjectives[i].Collected = true;
					ShowObjectiveCompleteIndicator();

					if (sessionTracker != null)
					{
						sessionTracker.SendQuestProgressAction(DailyQuestKey, activeDailyObjectives[i].Uid, string.Empty, string.Empty, "daily_quest");
					}
				}
			}

			// The completion event fires on every callback once all slots are done, not just the
			// first time.
			if (NumberOfCompletedObjectives >= MaxNumberOfDailyObjectives && sessionTracker != null)
			{
				sessionTracker.SendQuestCompleteAction(DailyQuestKey, string.Empty, string.Empty, "daily_quest");
			}
		}

		private void LoadingComplete()
		{
			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				Log.Error("GameData is null when trying to load daily quests");
				return;
			}

			ConstantItem unlockItem;
			if (!gameData.TryGetItem("DAILY_OBJECTIVE_UNLOCK_REQUIREMENT", out unlockItem))
			{
				return;
			}

			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				Log.Error("PlayerData is null when trying to load daily quests");
				return;
			}

			// The unlock value is a requirement string checked against player data. Until it is
			// met, dailies are generated by the listener, not by the time check.
			if (playerData.Has(unlockItem.Value))
			{
				CheckServerTimeAndReroll();
			}
			else
			{
				RegisterUnlockRequirementListener(unlockItem.Value);
			}

			// Restores the completion indicator for rewards earned in an earlier session.
			if (uncollectedRewards.Count > 0)
			{
				ShowObjectiveCompleteIndicator();
			}

			finishedLoading = true;
		}

		private void CheckServerTimeAndReroll()
		{
			int hour, minute;
			GetResetHourAndMinute(out hour, out minute);
			DateTime now = DateUtils.GetServerDateTime();
			if (ShouldRerollObjectives(now, hour, minute))
			{
				GenerateDailyObjectives();

				// Video ad limits reset only when dailies actually reroll.
				AdManager adManager = Service.Get<AdManager>();
				if (adManager == null)
				{
					Log.Error("Missing ad manager when attempting to reset video ad limit");
					return;
				}

				adManager.ResetVideoAdLimits();
			}
		}

		private void GetResetHourAndMinute(out int hour, out int minute)
		{
			hour = 0;
			minute = 0;

			GameData gameData = Service.Get<GameData>();
			if (gameData == null)
			{
				return;
			}

			ConstantItem resetTimeItem;
			if (!gameData.TryGetItem("DAILY_OBJECTIVE_RESET_TIME", out resetTimeItem))
			{
				return;
			}

			// Expects "H:M", for example "13:30" gives hour 13 and minute 30. A value without a
			// colon falls back to 00:00. A non-numeric part makes int.Parse throw.
			string[] time = resetTimeItem.Value.Split(':');
			if (time.Length < 2)
			{
				Log.Error("Daily Objective Reset Time constant is not properly formatted: {0}", resetTimeItem.Value);
				return;
			}

			hour = int.Parse(time[0]);
			minute = int.Parse(time[1]);
		}

		/// <summary>
		/// Determines whether it should reroll objective at the specified currentDate resetHour resetMinute.
		/// </summary>
		/// <returns><c>true</c> if it should reroll objectives at the specified currentDate resetHour resetMinute; otherwise, <c>false</c>.</returns>
		/// <param name="currentDate">Current date.</param>
		/// <param name="resetHour">Reset hour.</param>
		/// <param name="resetMinute">Reset minute.</param>
		public bool ShouldRerollObjectives(DateTime currentDate, int resetHour, int resetMinute)
		{
			// The reset moment on the current day. For example, with the reset at 09:00 and now
			// 10:00, it is 09:00 today.
			DateTime nextResetDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, resetHour, resetMinute, 0);
			int nextResetTime = DateUtils.GetSecondsFromEpoch(nextResetDate);
			int lastGenerationTime = DateUtils.GetSecondsFromEpoch(lastDailyGenerationDate);
			int currentTime = DateUtils.GetSecondsFromEpoch(currentDate);

			// A default (never set) generation date gives a negative epoch value. Clamping it to 0
			// makes the more-than-a-day branch fire.
			lastGenerationTime = Math.Max(0, lastGenerationTime);

			// More than 86400 seconds since the last generation always rerolls, covering days when
			// the app was never opened at reset time.
			if (currentTime - lastGenerationTime > SecondsInADay)
			{
				return true;
			}

			// Otherwise reroll only if the last generation came before today's reset and now is at
			// or after it. For example, generated at 08:00, reset at 09:00, now 09:05 gives a
			// reroll.
			if (lastGenerationTime < nextResetTime)
			{
				return currentTime >= nextResetTime;
			}

			return false;
		}

		/// <summary>
		/// Seconds until the daily objectives reset.
		/// </summary>
		/// <returns>The seconds until the daily reset.</returns>
		/// <param name="currentDate">Current date.</param>
		/// <param name="resetHour">Reset hour.</param>
		/// <param name="resetMinute">Reset minute.</param>
		public int SecondsUntilDailyResets(DateTime currentDate, int resetHour, int resetMinute)
		{
			DateTime nextResetDate = new DateTime(currentDate.Year, currentDate.Month, currentDate.Day, resetHour, resetMinute, 0);
			int resetTime = DateUtils.GetSecondsFromEpoch(nextResetDate);
			int quantizeTime = DateUtils.GetSecondsFromEpoch(lastDailyGenerationDate);
			int currentTime = DateUtils.GetSecondsFromEpoch(currentDate);
			int counts = 0;

			// If generation already happened after today's reset, the next reset is tomorrow. For
			// example, generated at 10:00 with reset at 09:00 means the countdown is to 09:00 the
			// next day.
			if (quantizeTime > resetTime)
			{
				// Last generation of the quest was after time in which reset happens. Account for day rollover.
				resetTime += SecondsInADay;
			}

			counts = resetTime - currentTime;
			// Clamped at zero so an overdue reset shows 0, not a negative time.
			counts = Math.Max(0, counts);

			return counts;
		}

		/// <summary>
		/// Tracks the data until daily objectives can be rolled again
		/// </summary>
		/// <param name="requirement">String in the format of scalar:amount</param>
		private void RegisterUnlockRequirementListener(string requirement)
		{
			PlayerData playerData = Service.Get<PlayerData>();
			if (playerData == null)
			{
				return;
			}

			GameData.ScalarOperation operation;
			string key;
			int amount;
			// The requirement is parsed into a scalar key and a threshold amount. The operation is
			// not used.
			GameData.ParseReward(requirement, out amount, out key, out operation);

			playerData.RegisterScalarUpdate(key, (newValue, oldValue, updateUid, bindId) =>
				{
					// The listener unregisters itself after the first generation, so crossing the
					// threshold again does not reroll.
					if (Convert.ToInt32(newValue) >= amount)
					{
						GenerateDailyObjectives();
						playerData.UnregisterScalarUpdate(bindId);
					}
				}
			);
		}

		private Action AddIndicator(EntityIndicatorModule.IndicatorState indicatorState)
		{
			Location location = Service.Get<Location>();
			if (location == null || location.DailyChallengeEntity == null)
			{
				return null;
			}

			EntityIndicatorModule entityIndicator = location.DailyChallengeEntity.GetModule<EntityIndicatorModule>();
			if (entityIndicator == null)
			{
				return null;
			}

			return entityIndicator.AddIndicator(indicatorState);
		}

		/// <summary>
		/// Shows the new objectives indicator.
		/// </summary>
		private void ShowNewObjectivesIndicator()
		{
			// Only one indicator of each kind is added. The stored removal callback also marks
			// whether it is showing.
			if (newQuestIndicatorRemovalCallback == null)
			{
				// AddIndicator returns null when the entity or module is missing, so a later call
				// will try again.
				newQuestIndicatorRemovalCallback = AddIndicator(EntityIndicatorModule.IndicatorState.QuestNew);
			}
		}

		/// <summary>
		/// Shows the objective complete indicator.
		/// </summary>
		private void ShowObjectiveCompleteIndicator()
		{
			if (completedQuestIndicatorRemovalCallback == null)
			{
				completedQuestIndicatorRemovalCallback = AddIndicator(EntityIndicatorModule.IndicatorState.QuestComplete);
			}
		}

		/// <summary>
		/// Clears all indicators.
		/// </summary>
		private void ClearAllIndicators()
		{
			if (newQuestIndicatorRemovalCallback != null)
			{
				newQuestIndicatorRemovalCallback();
				newQuestIndicatorRemovalCallback = null;
			}

			if (completedQuestIndicatorRemovalCallback != null)
			{
				completedQuestIndicatorRemovalCallback();
				completedQuestIndicatorRemovalCallback = null;
			}
		}
	}
}
