/*
 * Tracks where each entity is in its action sequence and hands the behaviour of each state to
 * shared state objects. On a change, the machine calls EndState on the old state, fires its change
 * callback, then calls BeginState on the new one. The state objects sit in one static array
 * indexed by the EntityState value, and ToJson and FromJson use that index to save and restore the
 * state as a number. The second namespace block holds the wait, ready and pause states. Ready
 * opens cost or unlock menus and asks the server to start the action, wait reports the expired
 * cooldown, and pause does nothing.
 */
using System;
using System.Collections.ObjectModel;

using UnityEngine;
using Princess.Game.World;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Game.UX.Screens;


namespace Princess.Game.World.EntityStates
{
	using Princess.Game.Server.Commands;
	using Princess.Game.Server.Veltanor;
	using Princess.Game.Events;
	using Princess.Game.World.Module;

	using Princess.Utils.Json;
	using Boomlagoon.JSON;


	/// <summary>
	/// Represents the state of an Entity over time.
	/// </summary>
	public class EntityStateMachine : IJsonSerializable
	{
		/// <summary>
		/// Shared by every machine and filled by the first constructor, which is why the state
		/// objects hold no per-entity data.
		/// </summary>
		private static EntityStateBase[] stateInstances;
		private		EntityStateBase currentState;
		/// <summary>
		/// Reports Uninitialized until InitState, ProgressState or FromJson sets a state.
		/// </summary>
		public EntityState	CurrentState { get {  return (currentState != null) ? currentState.StateValue : EntityState.Uninitialized; } }

		/// <summary>
		/// initialState is not applied here; the state stays unset until InitState or ProgressState
		/// runs.
		/// </summary>
		public EntityStateMachine(EntityStateMachineModule module, EntityState initialState, Action<EntityState, EntityState, bool> onStateChangeCallback )
		{
			Owner = module;
			this.onStateChangeCallback = onStateChangeCallback;

			if (stateInstances == null)
			{
				//must match EntityState enum order
				stateInstances = new EntityStateBase[]{
					new EntityStateWait(),
					new EntityStateReady(),
					new EntityStateAction(),
					new EntityStateCollect(),
					new EntityStatePause()
				};
			}
		}

		/// <summary>
		/// Does nothing once any state is set, so repeated calls keep the current state.
		/// </summary>
		public void InitState( EntityState initialState )
		{
			if ( currentState == null )
			{
				ProgressState( initialState, false );
			}
		}

		/// <summary>
		/// The first call always enters newStateValue without calling EndState, and reports
		/// Uninitialized as the old state. Later calls need Owner.HasSequence and either a
		/// different state or force. With force the same state is re-entered, running EndState and
		/// BeginState again. The callback fires after the old state ends and before the new one
		/// begins.
		/// </summary>
		public void ProgressState( EntityState newStateValue, bool payToAdvance = false, bool force = false )
		{
			if ( currentState == null )
			{
				if(onStateChangeCallback!=null)
					onStateChangeCallback(EntityState.Uninitialized, newStateValue, false);

				currentState = GetStateInstance(newStateValue);
				currentState.BeginState(this);
			}
			else if(Owner.HasSequence)
			{
				if ( currentState.StateValue != newStateValue || force )
				{
					currentState.EndState(this);
					
					if(onStateChangeCallback != null)
						onStateChangeCallback(currentState != null ? currentState.StateValue : EntityState.Ready, newStateValue, payToAdvance);

					currentState = GetStateInstance(newStateValue);
					currentState.BeginState(this);
				}
			}

		}

		public void UserClicked(Vector3 pos)
		{
			if (currentState != null)
			{
				currentState.UserClicked(this, pos);
			}
		}


		/// <summary>
		/// Uses the enum value as an array index. Negative values fall back to the first instance,
		/// and values past the last instance throw.
		/// </summary>
		private static EntityStateBase GetStateInstance(EntityState stateValue)
		{
			int index = (int)(stateValue);
			return (index >= 0) ? stateInstances[index] : stateInstances[0];
		}

		public EntityStateMachineModule	Owner { get; private set; }

		private Action<EntityState, EntityState, bool> onStateChangeCallback;

		/// <summary>
		/// Non-null while a start request from EntityStateReady.PerformStep is waiting for its
		/// response, which blocks duplicate requests.
		/// </summary>
		public Princess.Game.Server.Commands.PlayerEntityStartCommand pendingPlayerEntityStartCommand;

