/*
 * Translates the game's business-intelligence calls into ELVOFENAnalytics SDK events by overriding
 * each BI send method, letting the base class run first and then building a string-keyed
 * dictionary for the SDK. Most gameplay events go through LogGameAction with a shared
 * context/type/action shape, where several values are packed into one field as pipe-joined
 * strings. Timing, payment, currency, player info, ads, navigation and page views go through
 * LogAnalyticsEventWithContext under a fixed event name with their own keys instead. Two private
 * helpers supply shared pieces: a nested item dictionary and the event XP scalar read from the
 * player's world event module.
 */
using System;
using System.Collections.Generic;


using Princess.Utils.Diagnostics;
using Princess.Game.Data.Items;
using Princess.Utils;
using Cytera.ELVOFENAnalytics;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using UnityEngine;
using Log = Princess.Utils.Diagnostics.Log;

namespace Princess.Game.BILogging
{
    /// <summary>
    /// Forwards each event to ELVOFENAnalytics after the base BI handling has run. Every payload starts
    /// with the player id. Most game actions also add the level and use the context/type/action
    /// fields.
    /// </summary>
    public class BI_ELVOFEN : BI
    {

        /// <summary>
        /// App start uses the SDK's dedicated call with no payload, so unlike every other override
        /// here no player id or level is attached.
        /// </summary>
        public override void SendAppStart()
        {
            // Each override calls its base first; if the base throws, nothing reaches the SDK, and
            // if payload building below throws, the base handling has already happened.
            base.SendAppStart();

            ELVOFENAnalytics.SharedAnalytics.LogAppStart();
        }

        /// <summary>
        /// Server errors reuse the game-action shape: the fixed context "server_error", the command
        /// name as type and the numeric response as a string, so a response of 500 is sent as
        /// "500". No level is included.
        /// </summary>
        public override void SendServerError(string command, int response)
        {
            base.SendServerError(command, response);

            // The response code is stringified here, unlike the test impression control value,
            // which stays a boxed int.
            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "server_error"},
               {"type", command},
               {"action", response.ToString() }
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Sent as a named "test_impression" event rather than a game action, so its keys are test,
        /// variant and control instead of context/type/action.
        /// </summary>
        public override void SendTestImpression(string test, string variant, int control)
        {
            base.SendTestImpression(test, variant, control);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"test", test},
               {"variant", variant},
               {"control", control},
            };

