/*
 * Records analytics events by formatting each one into a "BI: ..." line written through Log.Info.
 * Most events carry the player id, read from the ANDIHelper app data, and the player level, read
 * from the PlayerData scalar. The many game_action methods fill a shared template of context,
 * level, type and action fields, often with two or three values joined by "|". A timer map lets
 * callers time a span with StartTimer and EndTimer; when the player id is not yet known, the
 * timing report waits for the PLAYER_ID_SET game event. The HockeyApp register and unregister pair
 * hooks crash log writes into SendHockeyAppCrashAction, and the virtual send methods let a
 * subclass resolved through Service.Get<BI>() change how events go out.
 */
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Plugin.HockeyApp;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using System.Collections.Generic;
using UnityEngine;

namespace Princess.Game.BILogging
{
	/// <summary>
	/// Our BI Implementation.
	/// </summary>
	public class BI
	{
		/// <summary>
		/// Sentinel returned by PlayerId when the app data cannot be read; EndTimer compares
		/// against it to decide whether to report now or wait for the id.
		/// </summary>
		private const string NULL_PLAYER_ID = "NULL_PLAYER_ID";
		/// <summary>
		/// Maps a timer name to its start time in seconds from GameEvents.RealTimeSinceStartup.
		/// Nothing here removes entries, so a name can be ended more than once and restarting it
		/// overwrites the start time.
		/// </summary>
		private Dictionary<string, float> timers = new Dictionary<string, float>();

		/// <summary>
		/// Returns quietly when either the plugin manager service or the HockeyApp plugin is
		/// missing. Each call adds another subscription, so two calls without an unregister would
		/// log every crash twice.
		/// </summary>
		public void RegisterHockeyAppCrashListener()
		{
			Princess.Plugin.PluginManager pluginManager = Service.Get<Princess.Plugin.PluginManager>();
			if (pluginManager == null)
			{
				return;
			}

			HockeyAppPlugin p = pluginManager.GetPlugin<HockeyAppPlugin>();
			if (p == null)
			{
				return;
			}

			// The method group creates a delegate that compares equal to the one made in
			// UnRegisterHockeyAppCrashListener, which is what lets the -= there remove it.
			p.WriteLogToDiskCallback += SendHockeyAppCrashAction;
		}

		/// <summary>
		/// Mirrors the register path with the same early returns; removing a delegate that is not
		/// subscribed leaves the callback list unchanged.
		/// </summary>
		public void UnRegisterHockeyAppCrashListener()
		{
			Princess.Plugin.PluginManager pluginManager = Service.Get<Princess.Plugin.PluginManager>();
			if (pluginManager == null)
			{
				return;
			}

			HockeyAppPlugin p = pluginManager.GetPlugin<HockeyAppPlugin>();
			if (p == null)
			{
				return;
			}

			p.WriteLogToDiskCallback -= SendHockeyAppCrashAction;
		}

		public virtual void SendAppStart()
		{
			Log.Info("BI: app_start");
		}

		public virtual void SendServerError(string command, int response)
		{
			Log.Info("BI: server_error, player_id:{0}, command:{1}, response:{2}", PlayerId(), command, response);
		}

		public virtual void SendTestImpression(string test, string variant, int control)
		{
			Log.Info("BI: test_impression, player_id:{0}, test:{1}, variant:{2}, control:{3}", PlayerId(), test, variant, control);
		}

		/// <summary>
		/// etms is in milliseconds and is logged as seconds, e.g. 1500 becomes 1.5; r defaults to
		/// 1.
		/// </summary>
		public virtual void SendTimingAction(string c, string l, int etms, string pn, int r = 1)
		{
			float ets = (float)etms / 1000f;
			Log.Info("BI: timing, player_id:{0}, c:{1}, l:{2}, ets:{3}, pn:{4}, r:{5}", PlayerId(), c, l, ets, pn, r);
		}

		public virtual void SendPlayerInfo(int soft, int hard)
		{
			Log.Info("BI: player_info, player_id:{0}, soft:{1}, hard:{2}", PlayerId(), soft.ToString(), hard.ToString());
		}