		/// <summary>
		/// Writes the index of the current state object, or -1 when no state is set.
		/// </summary>
		public JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["state"] = new JSONValue(-1);
			for ( var i=0; i < stateInstances.Length; ++i )
			{
				if ( currentState == stateInstances[i] )
				{
					json["state"] = new JSONValue(i);
					break;
				}
			}

			return json;
		}

		/// <summary>
		/// Restores through ProgressState, so a machine with no state enters the saved value
		/// directly. A saved -1 maps to the first state object.
		/// </summary>
		public void FromJson( JSONObject json )
		{
			if ( json.ContainsKey("state") )
			{
				int state = (int)json["state"];
				// If we allow pause state, this must be removed, because we do not reinitialize into pause state
				ProgressState( (EntityState)state, false );
			}
		}
	}

}
namespace Princess.Game.World.EntityStates
{
	using System;
	using System.Collections.ObjectModel;

	using UnityEngine;
	using Princess.Game.World;
	using Princess.Game.World.Module;
	using Princess.Game.Player;
    using Princess.Game.Player.Module.ProfileModule;
    using Princess.Game.Player.Module.StagingModule;
	using Princess.Utils;
	using Princess.Game.UX;
	using Princess.Game.UX.Screens;
	using Princess.Game.Events;

	using Princess.Game.Server.Commands;
	using Princess.Game.Server.Veltanor;
	using Princess.Game.Server.Veltanor.TransferObjects.Request;
	using Princess.Game.Data;
	using Princess.Game.Data.Items;

	/// <summary>
	/// Every member is empty, so tapping, entering or leaving the pause state has no effect.
	/// </summary>
	public sealed class EntityStatePause : EntityStateBase
	{
		public override EntityState StateValue
		{
			get { return EntityState.Pause; }
		}


		protected override void PerformStep(EntityStateMachine fsm, Vector3 pos)
		{

		}

		public override void BeginState(EntityStateMachine fsm)
		{
		}

		public override void EndState(EntityStateMachine fsm)
		{
		}
	}

	public sealed class EntityStateReady : EntityStateBase
	{
		public override EntityState StateValue
		{
			get { return EntityState.Ready; }
		}


		/// <summary>
		/// The checks run in order and only the first match acts. An entity with a character module
		/// consumes the tap and shows the unlock screen when locked. A chunk shows its unlock
		/// screen, a non-empty cost opens the pay-resource menu, and active tasks show the speed-up
		/// screen. The tap passes to PerformStep only when none of these apply, or when a single
		/// task is already at or past Complete.
		/// </summary>
		protected override bool ShowContextMenu(EntityStateMachine fsm)
		{
			if (fsm == null)
			{
				throw new System.ArgumentNullException("fsm");
			}

			if(fsm.Owner == null)
			{
				throw new System.InvalidOperationException("State machine has no fsm.Owner");
			}

            EntityCharacterModule characterModule = fsm.Owner.Entity.GetModule<EntityCharacterModule>();
            EntityChunkModule chunkModule = fsm.Owner.Entity.GetModule<EntityChunkModule>();
            ReadOnlyCollection<string> cost = fsm.Owner.CurrentSequenceStep.Cost;
            if (characterModule != null)
            {
                if (fsm.Owner.Entity.IsCharacterLocked)
                {
                    characterModule.ShowUnlockScreen();
                }
            }
            else if (chunkModule != null)
            {
                chunkModule.ShowUnlockScreen();
            }
            else if (cost != null && cost.Count > 0)
            {
				PayResourceContextMenu contextMenu =  new PayResourceContextMenu(fsm.Owner.Entity, 
                    cost, 
                    false,
                    false,
                    0,
                    0);

				contextMenu.Title = fsm.Owner.Item.Title;
				// The menu result arrives later through OnModalResult, and the action starts only
				// from OnContextMenuClosed.
				contextMenu.OnModalResult += (result, cookie) => { OnContextMenuClosed(fsm.Owner, result, cookie); };
                
				contextMenu.Load();
            }
            else if (fsm.Owner.Owner.ActiveTasks.Count > 0)
            {
                // we have dyanmic tasks, show the speedup, so long as the player requires them to wait in any of them, we show the speedup screen, if not, we skip.

                if (fsm.Owner.Owner.ActiveTasks.Count == 1)
                {
    				// With one task, a state at or past Complete needs no waiting, so the speed-up
    				// screen is skipped and the tap falls through to PerformStep.
    				foreach(TaskItem.Instance item in fsm.Owner.Owner.ActiveTasks.Values)
    				{
    					if (item.State >= TaskItem.TaskState.Complete)
    					{
    						return false;
    					}
    				}
                }

                Service.Get<ScreenManager>().ShowSpeedUpScreen(fsm.Owner.Entity); 
            }
            else
            {
                // do nothing
                return false;
            }
            return true; // don't bpass the contet menu selection after we show it.
		}

