/*
 * Drives one entity's action cycle by wrapping an EntityStateMachine and the entity's item
 * instance, and turns input and server replies into state moves: StartAction enters Action, the
 * action timer or a paid or rewarded speed-up calls FinishAction into Collect, a successful
 * collect reply moves on to Wait, and CooldownExpired returns to Ready. Attach must run before the
 * other members, since it builds the state machine, the item instance and the stub step they read.
 * The running action's timer is kept in activeAction, which the timing and speed-up cost
 * properties read. Collect and speed-up requests go to the server one at a time, each guarded by a
 * pending-command field that its reply callback clears. State, end time and sequence position are
 * saved as JSON, read back by Load and applied by Init, which resumes the machine in the saved
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.UX;
using Princess.Core;
using Boomlagoon.JSON;
using Princess.Game.World.EntityStates;
using Princess.Game.Player.Module;
using Princess.Game.Data;
using Princess.Game.Data.Tables;
using Princess.Game.Data.Items;
using Princess.Utils.GUI;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.UX.Screens;
using Princess.Game.Cameras;
using Princess.Game.BILogging;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Commands;

namespace Princess.Game.World.Module
{
    public class EntityStateMachineModule : Princess.Utils.Module<Entity>, IDebugGUI, IPersistable
    {
        /// <summary>
        /// Wraps Owner.Item and is built in Attach, so it is null before then, which HasEntityItem
        /// and CurrentSequenceStep check for.
        /// </summary>
        Data.Items.EntityItem.Instance entityItem;
        /// <summary>
        /// Gets this module as its owner and calls StateChangeHandler on each transition; it is
        /// null until Attach, which CurrentState covers by reporting Uninitialized.
        /// </summary>
        EntityStateMachine fsm;
        /// <summary>
        /// Fallback step with default values, returned when there is no sequence or no current
        /// step, so HasIpUnlockTag and CurrentActionEndItemIcon never read a null step.
        /// </summary>
        Data.Items.SequenceStepItem.Instance stubSequenceStepItem;

        Princess.Game.Events.TimedEvent collectAnimationTimedEvent;
        public System.Action collectIndicatorRemovalCallback;
        /// <summary>
        /// Set by StartActionTimer and cleared by StopActionTimer; the timing and cost properties
        /// below log a warning and return 0 or an empty cost when it is null.
        /// </summary>
        public TimedEvent activeAction { get; private set; }

        #region Persistent Data

        /// <summary>
        /// The four saved values sit as one nested JSON object under this key in the object passed
        /// to Save and Load.
        /// </summary>
        static readonly string PERSISTENCE_KEY = "sequenceState";
        public override string PersistenceName { get { return PERSISTENCE_KEY; } }

        /// <summary>
        /// These four fields only carry values from Load to Init; during play the live state is in
        /// fsm and the sequence instance, which Save reads instead.
        /// </summary>
        EntityState state;
        /// <summary>
        /// Absolute server time at which the saved action ends; Init only computes a remaining time
        /// when this is above 0.
        /// </summary>
        ulong stateEndTime;
        int sequenceStep;
        int sequenceStepCount;

        // serialize to state of machine, and sequence current
        void IPersistable.Load(JSONObject json)
        {
            var sequences = (JSONObject)json[PersistenceName];
            // The state is stored as a number and cast back through int to the enum.
            state = (EntityState)(int)sequences["currentState"];
            stateEndTime = (ulong)sequences["currentStateEndTime"];
            sequenceStep = (int)sequences["currentSequenceStepIndex"];
            sequenceStepCount = (int)sequences["currentSequenceStepCount"];

            // With a saved step index of -1, a building saved in Ready or Uninitialized is moved
            // to Collect at step 0, so Init resumes it in the collect phase rather than idle.
            if (sequenceStep == -1)
            {
                if ((state == EntityState.Ready || state == EntityState.Uninitialized) && Owner != null && Owner.IsBuilding)
                {
                    state = EntityState.Collect;
                    sequenceStep = 0;
                }
            }
        }

        void IPersistable.Save(JSONObject json)
        {
            var sequences = new JSONObject();
            // Taken from the live state machine, not the state field, which only holds what Load
            // read.
            sequences["currentState"] = (double)fsm.CurrentState;
            if (entityItem.SequenceInstance!= null)
            {
                if (entityItem.SequenceInstance.CurrentStep != null && fsm.CurrentState == EntityState.Action)
                {
                    // Stored as absolute server time: current server time plus the remaining
                    // action time, clamped at 0 so an overdue action saves the current time. For
                    // example, server time 1000 with 250 remaining saves 1250, and with -30
                    // remaining saves 1000.
                    sequences["currentStateEndTime"] = (double)(Service.Get<IServerAPI>().ServerTime + (ulong)Math.Max(0f, fsm.Owner.TimeToCompleteCurrentAction));
                }
                else
                {
                    // Outside Action there is no timer to resume, so the end time is written as
                    // JSON null.
                    sequences["currentStateEndTime"] = new JSONValue(JSONValueType.Null);
                }

                sequences["currentSequenceStepIndex"] = (double)entityItem.SequenceInstance.currentStepIndex;
                // The repeat count is saved as 0 when the sequence has no current step.
                sequences["currentSequenceStepCount"] = entityItem.SequenceInstance.CurrentStep != null ? (double)entityItem.SequenceInstance.CurrentStep.currentRepeatCount : 0;
            }

            json[PersistenceName] = sequences;
        }

        /// <summary>
        /// Applies the values Load left in the fields, so it depends on Load having run; the
        /// sequence instance is updated first because the checks and step lookups below read it.
        /// </summary>
        void IPersistable.Init()
        {
            entityItem.UpdateSequenceInstance();

            if (entityItem.HasSequence)
            {
                if (state == EntityState.Finished)
                {
                    // now we can clear it out since we're going to Entity.Reset() after this.
                    entityItem.ClearSequence();
                }
                else
                {
                    // we're changing the nature of the currentStepIndex here by assuming it's the
                    // next step to do for the pause/snapshot/resume state instead of the
                    // previously called step (that's been stored in the sequence instance)
                    entityItem.SequenceInstance.currentStepIndex = sequenceStep;

                    // for timed events based on the current time
                    long timeRemainingMillisec = -1;
                    // Remaining time is the saved end time minus the current server time, clamped
                    // at 0, and stays -1 when no end time was saved. For example, end 5000 at
                    // server time 3200 gives 1800, and at 5400 gives 0.
                    if (stateEndTime > 0)
                        timeRemainingMillisec = Math.Max(0, (long)stateEndTime - (long)Service.Get<IServerAPI>().ServerTime);

                    // for timed events already running 
                    SequenceStepItem.Instance currentStepItem = entityItem.SequenceInstance.CurrentStep;

                    if (currentStepItem != null)
                    {
                        // the next resume call into the state machine will create the timed event from where we left off
                        currentStepItem.RemainingTime = (int)timeRemainingMillisec;
                        currentStepItem.currentRepeatCount = sequenceStepCount;
                    }

                    // Runs last so the step index, remaining time and repeat count are already in
                    // place when the machine re-enters the saved state; the step values are only
                    // written when there is a current step.
                    fsm.ProgressState(state, false, true);
                }
            }
        }
        #endregion

        #region Debug

        string IDebugGUI.DisplayName { get { return "Entity State Module"; } }

        void IDebugGUI.DrawGUI()
        {
            DebugGUI.Field("State", fsm.CurrentState.ToString());
        }

        #endregion

        #region Properties

        public Data.Items.EntityItem.Instance ItemInstance { get { return entityItem; } }
        public Data.Items.EntityItem Item { get { return entityItem.Item; } }
        public Entity Entity { get { return Owner; } }

        public EntityState CurrentState { get { return fsm != null ? fsm.CurrentState : EntityState.Uninitialized; } }

        /// <summary>
        /// Cannot hit a null step, because CurrentSequenceStep falls back to the stub.
        /// </summary>
        public bool HasIpUnlockTag { get { return CurrentSequenceStep.HasTag("@IP_UNLOCK"); } }

        public bool HasEntityItem { get { return entityItem != null; } }

        public bool HasSequence { get { return HasEntityItem && entityItem.HasSequence; } }

        /// <summary>
        /// True when the player holds the amount SpeedUpCost returns; PayToFinishAction checks this
        /// before sending its request.
        /// </summary>
        public bool CanPaySpeedUpCost
        {
            get
            {
                return Service.Get<PlayerData>().Has(SpeedUpCost);
            }
        }

        public string SpeedUpCost
        {
            get
            {
                if (activeAction != null)
                {
                    // The remaining time is truncated to an int, so 90.7 becomes 90, while
                    // anything under 1 or overdue fails the check below and yields an empty cost.
                    int secondsRemaining = (int)TimeToCompleteCurrentAction;

                    if (secondsRemaining > 0)
                    {
                        return SpeedUpCostTable.GetSpeedUpCost(secondsRemaining);
                    }
                }
                return string.Empty;
            }
        }
        public float TimeToCompleteCurrentAction
        {
            get
            {
                if (activeAction == null)
                {
                    Log.Warning("TimeToCompleteCurrentAction: activeAction is null for entity: {0}", Owner.UID);
                    return 0;
                }

                // Measured on the GameEvents clock, and negative once GameTime has passed EndTime.
                return activeAction.EndTime - Service.Get<GameEvents>().GameTime;
            }
        }

        public float ActiveActionDuration
        {
            get
            {
                if (activeAction == null)
                {
                    Log.Warning("ActiveActionDuration: activeAction is null for entity: {0}",Owner.UID);
                    return 0;
                }

                // Returns the duration StartActionTimer stored on the event, not the time it
                // passed to StartTimedEvent.
                return activeAction.Duration;
            }
        }

        public float ActiveActionStartTime
        {
            get
            {
                if (activeAction == null)
                {
                    Log.Warning("ActiveActionStartTime: activeAction is null for entity: {0}",Owner.UID);
                    return 0;
                }

                return activeAction.StartTime;
            }
        }

        public float ActiveActionEndTime
        {
            get
            {
                if (activeAction == null)
                {
                    Log.Warning("ActiveActionEndTime: activeAction is null for entity: {0}",Owner.UID);
                    return 0;
                }

                return activeAction.EndTime;
            }
        }
        #endregion
        
        #region Module

        public override void Attach()
        {
            // Created first so CurrentSequenceStep has a fallback as soon as the module is
            // attached.
            stubSequenceStepItem = new Data.Items.SequenceStepItem.Instance(new SequenceStepItem());

            entityItem = new Data.Items.EntityItem.Instance(Owner.Item);

            // Detach removes this same handler, so entityItem must not be replaced in between or
            // the unsubscribe would not match the delegate that was added.
            Owner.OnStateChangeEvent += entityItem.OnStateChange;

            // init state to ReadyState
            fsm = new EntityStateMachine(this, EntityState.Ready, StateChangeHandler);

            // listen to clicks on this entity for state switching.
            Owner.UserClickedEvent += UserClicked;
        }

        /// <summary>
        /// Stopping the running timed event keeps its callback from calling FinishAction on a
        /// detached module.
        /// </summary>
        public override void Detach()
        {
            Owner.UserClickedEvent -= UserClicked;
            Owner.OnStateChangeEvent -= entityItem.OnStateChange;

            if(activeAction != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(activeAction);
            }
        }

        /// <summary>
        /// Puts the machine into Ready through InitState; Reset calls this after its forced finish.
        /// </summary>
        public void InitStateMachine()
        {
            fsm.InitState(EntityState.Ready);
        }

        public delegate void StateChangeEventHandler(EntityState last, EntityState state);
        /// <summary>
        /// Raised after the owner entity has handled the change; subscribers get the previous and
        /// new state but not the payToAdvance flag.
        /// </summary>
        public event StateChangeEventHandler StateChangeEvent;

        /// <summary>
        /// False when there is no current step; otherwise the step's own AutoCollect setting.
        /// </summary>
        public bool AutoCollect { get { return entityItem.CurrentSequenceStep != null && entityItem.CurrentSequenceStep.AutoCollect; } }

        /// <summary>
        /// Callback given to the state machine in Attach. The entity is notified first, then
        /// StateChangeEvent subscribers; the null check skips raising when nobody is subscribed.
        /// </summary>
        private void StateChangeHandler(EntityState last, EntityState state, bool payToAdvance)
        {
            Owner.OnStateChange(last, state, payToAdvance);

            if (StateChangeEvent != null)
                StateChangeEvent(last, state);
        }
        #endregion

        #region Action

        /// <summary>
        /// Passes the click to the state machine; WatchToFinish and FinishSpeedUp also call this
        /// with the entity centre right after finishing an action.
        /// </summary>
        public void UserClicked(Vector3 hitPoint)
        {
            fsm.UserClicked(hitPoint);
        }

        public Data.Items.ISequenceStepItem CurrentSequenceStep
        {
            get
            {
                // return current step if possible else return a stub to safely return default values
                if (entityItem != null && entityItem.HasSequence)
                {
                    return entityItem.CurrentSequenceStep ?? stubSequenceStepItem;
                }
                return stubSequenceStepItem;
            }
        }

        public void TryStartAction()
        {
            // Starts only when the current step is tagged @AUTO_START and the entity is unlocked;
            // otherwise nothing happens.
            if (entityItem != null && entityItem.HasSequence && entityItem.CurrentSequenceStep.item.HasTag("@AUTO_START"))
            {
                if (Owner.Unlocked)
                {
                    StartAction();
                }
            }
        }

        public void StartAction()
        {
            // Chunk items may start even while the entity is locked.
            if (Owner.Unlocked || Owner.Item is ChunkItem)
            {
                // Send cost when sequence step is starting. Don't use pay to advance as flag to determine if sinks should be tagged.
                if (Owner.CurrentSequenceStep != null)
                {
                    // The step cost is reported to BI before the state move.
                    Service.Get<BI>().SendInAppCurrencyActionMultiple(Owner.CurrentSequenceStep.Cost, Owner.UID, 1, Owner.Item.ContentGroup, "sequence_step_start", "consumable", true);
                }
                
                fsm.ProgressState(EntityState.Action, false);
            }
        }

        /// <summary>
        /// Reached from the action timer (success, unpaid), a paid or rewarded speed-up (success,
        /// paid) and Reset (failure). Any open context menu is closed first; success moves to
        /// Collect and passes payToAdvance on to the state change handlers, while failure goes back
        /// to Ready.
        /// </summary>
        public void FinishAction(bool success, bool payToAdvance)
        {
            EntityContextMenuModule contextMenuModule = Owner.GetModule<EntityContextMenuModule>();
            if (contextMenuModule != null)
            {
                contextMenuModule.CloseContextMenu(null);
            }

            if (success)
            {
                fsm.ProgressState(EntityState.Collect, payToAdvance);
            }
            else
            {
                //code for an action that fails to finish, progress the actionmodule back into ready state
                fsm.ProgressState(EntityState.Ready);
            }
        }

        /// <summary>
        /// A second call while a request is pending is logged and ignored, and nothing is sent if
        /// the player cannot pay. The action only finishes after the server replies with status 0;
        /// a non-zero status is logged and the action is left as it was.
        /// </summary>
        public void PayToFinishAction()
        {
            if (pendingPlayerEntitySpeedUpCommand == null)
            {
                if (CanPaySpeedUpCost)
                {
                    string playerId = Service.Get<GamePlayer>().PlayerId;

                    long entityId = Owner.ServerInstanceId;

                    pendingPlayerEntitySpeedUpCommand = new PlayerEntitySpeedUpCommand(entityId, playerId, (PlayerEntitySpeedUpResponse response) =>
                        {

                            // Cleared before the result is handled so that after either outcome a
                            // new request can be made.
                            pendingPlayerEntitySpeedUpCommand = null;

                            if (response.Status == 0)
                            {
                                Log.Info("Server API - Successfully entity action speedup.");

                                FinishSpeedUp();
                            }
                            else
                            {
                                Log.Error("Server API - Failed to SpeedUp entity action. Error Code: {0}, Uid: {1}, EntityId: {2}, Reason: {3}", response.Status, Owner.UID, entityId, response.Reason);
                            }



                        });
                    // The client instance id is set alongside the server id before the command is
                    // synced.
                    pendingPlayerEntitySpeedUpCommand.Request.ClientEntityId = this.Owner.InstanceId;

                    Service.Get<IServerAPI>().Sync(pendingPlayerEntitySpeedUpCommand);
                }
            }
            else
            {
                Log.Info("ignoring duplicate PlayerEntitySpeedUpCommand for {0}", Owner.UID);
            }
        }

        /// <summary>
        /// Finishes the action as paid without a server speed-up request; it is blocked only while
        /// a paid speed-up request is pending.
        /// </summary>
        public void WatchToFinish()
        {
            if (pendingPlayerEntitySpeedUpCommand == null)
            {
                string adType = "speed_up";
                Service.Get<BI>().SendMoPubAdAction("rewarded_video", adType, "reward_received");

                PlayerData data = Service.Get<PlayerData>();
                if (data != null)
                {
                    // The cost is computed before FinishAction, while activeAction still describes
                    // the running action, and is logged with the positive parsed amount against
                    // the rewarded-ad source.
                    string cost = GetRelativeSpeedUpCost();
                    if (!string.IsNullOrEmpty(cost))
                    {
                        string currency;
                        int amount;
                        GameData.ScalarOperation operation;
                        GameData.ParseReward(cost, out amount, out currency, out operation);

                        int balance = data.GetScalar(currency);
                        Service.Get<BI>().SendInAppCurrencyAction(currency, amount, "", 0, adType, "rewarded_ads", "consumable", balance);
                    }
                }

                // The action then finishes as a paid success, and the click that follows reaches
                // the state machine in the state FinishAction moved it to.
                FinishAction(true, true);

                UserClicked(Owner.EntityCenterWorld);
            }
        }

        /// <summary>
        /// Runs only from a successful speed-up reply. The spend is logged as a negative amount,
        /// and the sink and source labels depend on the entity kind, checked in order:
        /// construction, chunk, chest, then an active facade, whose id replaces the entity UID in
        /// the log. For example, a chest logs speedup_chest_unlock with source durable, while a
        /// building with a facade keeps speedup_building_collecting but logs the facade id.
        /// </summary>
        private void FinishSpeedUp()
        {
            string cost = GetRelativeSpeedUpCost();
            if (!string.IsNullOrEmpty(cost))
            {
                string currency;
                int amount;
                GameData.ScalarOperation operation;
                GameData.ParseReward(cost, out amount, out currency, out operation);

                if (Service.Get<BI>().InAppCurrencyEnabled(currency))
                {
                    int balance = Service.Get<PlayerData>().GetScalar(currency);
                    string sinkType = "speedup_building_collecting";
                    string sourceType = "consumable";
                    string uid = Owner.UID;

                    if (Owner.IsConstructState)
                    {
                        sinkType = "speedup_building_construction";
                        sourceType = "durable";
                    }
                    else if (Owner.IsChunk)
                    {
                        sinkType = "speedup_chunk_unlock";
                        sourceType = "durable";
                    }
                    else if (Owner.IsChest)
                    {
                        sinkType = "speedup_chest_unlock";
                        sourceType = "durable";
                    }
                    else if (!string.IsNullOrEmpty(entityItem.ActiveFacade))
                    {
                        uid = entityItem.ActiveFacade;
                    }

                    Service.Get<BI>().SendInAppCurrencyAction(currency, -amount, uid, 1, Owner.Item.GetEventOrContentGroup, sinkType, sourceType, balance);
                }
            }

            FinishAction(true, true);
            UserClicked(Owner.EntityCenterWorld);
        }

        /// <summary>
        /// Looks up the cost for the remaining time of the owner's state machine's activeAction,
        /// truncated to int; unlike SpeedUpCost it does not skip zero or negative remaining time,
        /// and it returns empty when no action is active.
        /// </summary>
        string GetRelativeSpeedUpCost()
        {
            string cost = string.Empty;

            // BI logging properties
            if (Owner.StateMachine != null && Owner.StateMachine.activeAction != null)
            {
                float timeToComplete = Owner.StateMachine.activeAction.EndTime - Service.Get<GameEvents>().GameTime;
                cost = SpeedUpCostTable.GetSpeedUpCost((int)timeToComplete);
            }
            
            return cost;
        }

        /// <summary>
        /// Ignores calls while a collect request is pending. Rewards, the state move and most
        /// events wait for the server reply; only the tap animation, the chest event and the
        /// spawnable BI event happen at once.
        /// </summary>
        public void Collect(Vector3 groundPos)
        {
            if (pendingCollectCommand == null)
            {
                GameEvents events = Service.Get<GameEvents>();

                EntityIndicatorModule indicatorModule = fsm.Owner.Entity.GetModule<EntityIndicatorModule>();
                if (indicatorModule != null && indicatorModule.IndicatorScreen != null)
                {
                    indicatorModule.IndicatorScreen.PlayTapAnimation();
                }

                string playerId = Service.Get<GamePlayer>().PlayerId;


                // Position and name are captured before the request so the reply can still place
                // reward doobers if Owner is null by then.
                Vector3 constructPosition = Vector3.zero;
                string constructName = string.Empty;
                if (Owner != null)
                {
                    if (Owner.SceneObject.ActiveObject.InfoAttach != null)
                    {
                        constructPosition = Owner.SceneObject.ActiveObject.InfoAttach.position;
                    }

                    constructName = Owner.SceneObject.Name;
                    if (events != null)
                    {
                        // Chests fire COLLECT_FROM_ENTITY here, other non-spawnable entities fire
                        // it only after a successful reply, and spawnables send a BI tap event
                        // instead.
                        if (Owner.IsChest)
                        {
                            events.FireEvent(GameEventType.COLLECT_FROM_ENTITY, Owner.UID, Owner.IsChest);
                        }
                        else if (Owner.IsSpawnable)
                        {
                            BI bi = Service.Get<BI>();
                            if (bi != null)
                            {
                                bi.SendTapEventClearableAction(Owner.Item.Uid, Owner.Item.GetEventOrContentGroup, Owner.Item.ContentGroupUnlockLevel.ToString());
                            }
                        }
                    }
                }


                pendingCollectCommand = new PlayerEntityCollectCommand(Owner.ServerInstanceId, playerId, (PlayerEntityCollectResponse response) =>
                    {
                        if (indicatorModule != null && indicatorModule.IndicatorScreen != null)
                        {
                            indicatorModule.IndicatorScreen.StopTapAnimation();
                        }
                        // Cleared for both success and failure so the player can collect again.
                        pendingCollectCommand = null;


                        if (response.Status == 0)
                        {
                            if (Owner != null)
                            {
                                // When the tap was off the entity's position, doobers start from
                                // the horizontal tap offset, lowered by the InfoAttach height plus
                                // DOOBER_ICON_OFFSET; the vertical tap difference is dropped. For
                                // example, tap (12,0,7), position (10,0,5) and InfoAttach y 40
                                // give a start offset of (2,-65,2).
                                if (groundPos != Owner.Transform.position)
                                {
                                    Vector3 doobersStartPosition = groundPos - Owner.Transform.position;

                                    float yOffset = Owner.SceneObject.ActiveObject.InfoAttach == null ? 0.0f : Owner.SceneObject.ActiveObject.InfoAttach.position.y + DOOBER_ICON_OFFSET;

                                    Service.Get<ScreenManager>().CreateMultipleDoobers(Owner.SceneObject, response.Rewards(), new Vector3(doobersStartPosition.x, -yOffset, doobersStartPosition.z));
                                }
                                else
                                {
                                    Service.Get<ScreenManager>().CreateMultipleDoobers(Owner.SceneObject, response.Rewards());
                                }

                                if (Owner.IsChest && indicatorModule != null)
                                {
                                    indicatorModule.DestroyTreasureChestIndicator();
                                }

                                Log.Info("Server API - Successfully collected from entity {0}", Owner.ServerInstanceId);
                                if (!Owner.IsChest && !Owner.IsSpawnable && events != null)
                                {
                                    events.FireEvent(GameEventType.COLLECT_FROM_ENTITY, Owner.UID);
                                }

                                // The rewards from the server reply are passed on for logging and
                                // the move to Wait.
                                FinishCollect(response.Rewards());
                            }
                            else
                            {
                                // Without an owner only the doobers are shown, at the cached spot,
                                // and the state machine is not advanced.
                                Service.Get<ScreenManager>().CreateMultipleDoobers(constructPosition, constructName, response.Rewards());
                            }
                        }
                        else
                        {
                            // Failure leaves the state unchanged and reports the status with the
                            // UID, or the cached name when Owner is null.
                            Service.Get<IServerAPI>().ServerError(string.Format("Failed to collect from entity {0}.", Owner != null ? Owner.UID : constructName), response.Status);
                        }
                    
                    });


                Service.Get<IServerAPI>().Sync(pendingCollectCommand);
            }
            else
            {
                Log.Info("ignoring duplicate Collect on entity {0}", Owner.UID);
            }
        }

        /// <summary>
        /// Logs the given rewards to BI when there is a current step, then hands the next move to
        /// the state machine.
        /// </summary>
        public void FinishCollect(IEnumerable<string> actualRewards)
        {
            BI bi = Service.Get<BI>();
            if (bi != null && Owner.CurrentSequenceStep != null)
            {
                bi.SendInAppCurrencyActionMultiple(actualRewards, Owner.UID, 1, Owner.Item.GetEventOrContentGroup, "entity_collect", "consumable", false);
            }

            // if the collect step doesn't have a wait after, it'll jump to ready if it exists, else iterate sequence step to a new running one.
            fsm.ProgressState(EntityState.Wait);
        }

        /// <summary>
        /// Moves from Wait back to Ready, closing the cycle that StartAction began.
        /// </summary>
        public void CooldownExpired()
        {
            // Done waiting, go back to ready state
            fsm.ProgressState(EntityState.Ready);
        }

        public string CurrentActionEndItemIcon { get { return CurrentSequenceStep.RewardIcon; } }

        /// <summary>
        /// Each is non-null while its request awaits a server reply; the reply callback sets it
        /// back to null, and the matching method ignores new calls until then.
        /// </summary>
        PlayerEntityCollectCommand pendingCollectCommand;
        PlayerEntitySpeedUpCommand pendingPlayerEntitySpeedUpCommand;

        #region Action Timed Event Wrappers

        /// <summary>
        /// Added to the InfoAttach height when lowering the doober start point in Collect.
        /// </summary>
        int DOOBER_ICON_OFFSET = 25;

        #endregion
        #endregion
        #region Action Helpers

        /// <summary>
        /// The timed event finishes the action as an unpaid success when it fires. Time goes to
        /// StartTimedEvent and duration is stored on the event, so ActiveActionDuration reports the
        /// duration even when the event was started with a different time.
        /// </summary>
        internal void StartActionTimer(float time, float duration)
        {
            activeAction = Service.Get<GameEvents>().StartTimedEvent(time, () => FinishAction(true, false));
            activeAction.Duration = duration;
        }

        /// <summary>
        /// Nulling activeAction afterwards makes the timing properties and SpeedUpCost report no
        /// running action.
        /// </summary>
        internal void StopActionTimer()
        {
            if(activeAction != null)
            {
                Service.Get<GameEvents>().StopTimedEvent(activeAction);
                activeAction = null;
            }            
        }

        /// <summary>
        /// Order matters: the sequence instance is updated, the forced failed finish moves the
        /// machine to Ready, and InitStateMachine then sets up Ready again through InitState.
        /// </summary>
        public void Reset()
        {
            // reset changes on IP unlocks
            ItemInstance.UpdateSequenceInstance();

            // start action by finishing it forcefully
            FinishAction(false, false);

            InitStateMachine();
        }
        #endregion
    }
}