		public virtual void SendPaymentAction(string receipt, string platformVerification, string currency, string locale, float amountPaid, string itemId, int itemCount, string type, string subtype, string context)
		{
			Log.Info("BI: payment_action, player_id:{0}, currency:{1}, locale:{2}, amountPaid:{3}, itemId:{4}, itemCount:{5}, type:{6}, subtype:{7}, context:{8}",
				PlayerId(), currency, locale, amountPaid, itemId, itemCount, type, subtype, context);
		}

		/// <summary>
		/// Each reward string is split by GameData.ParseReward into an amount, a uid and an
		/// operation, and at most one currency event is sent per string. For example, with
		/// negateAmounts set, a parsed SET of 50 soft is logged as -50. The send goes through the
		/// BI instance registered with Service rather than this, so an overriding subclass receives
		/// it.
		/// </summary>
		public void SendInAppCurrencyActionMultiple(IEnumerable<string> rewardList, string itemUid, int itemCount, string context, string type, string subtype = "consumable", bool negateAmounts = false)
		{
			foreach(string reward in rewardList)
			{
				int amount;
				string uid;
				GameData.ScalarOperation op;
				GameData.ParseReward(reward, out amount, out uid, out op);
				// Any failed check skips the reward silently. Because && short-circuits, the
				// GameData table lookup in RewardIsResourceOrCurrency runs only after the cheaper
				// uid, operation and nonzero-amount checks pass.
				if (InAppCurrencyEnabled(uid) && op == GameData.ScalarOperation.SET && amount != 0 && RewardIsResourceOrCurrency(uid))
				{
					// The balance is whatever PlayerData holds at the moment of the call, so
					// whether it already includes this reward depends on when the caller invokes
					// this method.
					int balance = Service.Get<Player.PlayerData>().GetScalar(uid);
					BI bi = Service.Get<BI>();
					bi.SendInAppCurrencyAction(uid, negateAmounts ? -amount : amount, itemUid, itemCount, context, type, subtype, balance);
				}
			}
		}

		/// <summary>
		/// Only the exact, case-sensitive uid "xp" is excluded; every other uid counts as enabled.
		/// </summary>
		public bool InAppCurrencyEnabled(string uid)
		{
			if(uid == "xp") return false;
			return true;
		}

		/// <summary>
		/// "soft" and "hard" pass without a lookup; any other uid must be a key in the ResourceItem
		/// table.
		/// </summary>
		private bool RewardIsResourceOrCurrency(string uid)
		{
			if (uid == "soft" || uid == "hard") return true;
			return Service.Get<GameData>().TableContains<Game.Data.Items.ResourceItem>(uid);
		}

		public virtual void SendInAppCurrencyAction(string currencyUid, int amount, string itemUid, int itemCount, string context, string type, string subtype, int balance)
		{
			Log.Info("BI: in_app_currency_action, player_id:{0}, currencyUid:{1}, amount:{2}, itemUid:{3}, itemCount:{4}, context:{5}, type:{6}, subtype:{7}, balance:{8}", PlayerId(), currencyUid, amount, itemUid, itemCount, context, type, subtype, balance);
		}

		/// <summary>
		/// Same milliseconds-to-seconds conversion as SendTimingAction, but r must be passed
		/// explicitly.
		/// </summary>
		public virtual void SendStepTimingAction(string c, string l, int etms, string pn, int r)
		{
			float ets = (float)etms / 1000f;
			Log.Info("BI: step_timing, player_id:{0}, c:{1}, l:{2}, ets:{3}, pn:{4}, r:{5}", PlayerId(), c, l, ets, pn, r);
		}

		/// <summary>
		/// Starting a running timer again resets its start time to now rather than keeping the
		/// first one.
		/// </summary>
		public void StartTimer(string timerName)
		{
			if (!timers.ContainsKey(timerName))
			{
				timers.Add(timerName, 0);
			}
			timers[timerName] = Service.Get<Events.GameEvents>().RealTimeSinceStartup;
		}

