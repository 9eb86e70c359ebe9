/*
 * Reports game analytics events by extending BI_ELVOFEN, and every override starts by calling the
 * matching base method. Most overrides do nothing more than that. Three overrides, for real-money
 * payments, in-game currency changes and the age gate, then also send events through the SDK held
 * by the SwrveWrapper service. Each of those events carries a payload built as a dictionary of
 * string keys and string values. Because the base call comes first, the base always sees the
 * arguments as received, before this class flips the payment sign or renames tutorial transaction
 * types. The player level comes from PlayerLevel() and game constants come from GameData, both
 * read at the moment each event is sent.
 */
using System.Collections.Generic;

using Princess.Game.Quests;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using UnityEngine;
using Princess.Utils;
using Princess.Plugin;
using Princess.Plugin.Swrve;

namespace Princess.Game.BILogging
{
	/// <summary>
	/// Most overrides are pass-throughs, so any change to the base behaviour changes them too; only
	/// SendPaymentAction, SendInAppCurrencyAction and SendAgeGateAction add events of their own.
	/// </summary>
	public class BI_SWRVE : BI_ELVOFEN
	{
		public BI_SWRVE ()
		{

		}

		public override void SendAppStart()
		{
			base.SendAppStart();
		}

		//Report errors from server
		public override void SendServerError(string command, int response)
		{
			base.SendServerError(command,response);
		}

		public override void SendTestImpression(string test, string variant, int control)
		{
			base.SendTestImpression(test, variant, control);
		}

		public override void SendTimingAction(string timingContext, string location, int elapsedTimeMs, string pathName, int result)
		{
			base.SendTimingAction(timingContext, location, elapsedTimeMs, pathName, result);
		}

		public override void SendPaymentAction(string receipt, string platformVerification, string currency, string locale, float amountPaid, string itemId, int itemCount, string type, string subtype, string context)
		{
			base.SendPaymentAction(receipt, platformVerification, currency, locale, amountPaid, itemId, itemCount, type, subtype, context);

			// This runs after the base call, so the base receives the original amount. The flip
			// turns 4.99 into -4.99 and -4.99 into 4.99, and the flipped value goes to both
			// IapGooglePlay and the cost field below.
			amountPaid *= -1f;

			Service.Get<SwrveWrapper>().SDK.IapGooglePlay(itemId, amountPaid, currency, receipt, platformVerification);

			// Every value is a string, so cost is formatted with float.ToString() under the
			// current culture. The store is fixed to google, and durability and subtype both carry
			// the subtype argument.
			Dictionary<string, string> purchaseJSON = new Dictionary<string, string>() {
				{"product_id",			itemId},
				{"cost",				amountPaid.ToString()},
				{"quantity",			itemCount.ToString()},
				{"local_currency",		currency},
				{"app_store",			"google"},
				{"durability",			subtype},
				{"level",				PlayerLevel().ToString()},
				{"context",				context},
				{"type",				type},
				{"subtype",				subtype},
			};

			// This is sent after the SDK's own IAP call, so one payment produces two events: the
			// built-in IAP event and IAP_custom.
			Service.Get<SwrveWrapper>().SDK.NamedEvent("IAP_custom", purchaseJSON);
		}

		public override void SendInAppCurrencyAction(string currencyUid, int amount, string itemUid, int itemCount, string context, string type, string subtype, int balance)
		{
			// The base receives the original type; the tutorial renaming below only affects the
			// events sent from this method.
			base.SendInAppCurrencyAction(currencyUid, amount, itemUid, itemCount, context, type, subtype, balance);

			PlayerData playerData = Service.Get<PlayerData>();
			// Before the tutorial is complete, the listed speedup and buyout types each collapse
			// into one tutorial type, so speedup_chest_unlock becomes speedup_tutorial. Any other
			// type is sent unchanged, as is every type once the tutorial is done or when
			// PlayerData is null.
			if(playerData != null && playerData.TutorialComplete() == false)
			{
				if(type == "speedup_building_collecting" ||
				   type == "speedup_building_construction" ||
				   type == "speedup_chest_unlock" ||
				   type == "speedup_chunk_unlock" ||
				   type == "speedup_moment_speedup")
				{
					type = "speedup_tutorial";
				}
				else if(type == "buyout_character_unlock" ||
				        type == "buyout_outfit_unlock" ||
				        type == "buyout_facade_unlock")
				{
					type = "buyout_tutorial";
				}
			}

			Dictionary<string, string> json;
			// A negative amount means currency was spent and is reported as a purchase with a
			// positive cost, so amount -50 gives cost 50. Zero and positive amounts are reported
			// as currency given, so a zero change still sends a currency_given_custom event.
			if(amount < 0)
			{
				Service.Get<SwrveWrapper>().SDK.Purchase(itemUid, currencyUid, -amount, itemCount);

				// This mirrors the SDK Purchase call and adds context fields; durability again
				// repeats subtype.
				Dictionary<string,string> purchaseJSON = new Dictionary<string,string>() {
					{"item",				itemUid},
					{"cost",				(-amount).ToString()},
					{"quantity",			itemCount.ToString()},
					{"currency",			currencyUid},
					{"durability",			subtype},
					{"level",				PlayerLevel().ToString()},
					{"context",				context},
					{"type",				type},
					{"subtype",				subtype},
				};

				Service.Get<SwrveWrapper>().SDK.NamedEvent("purchase_custom", purchaseJSON);
			}
			else
			{
				// The amount is passed as is, since in this branch it is already zero or positive.
				Service.Get<SwrveWrapper>().SDK.CurrencyGiven(currencyUid, amount);

				json = new Dictionary<string, string>() {
					{"given_currency",		currencyUid},
					{"given_amount",		amount.ToString()},
					{"level",				PlayerLevel().ToString()},
					{"context",				context},
					{"type",				type},
					{"subtype",				subtype},
				};

				Service.Get<SwrveWrapper>().SDK.NamedEvent("currency_given_custom", json);
			}
		}