            // The integer control value is boxed unchanged into the payload.
            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("test_impression", di);
        }

        /// <summary>
        /// Reports a measured duration as a "timing" event; the result code is passed through as an
        /// int.
        /// </summary>
        public override void SendTimingAction(string timingContext, string location, int elapsedTimeMs, string pathName, int result)
        {
            base.SendTimingAction(timingContext, location, elapsedTimeMs, pathName, result);

            // The cast to float happens before the division, so 1500 ms gives 1.5 rather than the
            // truncated 1 that integer division would give.
            var elapsedTimeS = (float) elapsedTimeMs / 1000.0f;//converting to seconds
            // Elapsed time is sent as a four-decimal string, so 1234 ms becomes "1.2340";
            // string.Format uses the current culture, so the decimal separator follows the device
            // locale.
            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", timingContext},
               {"location", location},
               {"elapsed_time", string.Format("{0:0.0000}",  elapsedTimeS) },
               {"path_name", pathName },
               {"result", result },
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("timing", di);
        }

        /// <summary>
        /// Builds a "payment_action" event; the receipt and platform verification strings are
        /// handed only to the base handler and are not placed in the payload.
        /// </summary>
        public override void SendPaymentAction(string receipt, string platformVerification, string currency, string locale,
        float amountPaid, string itemId, int itemCount, string type, string subtype, string context)
        {
            base.SendPaymentAction(receipt, platformVerification, currency, locale,
                                   amountPaid, itemId, itemCount, type, subtype, context);

            // The float is widened to double before boxing so the payload holds a double; widening
            // keeps float precision, so 0.99f arrives as about 0.9900000095367432.
            double amountPaidD = amountPaid;

            // The item entry is a nested dictionary from ItemInfo, so this payload is two levels
            // deep; level is read at send time from PlayerLevel.
            var payload = new Dictionary<string, object>()
            {
               {"player_id",  PlayerId()},
               {"currency", currency},
               {"locale", locale},
               {"amount_paid", amountPaidD},
               {"item", ItemInfo(itemId, itemCount) },
               {"type", type},
               {"subtype", subtype},
               {"level", PlayerLevel() },
               {"context", context }
            };

            // Only this override guards its SDK call: an exception from the send is caught, its
            // message is written to the error log, and the method returns normally.
            try
            {
                ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("payment_action", payload);
            }
            catch (Exception e)
            {
                Log.Error("ELVOFENAnalytics.SharedAnalytics.LogMoneyAction FAILED with exception: " + e.Message);
            }

        }

        /// <summary>
        /// Logs a soft or hard currency spend or gain as "in_app_currency_action", after possibly
        /// folding tutorial-time speedups and buyouts into single types.
        /// </summary>
        public override void SendInAppCurrencyAction(string currencyUid, int amount, string itemUid, int itemCount,
        string context, string type, string subtype, int balance)
        {
            base.SendInAppCurrencyAction(currencyUid, amount, itemUid, itemCount, context, type, subtype, balance);

            // The null check lets the event still be sent with its original type when no
            // PlayerData service is available.
            PlayerData player = Service.Get<PlayerData>();
            // Remapping happens only while the tutorial is incomplete; after completion every type
            // passes through unchanged.
            if(player != null && !player.TutorialComplete())
            {
                // Any of these five speedup types is renamed, so "speedup_chest_unlock" during the
                // tutorial is reported as "speedup_tutorial".
                if(type == "speedup_building_collecting" ||
                   type == "speedup_building_construction" ||
                   type == "speedup_chest_unlock" ||
                   type == "speedup_chunk_unlock" ||
                   type == "speedup_moment_speedup")
                {
                    // Only the local copy of type is changed; the base handler above already
                    // received the original value.
                    type = "speedup_tutorial";
                }
                else if(type == "buyout_character_unlock" ||
                        type == "buyout_outfit_unlock" ||
                        type == "buyout_facade_unlock")
                {
                    // The three unlock buyouts collapse the same way, so "buyout_outfit_unlock"
                    // becomes "buyout_tutorial"; any other type, such as a purchase, is left as
                    // is.
                    type = "buyout_tutorial";
                }
            }

            // Amount and balance stay boxed ints, while the item count inside the nested item
            // dictionary is a string.
            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"currency", currencyUid},
               {"amount", amount},
               {"item", ItemInfo(itemUid,itemCount) },
               {"context", context},
               {"type", type},
               {"subtype", subtype},
               {"level", PlayerLevel() },
               {"balance", balance }
           };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("in_app_currency_action", di);

        }

        /// <summary>
        /// Sends a "player_info" snapshot with the current soft and hard currency amounts.
        /// </summary>
        public override void SendPlayerInfo(int soft, int hard)
        {
            base.SendPlayerInfo(soft, hard);

            // Each currency is wrapped in its own single-entry dictionary with the amount as a
            // string, so soft = 250 is sent as {"soft_currency": "250"} nested under the same key.
            var soft_dict = new Dictionary<string, object>
            {
              {"soft_currency",  soft.ToString()},
            };

            var hard_dict = new Dictionary<string, object>
            {
              {"hard_currency",  hard.ToString()},
            };

            // The player id is sent twice, under player_id and user_id, and user_id_domain is
            // always the empty string.
            var di = new Dictionary<string, object>
            {
            {"player_id",  PlayerId()},
            {"user_id",  PlayerId()},
            {"user_id_domain", string.Empty },
            {"level",  PlayerLevel()},
            {"soft_currency", soft_dict },
            {"hard_currency", hard_dict}
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("player_info", di);
        }

        /// <summary>
        /// Same payload and seconds conversion as SendTimingAction, but logged under the event name
        /// "step_timing".
        /// </summary>
        public override void SendStepTimingAction(string timingContext, string location, int elapsedTimeMs, string pathName, int result)
        {
            base.SendStepTimingAction(timingContext, location, elapsedTimeMs, pathName, result);

            // Float cast before dividing keeps the fraction: 250 ms becomes 0.25 s and is
            // formatted as "0.2500".
            var elapsedTimeS = (float) elapsedTimeMs / 1000.0f;//converting to seconds
            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", timingContext},
               {"location", location},
               {"elapsed_time", string.Format("{0:0.0000}",  elapsedTimeS) },
               {"path_name", pathName },
               {"result", result },
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("step_timing", di);

        }

        /// <summary>
        /// The skipped movie id is the type and action is left empty.
        /// </summary>
        public override void SendSkipMovieAction(string movieUid)
        {
            base.SendSkipMovieAction(movieUid);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "skip_movie"},
               {"level",  PlayerLevel()},
               {"type", movieUid },
               {"action", string.Empty}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);

        } 

        /// <summary>
        /// Chunk unlocks record the chunk id and its unoccupied tile string together in the type
        /// field.
        /// </summary>
        public override void SendChunkUnlockAction(string chunkUid, string unoccupiedTiles)
        {
            base.SendChunkUnlockAction(chunkUid, unoccupiedTiles);
                       
            // Pipe-joined: chunk "c1" with tiles "4" gives "c1|4"; string.Format renders a null
            // argument as empty, giving "c1|".
            var type = string.Format("{0}|{1}", chunkUid, unoccupiedTiles);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "chunk_unlock"},
               {"level",  PlayerLevel()},
               {"type", type},
               {"action", string.Empty}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }
        
        /// <summary>
        /// Identical in shape to the chunk unlock event; only the context string "chunk_speedup"
        /// differs.
        /// </summary>
        public override void SendChunkSpeedUpAction(string chunkUid, string unoccupiedTiles)
        {
            base.SendChunkSpeedUpAction(chunkUid, unoccupiedTiles);
            
            var type = string.Format("{0}|{1}", chunkUid, unoccupiedTiles);
            
            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "chunk_speedup"},
               {"level",  PlayerLevel()},
               {"type", type},
               {"action", string.Empty}
            };
            
            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Reports an outfit becoming available, with the outfit id as type and the content group
        /// pair as action.
        /// </summary>
        public override void SendOutfitAvailableAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendOutfitAvailableAction(outfitUid, contentGroup, contentGroupUnlockLevel);

            // Content group and its unlock level are joined as "group|level", so group "g2" at
            // level "5" gives "g2|5"; this same pairing is reused by most gameplay events below.
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "outfit_available"},
               {"level",  PlayerLevel()},
               {"type", outfitUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same as the outfit version with a facade id and the context "facade_available".
        /// </summary>
        public override void SendFacadeAvailableAction(string facadeUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendFacadeAvailableAction(facadeUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "facade_available"},
               {"level",  PlayerLevel()},
               {"type", facadeUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Packs three values into type and the content group pair into action.
        /// </summary>
        public override void SendShowMeButtonAction(string actionToComplete, string itemNeeded, string solutionGuided, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendShowMeButtonAction(actionToComplete, itemNeeded, solutionGuided, contentGroup, contentGroupUnlockLevel);

            // Three-part pipe string: action, needed item and guided solution, e.g.
            // "build|wood|yes".
            var type = string.Format("{0}|{1}|{2}", actionToComplete, itemNeeded, solutionGuided);
            var content_group = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "show_me_button"},
               {"level",  PlayerLevel()},
               {"type", type},
               {"action", content_group}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// A replayed conversation is logged with its id as type and the content group pair as
        /// action.
        /// </summary>
        public override void SendReplayConversationAction(string conversationUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendReplayConversationAction(conversationUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "replay_conversation"},
               {"level",  PlayerLevel()},
               {"type", conversationUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// The setting name becomes the type and its new value the action, both passed through
        /// unchanged.
        /// </summary>
        public override void SendSettingAdjustmentAction(string settingAdjusted, string newValue)
        {
            base.SendSettingAdjustmentAction(settingAdjusted, newValue);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "setting_adjustment"},
               {"level",  PlayerLevel()},
               {"type", settingAdjusted},
               {"action", newValue}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Records which button opened the in-app purchase page; action is always empty.
        /// </summary>
        public override void SendInAppPurchasePageVisitAction(string buttonPressed)
        {
            base.SendInAppPurchasePageVisitAction(buttonPressed);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "in_app_purchase_page_visit"},
               {"level",  PlayerLevel()},
               {"type", buttonPressed},
               {"action", string.Empty }
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// The help type is the only varying field; action is always empty.
        /// </summary>
        public override void SendHelpButtonAction(string type)
        {
            base.SendHelpButtonAction(type);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "help_button"},
               {"level",  PlayerLevel()},
               {"type", type},
               {"action", string.Empty }
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Logged when the player lacks resources for an action.
        /// </summary>
        public override void SendNotEnoughResourcesAction(string actionAttempted, string currency, string amountNeeded)
        {
            base.SendNotEnoughResourcesAction(actionAttempted, currency, amountNeeded);

            // Currency and amount needed are joined, so "gems" and "20" give "gems|20".
            var action = string.Format("{0}|{1}", currency, amountNeeded);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "not_enough_resources"},
               {"level",  PlayerLevel()},
               {"type", actionAttempted },
               {"action", action}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Context is the capitalised "Tutorial", and the content group is passed as action without
        /// being joined to an unlock level.
        /// </summary>
        public override void SendTutorialGroupCompleteAction(string tutorialGroupUid, string contentGroup)
        {
            base.SendTutorialGroupCompleteAction(tutorialGroupUid, contentGroup);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "Tutorial"},
               {"level",  PlayerLevel()},
               {"type", tutorialGroupUid},
               {"action", contentGroup}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);

        }

        /// <summary>
        /// Placement reports the entity id and type together in the type field.
        /// </summary>
        public override void SendPlaceBuildingAction(string entityUid, string entityType, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendPlaceBuildingAction(entityUid, entityType, contentGroup, contentGroupUnlockLevel);

            // Entity id and type are joined, e.g. "house_01|building".
            var id_type = string.Format("{0}|{1}", entityUid, entityType);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "place_building"},
               {"level",  PlayerLevel()},
               {"type", id_type},
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same payload shape as placing a building, with the context "move_building".
        /// </summary>
        public override void SendMoveBuildingAction(string entityUid, string entityType, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendMoveBuildingAction(entityUid, entityType, contentGroup, contentGroupUnlockLevel);

            var id_type = string.Format("{0}|{1}", entityUid, entityType);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "move_building"},
               {"level",  PlayerLevel()},
               {"type", id_type},
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Logs the start of a timed task with its estimate attached to the task id.
        /// </summary>
        public override void SendMomentStartAction(string taskUid, int estimatedTimeSeconds, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendMomentStartAction(taskUid, estimatedTimeSeconds, contentGroup, contentGroupUnlockLevel);

            // The integer estimate is formatted into the string, so task "t1" with 3600 seconds
            // gives "t1|3600".
            var task_time = string.Format("{0}|{1}", taskUid, estimatedTimeSeconds);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "moment_start"},
               {"level",  PlayerLevel()},
               {"type", task_time},
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same shape as the moment start event; only the context "moment_speedup" differs.
        /// </summary>
        public override void SendMomentSpeedUpAction(string taskUid, int estimatedTimeSeconds, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendMomentSpeedUpAction(taskUid, estimatedTimeSeconds, contentGroup, contentGroupUnlockLevel);

            var task_time = string.Format("{0}|{1}", taskUid, estimatedTimeSeconds);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "moment_speedup"},
               {"level",  PlayerLevel()},
               {"type", task_time},
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// The optional location defaults to an empty string and is added as its own key in the
        /// payload.
        /// </summary>
        public override void SendQuestStartAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
        {
            base.SendQuestStartAction(questUid, contentGroup, contentGroupUnlockLevel, string.Empty);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "quest_start"},
               {"level",  PlayerLevel()},
               {"type", questUid },
               {"action", cg_message},
                {"location", location}

            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Quest progress carries the objective id in message and the event XP scalar appended to
        /// the quest id.
        /// </summary>
        public override void SendQuestProgressAction(string questUid, string objectiveUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
        {
            // The scalar is read before the base handler runs; moving this line after the base
            // call would read whatever state that call leaves behind.
            string eventXP = GetEventXP();
            base.SendQuestProgressAction(questUid, objectiveUid, contentGroup, contentGroupUnlockLevel, string.Empty);


            // GetEventXP returns an empty string when the scalar is not positive, so quest "q1"
            // gives "q1|" with no scalar and "q1|3" with a scalar of 3.
            var name = string.Format("{0}|{1}", questUid, eventXP);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "quest_progress"},
               {"level",  PlayerLevel()},
               {"type", name },
               {"action", cg_message},
                {"message",  objectiveUid},
                {"location", location}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same quest/XP pairing as progress, without the objective id.
        /// </summary>
        public override void SendQuestCompleteAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
        {
            // Read before the base call for the same reason as in the progress event.
            string eventXP = GetEventXP();
            base.SendQuestCompleteAction(questUid, contentGroup, contentGroupUnlockLevel, string.Empty);

            var name = string.Format("{0}|{1}", questUid, eventXP);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "quest_complete"},
               {"level",  PlayerLevel()},
               {"type", name },
               {"action", cg_message},
                {"location", location}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// A character unlock records the character id as type and the content group pair as
        /// action.
        /// </summary>
        public override void SendCharacterUnlockAction(string characterUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendCharacterUnlockAction(characterUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "character_unlock"},
               {"level",  PlayerLevel()},
               {"type", characterUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Context is "ip_unlock"; the content group appears both alone as type and inside the
        /// joined action.
        /// </summary>
        public override void SendContentGroupUnlockAction(string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendContentGroupUnlockAction(contentGroup, contentGroupUnlockLevel);

            // For group "g3" at level "8" the payload carries type "g3" and action "g3|8".
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "ip_unlock"},
               {"level",  PlayerLevel()},
               {"type", contentGroup },
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Level-up events carry two levels: level from PlayerLevel at send time and the newLevel
        /// argument boxed as an int in type.
        /// </summary>
        public override void SendPlayerLevelUpAction(int newLevel, int hardCurrencyBalance, int softCurrencyBalance)
        {
            base.SendPlayerLevelUpAction(newLevel, hardCurrencyBalance, softCurrencyBalance);

            // Hard balance comes first: 40 hard and 900 soft give "40|900".
            var balances = string.Format("{0}|{1}", hardCurrencyBalance, softCurrencyBalance);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "player_level_up"},
               {"level",  PlayerLevel()},
               {"type", newLevel},
               {"action", balances}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Outfit acquisition uses the outfit id as type and the content group pair as action.
        /// </summary>
        public override void SendOutfitAcquiredAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendOutfitAcquiredAction(outfitUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "outfit_acquired"},
               {"level",  PlayerLevel()},
               {"type", outfitUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);

        }

        /// <summary>
        /// Same as acquisition except for the context "outfit_change".
        /// </summary>
        public override void SendOutfitChangedAction(string outfitUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendOutfitChangedAction(outfitUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "outfit_change"},
               {"level",  PlayerLevel()},
               {"type", outfitUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);

        }

        /// <summary>
        /// Facade counterpart of the outfit acquisition event.
        /// </summary>
        public override void SendFacadeAcquiredAction(string facadeUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendFacadeAcquiredAction(facadeUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "facade_acquired"},
               {"level",  PlayerLevel()},
               {"type", facadeUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Facade counterpart of the outfit change event.
        /// </summary>
        public override void SendFacadeChangedAction(string facadeUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendFacadeChangedAction(facadeUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
           {
               {"player_id",  PlayerId()},
               {"context", "facade_change"},
               {"level",  PlayerLevel()},
               {"type", facadeUid },
               {"action", cg_message}
           };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);

       }


       /// <summary>
       /// The character's new level is appended to its id in type, separate from the player level
       /// field.
       /// </summary>
       public override void SendCharacterLevelUpAction(string characterUid, int newLevel, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendCharacterLevelUpAction(characterUid, newLevel, contentGroup, contentGroupUnlockLevel);

            // Character "c7" reaching level 4 gives "c7|4".
            var id_level = string.Format("{0}|{1}", characterUid, newLevel.ToString());
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "character_level_up"},
               {"level",  PlayerLevel()},
               {"type", id_level},
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);

        }

        /// <summary>
        /// Speeding up an entity logs its id as type and the content group pair as action.
        /// </summary>
        public override void SendEntitySpeedUpAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendEntitySpeedUpAction(entityUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "entity_speedup"},
               {"level",  PlayerLevel()},
               {"type", entityUid},
               {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Both type and action are pipe-joined pairs here.
        /// </summary>
        public override void SendSelectPurchaseAction(string itemPurchased, string purchasedFor, string currency, int amountPurchased)
        {
            base.SendSelectPurchaseAction(itemPurchased, purchasedFor, currency, amountPurchased);

            // Item and what it was bought for, then currency and amount: "axe|tree" and "gems|5".
            var name_for = string.Format("{0}|{1}", itemPurchased, purchasedFor);
            var curr_amount = string.Format("{0}|{1}", currency, amountPurchased);

            var di = new Dictionary<string, object>
            {
               {"player_id",  PlayerId()},
               {"context", "select_purchase"},
               {"level",  PlayerLevel()},
               {"type", name_for},
               {"action", curr_amount}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Performance samples go through the game-action shape with both numbers packed into
        /// action.
        /// </summary>
        public override void SendPerformanceStats(float frameTime, float assetMemory, string type)
        {
            base.SendPerformanceStats(frameTime, assetMemory, type);

            // Each value is rounded to one decimal: frame time 16.67 and memory 120.04 give
            // "16.7|120.0", using the current culture's decimal separator.
            var perf_stats = string.Format("{0:0.0}|{1:0.0}", frameTime, assetMemory);
            var di = new Dictionary<string, object>
                {
                {"player_id",  PlayerId()},
                {"context", "performance_stats"},
                {"type", type},
                {"level",  PlayerLevel()},
                {"action", perf_stats}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        } 

        /// <summary>
        /// Load steps omit level, and the step number is sent as a string type.
        /// </summary>
        public override void SendLoadGameAction(int step)
        {
            base.SendLoadGameAction(step);

            var di = new Dictionary<string, object>
                {
                {"player_id",  PlayerId()},
                {"context", "load_game"},
                {"type", step.ToString()},
                {"action", string.Empty},
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same payload as quest start, with the context "event_start".
        /// </summary>
        public override void SendEventStartAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
        {
            base.SendEventStartAction(questUid, contentGroup, contentGroupUnlockLevel, string.Empty);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "event_start"},
                {"level", PlayerLevel()},
                {"type", questUid},
                {"action", cg_message},
                {"location", location}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Mirrors quest progress under the context "event_progress", including the objective id in
        /// message.
        /// </summary>
        public override void SendEventProgressAction(string questUid, string objectiveUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
        {
            // As in the quest events, the scalar is read before the base call runs.
            string eventXP = GetEventXP();
            base.SendEventProgressAction(questUid, objectiveUid, contentGroup, contentGroupUnlockLevel, string.Empty);


            var name = string.Format("{0}|{1}", questUid, eventXP);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "event_progress"},
                {"level", PlayerLevel()},
                {"type", name},
                {"action", cg_message},
                {"message", objectiveUid},
                {"location", location}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Mirrors quest complete under the context "event_complete".
        /// </summary>
        public override void SendEventCompleteAction(string questUid, string contentGroup, string contentGroupUnlockLevel, string location = "")
        {
            // Read first, matching the other XP-bearing events.
            string eventXP = GetEventXP();
            base.SendEventCompleteAction(questUid, contentGroup, contentGroupUnlockLevel, string.Empty);

            var name = string.Format("{0}|{1}", questUid, eventXP);
            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "event_complete"},
                {"level", PlayerLevel()},
                {"type", name},
                {"action", cg_message},
                {"location", location}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// The count string is passed through unchanged as message.
        /// </summary>
        public override void SendSpawnEventClearableAction(string entityUid, string contentGroup, string contentGroupUnlockLevel, string count)
        {
            base.SendSpawnEventClearableAction(entityUid, contentGroup, contentGroupUnlockLevel, count);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "spawn_event_clearable"},
                {"level", PlayerLevel()},
                {"type", entityUid },
                {"action", cg_message},
                {"message", count}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same as the spawn event without a count, under "tap_event_clearable".
        /// </summary>
        public override void SendTapEventClearableAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendTapEventClearableAction(entityUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "tap_event_clearable"},
                {"level", PlayerLevel()},
                {"type", entityUid },
                {"action", cg_message}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// The raw age is sent as type and the pass result as action; no level is included.
        /// </summary>
        public override void SendAgeGateAction(int age)
        {
            base.SendAgeGateAction(age);

            // default to 16, but get min age from config
            int minAge = 16;
            // Stays null unless the lookup below succeeds.
            ConstantItem item = null;
            // If the config item is absent, the default of 16 stays in force.
            if (Service.Get<GameData>().TryGetItem("PUSH_MIN_AGE", out item))
            {
                minAge = item.IntValue;
            }

            // The comparison is inclusive: with a minimum of 16, age 16 gives "pass" and age 15
            // gives "no_pass".
            string type = age >= minAge ? "pass" : "no_pass";

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "age_gate"},
                {"type", age},
                {"action", type}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Both caller strings are passed through unchanged under the context "retry_button".
        /// </summary>
        public override void SendRetryConnectionAction(string type, string action)
        {
            base.SendRetryConnectionAction(type, action);
            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "retry_button"},
                {"type", type},
                {"action", action}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// The restart reason is the type; action is always empty.
        /// </summary>
        public override void SendRestartGameAction(string type)
        {
            base.SendRestartGameAction(type);
            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "restart_button"},
                {"type", type},
                {"action", string.Empty}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        #region LocalNotificationManager Methods

        /// <summary>
        /// Local notification responses reuse the "ad_action" event shape, with the placement fixed
        /// to "local_notification".
        /// </summary>
        public override void SendLocalNotificationAction(string notificationMessage, string notificationType, string userAction)
        {
            base.SendLocalNotificationAction(notificationMessage, notificationType, userAction);

            // Revenue, currency and locale are sent as empty strings so the payload keeps the same
            // keys as the ad event below.
            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"creative", notificationMessage},
                {"placement", "local_notification"},
                {"offer", notificationType},
                {"type", userAction},
                {"gross_revenue", string.Empty},
                {"currency", string.Empty},
                {"locale", string.Empty}
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("ad_action", di);
        }

        #endregion


        #region WebViewConfig

        /// <summary>
        /// Sends a fixed impression with no caller input; only the player id varies.
        /// </summary>
        public override void SendReferralStoreImpression()
        {
            base.SendReferralStoreImpression();

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"creative", "Main_Button"},
                {"placement", "More_Apps"},
                {"type", "Impression"}
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("ad_action", di);
        }

        #endregion

        #region TrackNavigationAction Methods

        /// <summary>
        /// Records a navigation from one location to another with the pressed button, without a
        /// level.
        /// </summary>
        public override void SendNavigationAction(string buttonPressed, string fromLocation, string toLocation)
        {
            base.SendNavigationAction(buttonPressed, fromLocation, toLocation);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"button_pressed", buttonPressed},
                {"from_location", fromLocation},
                {"to_location", toLocation},
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("navigation_action", di);
        }

        #endregion

        #region TrackPageViewAction Methods

        /// <summary>
        /// The message defaults to an empty string when the caller omits it.
        /// </summary>
        public override void SendPageViewAction(string location, string message = "")
        {
            base.SendPageViewAction(location, message);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"location", location},
                {"message", message},
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("page_view", di);
        }

        #endregion

        #region HockeyAppCrashListener

        /// <summary>
        /// Crash reports go out as game actions with the context "client_error".
        /// </summary>
        public override void SendHockeyAppCrashAction(LogType logType, string logTitle, string logString, string logStackHash)
        {
            base.SendHockeyAppCrashAction(logType, logTitle, logString, logStackHash);

            // strip spaces from the log string
            if (!string.IsNullOrEmpty(logString))
            {
                // Every space is removed, so "Null ref at X" becomes "NullrefatX"; other
                // whitespace is left untouched.
                logString = logString.Replace(" ", string.Empty);
            }

            // lowercase the crash title
            if(!string.IsNullOrEmpty(logTitle))
            {
                // ToLower uses the current culture, so the lowercased title can differ between
                // device locales.
                logTitle = logTitle.ToLower();
            }

            // The stack hash and cleaned log string are joined with an underscore, e.g.
            // "abc_NullrefatX"; a null log string leaves just "abc_".
            var message = string.Format("{0}_{1}", logStackHash, logString);

            // The type entry boxes the UnityEngine.LogType enum value itself rather than a string.
            var di = new Dictionary<string, object>
                {
                {"player_id",  PlayerId()},
                {"context", "client_error"},
                {"level",  PlayerLevel()},
                {"type", logType},
                {"action", logTitle},
                {"message", message},
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        #endregion

        #region MoPub

        /// <summary>
        /// Ad callbacks share the "ad_action" shape with the local notification event; offer,
        /// revenue, currency and locale are always empty.
        /// </summary>
        public override void SendMoPubAdAction(string notificationMessage, string placement, string notificationType)
        {
            base.SendMoPubAdAction(notificationMessage, placement, notificationType);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"creative", notificationMessage},
                {"placement", placement},
                {"offer", string.Empty},
                {"type", notificationType},
                {"gross_revenue", string.Empty},
                {"currency", string.Empty},
                {"locale", string.Empty}
            };

            ELVOFENAnalytics.SharedAnalytics.LogAnalyticsEventWithContext("ad_action", di);
        }

        #endregion


        /// <summary>
        /// Storing an entity sends the storage count string as message alongside the usual type and
        /// action.
        /// </summary>
        public override void SendStoreEntityAction(string entityUid, string contentGroup, string contentGroupUnlockLevel, string storageCount)
        {
            base.SendStoreEntityAction(entityUid, contentGroup, contentGroupUnlockLevel, storageCount);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "store_entity"},
                {"level", PlayerLevel()},
                {"type", entityUid },
                {"action", cg_message},
                {"message", storageCount}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// Same payload as the store event with the context "unstore_entity".
        /// </summary>
        public override void SendUnStoreEntityAction(string entityUid, string contentGroup, string contentGroupUnlockLevel, string storageCount)
        {
            base.SendUnStoreEntityAction(entityUid, contentGroup, contentGroupUnlockLevel, storageCount);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "unstore_entity"},
                {"level", PlayerLevel()},
                {"type", entityUid },
                {"action", cg_message},
                {"message", storageCount}
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        /// <summary>
        /// A failed store attempt has no count, so message is omitted.
        /// </summary>
        public override void SendCannotStoreEntityAction(string entityUid, string contentGroup, string contentGroupUnlockLevel)
        {
            base.SendCannotStoreEntityAction(entityUid, contentGroup, contentGroupUnlockLevel);

            var cg_message = string.Format("{0}|{1}", contentGroup, contentGroupUnlockLevel);

            var di = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "cannot_store_entity"},
                {"level", PlayerLevel()},
                {"type", entityUid },
                {"action", cg_message},
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(di);
        }

        // Sends the BI For Failed Receipts
        public override void SendFailedReceipt(string itemUid, uint result)
        {
            // Passes the failure to the base handler before sending.
            base.SendFailedReceipt(itemUid, result);

            // The context "IAP" and action "failed_receipt" are fixed; the uint result code is
            // boxed as is in message.
            var inf = new Dictionary<string, object>
            {
                {"player_id", PlayerId()},
                {"context", "IAP"},
                {"action", "failed_receipt"},
                {"type", itemUid},
                {"message", result},
            };

            ELVOFENAnalytics.SharedAnalytics.LogGameAction(inf);
        }

        #region HelperFunctions
        /// <summary>
        /// Looks up the GamePlayer service, then its WorldEventModule, and returns the module's XP
        /// scalar as a string; if either lookup yields null the scalar stays 0, and any value of 0
        /// or below returns an empty string, so quest and event ids get an empty suffix after the
        /// pipe.
        /// </summary>
        private string GetEventXP()
        {
            // Zero doubles as the "no scalar" marker that the check below turns into an empty
            // string.
            int scalar = 0;

            GamePlayer player = Service.Get<GamePlayer>();
            if (player != null)
            {
                WorldEventModule weMdl = player.GetModule<WorldEventModule>();
                if (weMdl != null)
                {
                    scalar = weMdl.GetEventXPScalar();
                }
            }
            

            // Negative scalars are treated the same as zero, so -2 also returns an empty string.
            if (scalar <= 0)
            {
                return string.Empty;
            }

            return scalar.ToString();
        }

        /// <summary>
        /// Builds the nested item dictionary used by the payment and currency events; the count is
        /// stringified, so 3 becomes "3", and the uid is stored as given, including null.
        /// </summary>
        private object ItemInfo(string itemUid, int itemCount)
        {
            var di = new Dictionary<string, object>
            {
               {"item_id", itemUid},
               {"item_count", itemCount.ToString()}
            };
            // Returned as object so it is boxed straight into the parent payload as a nested
            // value.
            return di;
        }

        #endregion HelperFunctions
    }
}