		// User Clicked an interactable entity in READY State
		protected override void PerformStep(EntityStateMachine fsm, Vector3 pos)
		{

            // Only a step whose cost list exists and is empty starts from a tap. Steps with a cost
            // go through the pay menu instead.
            ReadOnlyCollection<string> cost = fsm.Owner.CurrentSequenceStep.Cost;

			if (cost != null && cost.Count == 0)
			{
                // pendingPlayerEntityStartCommand is set before the request is sent and cleared in
                // its response, so taps in between are logged and ignored.
                if (fsm.pendingPlayerEntityStartCommand == null)
                {
                    EntityStateMachineModule owner = fsm.Owner.Entity.GetModule<EntityStateMachineModule>();

                    long serverInstanceId = owner.Entity.ServerInstanceId;
                    string playerId = Service.Get<GamePlayer>().PlayerId;
                    fsm.pendingPlayerEntityStartCommand = new PlayerEntityStartCommand( serverInstanceId, playerId, delegate(PlayerEntityStartResponse response) {
                        fsm.pendingPlayerEntityStartCommand = null;
                        // Status 0 starts the action, and the speed-up screen follows only when
                        // the step has a positive action time. Any other status is logged.
                        if (response.Status == 0u)
                        {
                            float time = owner.CurrentSequenceStep.ActionTime;
                            owner.StartAction();

                            if (time > 0)
                            {
                                ScreenManager scrManager = Service.Get<ScreenManager>();

                                if (scrManager != null)
                                {
                                    scrManager.ShowSpeedUpScreen(fsm.Owner.Entity); 
                                }
                            }
                        }
                        else
                        {
                            Princess.Utils.Diagnostics.Log.Error("EntityStateReady.PerformStep: PlayerEntityStartCommand failed with {0} for {1}", response.Status, fsm.Owner.Owner.UID);
                        }
                    }
                    );
                    IServerAPI server = Service.Get<IServerAPI>();
                    server.Sync(fsm.pendingPlayerEntityStartCommand);
                }
                else
                {
                    Princess.Utils.Diagnostics.Log.Info("PerformStep: ignoring duplicate PlayerEntityStartCommand for {0}", fsm.Owner.Owner.UID);
                }
			}
		}

		public override void BeginState(EntityStateMachine fsm)
		{
			fsm.Owner.TryStartAction();
		}

		public override void EndState(EntityStateMachine fsm)
		{
		}


		// Called when the PayResource screen is closed
		// result is the result of the popup, if they pressed 'yes', it will be true else false
		// payResource is a reference to the PayResourceContextMenu
		private void OnContextMenuClosed(EntityStateMachineModule owner, object result, object cookie)
		{
			// if they pressed Yes and the user can afford it
			if (result != null && (bool)result == true)
			{
				if(owner.CurrentSequenceStep.CanPayCost)
				{
					SendStartEntityActionCommand( owner );
				}
			}
		}

        /// <summary>
        /// Sends the start request for a paid step. On status 0 the resource event fires before
        /// StartAction; otherwise the failure is logged.
        /// </summary>
        private void SendStartEntityActionCommand(EntityStateMachineModule owner)
        {
            // Send this to the server
			string playerId = Service.Get<GamePlayer>().PlayerId;
			long serverInstanceId 	= owner.Entity.ServerInstanceId;

			PlayerEntityStartCommand command = new PlayerEntityStartCommand(serverInstanceId,
													playerId, 
													delegate(PlayerEntityStartResponse response) {
                                                        if (response.Status == 0u)
														{
                                                            
                                                            Service.Get<GameEvents>().FireEvent(GameEventType.RESOURCE_DRAGGED_ON_ENTITY, owner.Item.Uid);
															owner.StartAction();
														}
														else
														{
															Princess.Utils.Diagnostics.Log.Error("Couldn't not start the action for some reason");
														}
													});

			IServerAPI server = Service.Get<IServerAPI>();
			server.Sync(command);
        }
	}


	public sealed class EntityStateWait : EntityStateBase
	{
		public override EntityState StateValue
		{
			get { return EntityState.Wait; }
		}

		protected override void PerformStep(EntityStateMachine fsm, Vector3 pos)
		{
		}

		public override void BeginState(EntityStateMachine fsm)
		{
			// Entering wait tells the owner that its cooldown has expired.
			fsm.Owner.CooldownExpired();
		}

		public override void EndState(EntityStateMachine fsm)
		{
		}
	}

}