		/// <summary>
		/// A missing timer only logs a warning; existingTime then keeps its default of 0, so the
		/// elapsed time is measured from startup. isStepTiming selects the step_timing report over
		/// the plain timing report.
		/// </summary>
		public void EndTimer(string timerName, string context, string location, bool isStepTiming = false)
		{
			float existingTime;
			if (!timers.TryGetValue(timerName, out existingTime))
			{
				Log.Warning("EndTimer: timer {0} does not exist!", timerName);
			}

			float currentTime = Service.Get<Events.GameEvents>().RealTimeSinceStartup;

			// Elapsed seconds are turned into whole milliseconds by flooring, e.g. start 10.0 and
			// now 12.5 give 2500 ms.
			int ms = (int)System.Math.Floor((currentTime - existingTime) * 1000f);

			// ms is computed before the wait, so a late player id does not lengthen the reported
			// duration.
			if (PlayerId() == NULL_PLAYER_ID)
			{
				// We startup our BI System before we even register it. We need to wait until it's registered. Nomnom.
				int loadGameDataReadyEventId = 0;
				// The id is declared before the lambda, which captures the variable itself. By the
				// time the handler runs it holds the id returned here, so the handler can remove
				// itself after its first run. Each deferred EndTimer adds its own handler.
				loadGameDataReadyEventId = Service.Get<GameEvents>().AddEventHandler(GameEventType.PLAYER_ID_SET, (args) =>
				{
					FinishEndTimer(timerName, context, location, ms, isStepTiming);
					Service.Get<GameEvents>().RemoveEventHandler(GameEventType.PLAYER_ID_SET, loadGameDataReadyEventId);
				});
			}
			else
			{
				FinishEndTimer(timerName, context, location, ms, isStepTiming);
			}
		}

		/// <summary>
		/// Maps the timer name to c, location to l and context to pn, with r fixed at 1. The
		/// argument order differs from the parameter order, so keep the two mappings matched.
		/// </summary>
		private void FinishEndTimer(string timerName, string context, string location, int elapsedTime, bool isStepTiming)
		{
			if (isStepTiming)
			{
				SendStepTimingAction(timerName, location, elapsedTime, context, 1);
			}
			else
			{
				SendTimingAction(timerName, location, elapsedTime, context, 1);
			}
		}

		public virtual void SendSkipMovieAction(string movieUid)
		{
			// The skip_movie context puts the movie uid in the type field and leaves the action
			// field empty.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}", PlayerId(), "skip_movie", PlayerLevel(), movieUid, string.Empty);
		}