		public override void SendPlayerInfo(int soft, int hard)
		{
			base.SendPlayerInfo(soft, hard);
		}

		public override void SendStepTimingAction(string timingContext, string location, int elapsedTimeMs, string pathName, int result)
		{
			base.SendStepTimingAction(timingContext, location, elapsedTimeMs, pathName, result);
		}

		public override void SendSkipMovieAction(string movieUid)
		{
			base.SendSkipMovieAction(movieUid);
		}

		public override void SendChunkUnlockAction(string chunkUid, string unoccupiedTiles)
		{
			base.SendChunkUnlockAction(chunkUid, unoccupiedTiles);
		}

		public override void SendChunkSpeedUpAction(string chunkUid, string unoccupiedTiles)
		{
			base.SendChunkSpeedUpAction(chunkUid, unoccupiedTiles);
		}

		public override void SendOutfitAvailableAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendOutfitAvailableAction(outfitUid, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendShowMeButtonAction(string actionToComplete, string itemNeeded, string solutionGuided, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendShowMeButtonAction(actionToComplete, itemNeeded, solutionGuided, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendReplayConversationAction(string conversationUid, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendReplayConversationAction(conversationUid, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendSettingAdjustmentAction(string settingAdjusted, string newValue)
		{
			base.SendSettingAdjustmentAction(settingAdjusted, newValue);
		}

		public override void SendInAppPurchasePageVisitAction(string buttonPressed)
		{
			base.SendInAppPurchasePageVisitAction(buttonPressed);
		}

		public override void SendHelpButtonAction(string type)
		{
			base.SendHelpButtonAction(type);
		}

		public override void SendNotEnoughResourcesAction(string actionAttempted, string currency, string amountNeeded)
		{
			base.SendNotEnoughResourcesAction(actionAttempted, currency, amountNeeded);
		}

		public override void SendTutorialGroupCompleteAction(string tutorialGroupUid, string contentGroup)
		{
			base.SendTutorialGroupCompleteAction(tutorialGroupUid, contentGroup);
		}

		public override void SendPlaceBuildingAction(string entityUid, string entityType, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendPlaceBuildingAction(entityUid, entityType, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendMoveBuildingAction(string entityUid, string entityType, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendMoveBuildingAction(entityUid, entityType, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendMomentStartAction(string taskUid, int estimatedTimeSeconds, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendMomentStartAction(taskUid, estimatedTimeSeconds, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendMomentSpeedUpAction(string taskUid, int estimatedTimeSeconds, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendMomentSpeedUpAction(taskUid, estimatedTimeSeconds, contentGroup, contentGroupUnlockLevel);
		}

		/// <summary>
		/// The location argument is ignored and the base always receives string.Empty, here and in
		/// the two quest overrides that follow.
		/// </summary>
		public override void SendQuestStartAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			base.SendQuestStartAction(questUid, contentGroup, contentGroupUnlockLevel, string.Empty);
		}

		public override void SendQuestProgressAction(string questUid, string objectiveUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			base.SendQuestProgressAction(questUid, objectiveUid, contentGroup, contentGroupUnlockLevel, string.Empty);
		}

		public override void SendQuestCompleteAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
		{
			base.SendQuestCompleteAction(questUid, contentGroup, contentGroupUnlockLevel, string.Empty);
		}

		public override void SendCharacterUnlockAction(string characterUid, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendCharacterUnlockAction(characterUid, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendContentGroupUnlockAction(string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendContentGroupUnlockAction(contentGroup, contentGroupUnlockLevel);
		}

		public override void SendPlayerLevelUpAction(int newLevel, int hardCurrencyBalance, int softCurrencyBalance)
		{
			base.SendPlayerLevelUpAction(newLevel, hardCurrencyBalance, softCurrencyBalance);
		}

		public override void SendOutfitAcquiredAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendOutfitAcquiredAction(outfitUid, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendOutfitChangedAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendOutfitChangedAction(outfitUid, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendCharacterLevelUpAction(string characterUid, int newLevel, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendCharacterLevelUpAction(characterUid, newLevel, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendEntitySpeedUpAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
		{
			base.SendEntitySpeedUpAction(entityUid, contentGroup, contentGroupUnlockLevel);
		}

		public override void SendSelectPurchaseAction(string itemPurchased, string purchasedFor, string currency, int amountPurchased)
		{
			base.SendSelectPurchaseAction(itemPurchased, purchasedFor, currency, amountPurchased);
		}

		public override void SendPerformanceStats(float frameTime, float assetMemory, string type)
		{
			base.SendPerformanceStats(frameTime, assetMemory, type);
		}

		public override void SendLoadGameAction(int step)
		{
			base.SendLoadGameAction(step);
		}

		public override void SendAgeGateAction(int age)
		{
			base.SendAgeGateAction(age);

			// This is the fallback threshold for when GameData has no PUSH_MIN_AGE constant; when
			// the constant exists, its IntValue replaces it.
			int minAge = 16;
			ConstantItem item = null;
			if(Service.Get<GameData>().TryGetItem<ConstantItem>("PUSH_MIN_AGE", out item))
			{
				minAge = item.IntValue;
			}

			// An age equal to the threshold passes: with the default of 16, age 16 gives pass and
			// age 15 gives no_pass.
			string result = (age >= minAge) ? "pass" : "no_pass";

			Dictionary<string, string> json = new Dictionary<string, string>() {
				{"result", result},
				{"age", age.ToString()}
			};

			// The event carries the raw age alongside the result, so both can be read from it.
			Service.Get<SwrveWrapper>().SDK.NamedEvent("age_gate", json);
		}

		public override void SendRetryConnectionAction(string type, string action)
		{
			base.SendRetryConnectionAction(type, action);
		}

		public override void SendRestartGameAction(string type)
		{
			base.SendRestartGameAction(type);
		}

		public override void SendLocalNotificationAction(string notificationMessage, string notificationType, string userAction)
		{
			base.SendLocalNotificationAction(notificationMessage, notificationType, userAction);
		}

		public override void SendReferralStoreImpression()
		{
			base.SendReferralStoreImpression();
		}

		public override void SendNavigationAction(string buttonPressed, string fromLocation, string toLocation)
		{
			base.SendNavigationAction(buttonPressed, fromLocation, toLocation);
		}

		/// <summary>
		/// Unlike the quest overrides, this one forwards the message argument unchanged.
		/// </summary>
		public override void SendPageViewAction(string location, string message = "")
		{
			base.SendPageViewAction(location, message);
		}

		/// <summary>
		/// The Unity LogType, title, log text and stack hash go to the base untouched, and no Swrve
		/// event is sent from here.
		/// </summary>
		public override void SendHockeyAppCrashAction(LogType logType, string logTitle, string logString, string logStackHash)
		{
			base.SendHockeyAppCrashAction(logType, logTitle, logString, logStackHash);
		}

		public override void SendMoPubAdAction(string notificationMessage, string placement, string notificationType)
		{
			base.SendMoPubAdAction(notificationMessage, placement, notificationType);
		}

		/// <summary>
		/// Returns the world event XP scalar as text. It returns an empty string when there is no
		/// GamePlayer, no WorldEventModule, or a scalar of zero or less. For example, a scalar of 2
		/// gives "2" and a scalar of 0 gives an empty string.
		/// </summary>
		private string GetEventXP()
		{
			int scalar = 0;
			GamePlayer gp = Service.Get<GamePlayer>();
			if(gp != null)
			{
				WorldEventModule wem = gp.GetModule<WorldEventModule>();
				if(wem != null)
				{
					scalar = wem.GetEventXPScalar();
				}
			}

			//Default to empty string when not exist.
			if(scalar <= 0)
			{
				return string.Empty;
			}

			return scalar.ToString();
		}

		/// <summary>
		/// Packs an item id and its count into a dictionary returned as object, with the count
		/// converted to a string; a count of 3 is stored under item_count as "3".
		/// </summary>
		private object ItemInfo(string itemUid, int itemCount)
		{
			Dictionary<string,object> d = new Dictionary<string, object>() {
				{"item_id",				itemUid},
				{"item_count",			itemCount.ToString()}
			};

			return d;
		}

	}
}