		public virtual void SendChunkUnlockAction(string chunkUid, string unoccupiedTiles)
		{
			// The type field joins the chunk uid and its unoccupied tiles string, e.g. "c1|tiles".
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}", PlayerId(), "chunk_unlock", PlayerLevel(), string.Format("{0}|{1}", chunkUid, unoccupiedTiles),
			string.Empty);
		}

		public virtual void SendChunkSpeedUpAction(string chunkUid, string unoccupiedTiles)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}", PlayerId(), "chunk_speedup", PlayerLevel(), string.Format("{0}|{1}", chunkUid, unoccupiedTiles),
			string.Empty);
		}

		public virtual void SendOutfitAvailableAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "outfit_available", PlayerLevel(), outfitUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendFacadeAvailableAction(string facadeUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "facade_available", PlayerLevel(), facadeUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendShowMeButtonAction(string actionToComplete, string itemNeeded, string solutionGuided, string contentGroup, string contentGroupUnlockLevel)
		{
			// The type field joins three values, while the action field carries the usual
			// contentGroup|unlockLevel pair.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "show_me_button", PlayerLevel(), string.Format("{0}|{1}|{2}", actionToComplete, itemNeeded, solutionGuided), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendReplayConversationAction(string conversationUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "replay_conversation", PlayerLevel(), conversationUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendSettingAdjustmentAction(string settingAdjusted, string newValue)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "setting_adjustment", PlayerLevel(), settingAdjusted, newValue
			);
		}

		public virtual void SendInAppPurchasePageVisitAction(string buttonPressed)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "in_app_purchase_page_visit", PlayerLevel(), buttonPressed, string.Empty
			);
		}

		public virtual void SendHelpButtonAction(string type)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "help_button", PlayerLevel(), type, string.Empty
			);
		}

		public virtual void SendNotEnoughResourcesAction(string actionAttempted, string currency, string amountNeeded)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "not_enough_resources", PlayerLevel(), actionAttempted, string.Format("{0}|{1}", currency, amountNeeded)
			);
		}

		public virtual void SendTutorialGroupCompleteAction(string tutorialGroupUid, string contentGroup)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "Tutorial", PlayerLevel(), tutorialGroupUid, contentGroup
			);
		}

		public virtual void SendPlaceBuildingAction(string entityUid, string entityType, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "place_building", PlayerLevel(), string.Format("{0}|{1}", entityUid, entityType), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendMoveBuildingAction(string entityUid, string entityType, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "move_building", PlayerLevel(), string.Format("{0}|{1}", entityUid, entityType), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendMomentStartAction(string taskUid, int estimatedTimeSeconds, string contentGroup, string contentGroupUnlockLevel)
		{
			// The estimated seconds are joined after the task uid in the type field, e.g.
			// "t7|300".
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "moment_start", PlayerLevel(), string.Format("{0}|{1}", taskUid, estimatedTimeSeconds.ToString()), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}
		public virtual void SendMomentSpeedUpAction(string taskUid, int estimatedTimeSeconds, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "moment_speedup", PlayerLevel(), string.Format("{0}|{1}", taskUid, estimatedTimeSeconds.ToString()), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendQuestStartAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "quest_start", PlayerLevel(), questUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendQuestProgressAction(string questUid, string objectiveUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			// GetEventXP returns an empty string when there is no positive event XP, so the type
			// reads "q1|" instead of "q1|120".
			string eventXP = GetEventXP();
			// The objective uid goes into a sixth field, message, that the shorter game_action
			// template lacks.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}, message:{5}",
				PlayerId(), "quest_progress", PlayerLevel(), string.Format("{0}|{1}", questUid, eventXP), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel), objectiveUid
			);
		}

		public virtual void SendQuestCompleteAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			string eventXP = GetEventXP();
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "quest_complete", PlayerLevel(), string.Format("{0}|{1}", questUid, eventXP), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendCharacterUnlockAction(string characterUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "character_unlock", PlayerLevel(), characterUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		/// <summary>
		/// The content group appears both alone in the type field and inside the
		/// contentGroup|unlockLevel pair in the action field.
		/// </summary>
		public virtual void SendContentGroupUnlockAction(string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "ip_unlock", PlayerLevel(), contentGroup, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendPlayerLevelUpAction(int newLevel, int hardCurrencyBalance, int softCurrencyBalance)
		{
			// The level field holds the level read from PlayerData at call time and the type field
			// holds newLevel. The action field is hard currency first, then soft.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "player_level_up", PlayerLevel(), newLevel, string.Format("{0}|{1}", hardCurrencyBalance, softCurrencyBalance)
			);
		}

		public virtual void SendOutfitAcquiredAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "outfit_acquired", PlayerLevel(), outfitUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendOutfitChangedAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "outfit_change", PlayerLevel(), outfitUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendFacadeAcquiredAction(string facadeUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "facade_acquired", PlayerLevel(), facadeUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendFacadeChangedAction(string facadeUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "facade_change", PlayerLevel(), facadeUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendCharacterLevelUpAction(string characterUid, int newLevel, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "character_level_up", PlayerLevel(), string.Format("{0}|{1}", characterUid, newLevel.ToString()), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendEntitySpeedUpAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "entity_speedup", PlayerLevel(), entityUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendSelectPurchaseAction(string itemPurchased, string purchasedFor, string currency, int amountPurchased)
		{
			// This template lists action before type. Action holds currency|amount and type holds
			// item|purchasedFor, so reading the fields by position gives the opposite order to
			// most game_action lines.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}",
				PlayerId(), "select_purchase", PlayerLevel(), string.Format("{0}|{1}", currency, amountPurchased), string.Format("{0}|{1}", itemPurchased, purchasedFor)
			);
		}
		public virtual void SendPerformanceStats(float frameTime, float assetMemory, string type)
		{
			// The 0.0 format keeps one decimal place, e.g. a frame time of 16.666 is written as
			// 16.7.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}",
				PlayerId(), "performance_stats", PlayerLevel(), string.Format("{0:0.0}|{1:0.0}", frameTime, assetMemory), type
			);
		}

		public virtual void SendLoadGameAction(int step)
		{
			// The load step number goes in the type field and the action field is left empty.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}",
				PlayerId(), "load_game", PlayerLevel(), string.Empty, step
			);
		}

		public virtual void SendEventStartAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "event_start", PlayerLevel(), questUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendEventProgressAction(string questUid, string objectiveUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			// Uses the same event XP suffix and message field as SendQuestProgressAction, under
			// the event_progress context.
			string eventXP = GetEventXP();
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}, message:{5}",
				PlayerId(), "event_progress", PlayerLevel(), string.Format("{0}|{1}", questUid, eventXP), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel), objectiveUid
			);
		}

		public virtual void SendEventCompleteAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			string eventXP = GetEventXP();
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "event_complete", PlayerLevel(), string.Format("{0}|{1}", questUid, eventXP), string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		// this stuff is event specific... but should probably be generalized.
		public virtual void SendSpawnEventClearableAction(string entityUid, string contentGroup, string contentGroupUnlockLevel, string count)
		{
			// The count string is carried in the message field.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}, message:{5}",
				PlayerId(), "spawn_event_clearable", PlayerLevel(), entityUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel), count
			);
		}

		public virtual void SendTapEventClearableAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
				PlayerId(), "tap_event_clearable", PlayerLevel(), entityUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			);
		}

		public virtual void SendAgeGateAction(int age)
		{
			// 16 is the fallback threshold, used only when the PUSH_MIN_AGE constant item cannot
			// be found in GameData.
			int passAge = 16;
			Game.Data.Items.ConstantItem item;
			if (Service.Get<GameData>().TryGetItem("PUSH_MIN_AGE", out item))
			{
				passAge = item.IntValue;
			}
			// The threshold itself passes: with the fallback of 16, an age of 16 gives "pass" and
			// 15 gives "no_pass".
			string passType = age >= passAge ? "pass" : "no_pass";

			// The pass result goes in the action field and the age as text in the type field.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}",
				PlayerId(), "age_gate", PlayerLevel(), passType, age.ToString()
			);
		}

		public virtual void SendRetryConnectionAction(string type, string action)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}",
				PlayerId(), "retry_button", PlayerLevel(), action, type
			);
		}

		public virtual void SendRestartGameAction(string type)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}",
				PlayerId(), "restart_button", PlayerLevel(), string.Empty, type
			);
		}

		// not game action
		// this function exists for reporting on the effectiveness of local notifications vs. apns
		public virtual void SendLocalNotificationAction(string notificationMessage, string notificationType, string userAction)
		{
			// Fills the ad_action template: the message is the creative, "local_notification" the
			// placement, the notification type the offer and the user action the type.
			Log.Info("BI: ad_action, player_id:{0}, creative:{1}, placement:{2}, offer:{3}, type:{4}",
				PlayerId(), notificationMessage, "local_notification", notificationType, userAction
				);
		}

		// not game action
		public virtual void SendReferralStoreImpression()
		{
			Log.Info("BI: ad_action, player_id:{0}, referral store impression", PlayerId());
		}

		// not game action
		public virtual void SendNavigationAction(string buttonPressed, string fromLocation, string toLocation = "")
		{
			// Navigation and page view lines carry no player id or level, so neither PlayerId nor
			// the PlayerData service is touched.
			Log.Info("BI: navigation_action, button_pressed:{0}, from_location:{1}, to_location:{2}", buttonPressed, fromLocation, toLocation);
		}

		// not game action
		public virtual void SendPageViewAction(string location, string message = "")
		{
			Log.Info("BI: page_view, location:{0}, message:{1}", location, message);
		}

		// HockeyApp message
		public virtual void SendHockeyAppCrashAction(LogType logType, string logTitle, string logString, string logStackHash)
		{
			// The parameter list matches the HockeyApp WriteLogToDiskCallback it is subscribed to.
			// The log title becomes the action and the LogType name, e.g. "Exception", becomes the
			// type.
			Log.Info("BI: hockey_app_crash, player_id:{0}, context:{1}, level:{2}, action:{3}, type:{4}, log_string: {5}, log_stack_hash: {6}",
				PlayerId(), "client_error", PlayerLevel(), logTitle, logType.ToString(), logString, logStackHash);
		}

		// not game action
		public virtual void SendMoPubAdAction(string notificationMessage, string placement, string notificationType)
		{
			// Unlike the local notification line, this ad_action line has no offer field.
			Log.Info("BI: ad_action, player_id:{0}, creative:{1}, placement:{2}, type:{3}",
				PlayerId(), notificationMessage, placement, notificationType);
		}

		// not game action
		public virtual void SendFailedReceipt(string itemUid, uint result)
		{
			// result is logged as the raw unsigned number.
			Log.Info("BI: failed_receipt, player_id:{0}, itemUid:{1}, result:{2}", PlayerId(), itemUid, result);
		}

		public virtual void SendStoreEntityAction(string entityUid, string contentGroup, string contentGroupUnlockLevel, string storageCount)
		{
			// The storage count goes in the message field; SendUnStoreEntityAction below uses the
			// same layout under unstore_entity.
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}, message:{5}",
			         PlayerId(), "store_entity", PlayerLevel(), entityUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel), storageCount
			         );
		}

		public virtual void SendUnStoreEntityAction(string entityUid, string contentGroup, string contentGroupUnlockLevel, string storageCount)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}, message:{5}",
			         PlayerId(), "unstore_entity", PlayerLevel(), entityUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel), storageCount
			         );
		}

		public virtual void SendCannotStoreEntityAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
		{
			Log.Info("BI: game_action, player_id:{0}, context:{1}, level:{2}, type:{3}, action:{4}",
			         PlayerId(), "cannot_store_entity", PlayerLevel(), entityUid, string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel)
			         );
		}

		/// <summary>
		/// Builds a new ANDIAppData on every call and lets GetAppData fill it, so each logged event
		/// reads the current id. A false result yields NULL_PLAYER_ID instead of a partly filled
		/// value.
		/// </summary>
		protected string PlayerId()
		{
			Princess.Game.Server.Utils.ANDIHelper.ANDIAppData appData = new Princess.Game.Server.Utils.ANDIHelper.ANDIAppData();
			bool didGetAppData = Princess.Game.Server.Utils.ANDIHelper.GetAppData(appData);
			if(!didGetAppData)
			{
				return NULL_PLAYER_ID;
			}

			return appData.PlayerId;
		}

		protected int PlayerLevel()
		{
			// Returns 0 when no PlayerData service is available, so events logged before player
			// data exists report level 0.
			Player.PlayerData playerData = Service.Get<Player.PlayerData>();
			if (playerData != null)
			{
				return playerData.GetScalar("level");
			}
			return 0;
		}
		
		/// <summary>
		/// Yields the event XP as a decimal string, or an empty string when the GamePlayer service
		/// or its WorldEventModule is missing.
		/// </summary>
		private string GetEventXP()
		{
			int eventXP = 0;
			Player.GamePlayer player = Service.Get<Player.GamePlayer>();
			if (player != null)
			{
				Game.Player.Module.WorldEventModule eventModule = player.GetModule<Game.Player.Module.WorldEventModule>();
				if (eventModule != null)
				{
					eventXP = eventModule.GetEventXPScalar();
				}				
			}
			// Zero and negative XP both become an empty string, so callers can append the result
			// after "|" without getting a "0".
			if (eventXP <= 0) return "";
			return eventXP.ToString();
		}
	}
}
