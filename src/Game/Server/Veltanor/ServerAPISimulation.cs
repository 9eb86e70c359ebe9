/*
 * Stands in for the server without any network: every command, whether sent async, queued or sync,
 * gets a locally built response that SimulateCall applies on a later frame. SimulateCall runs the
 * inherited message handling, which applies the response's deltas, then the command's completion
 * callback, and desyncs if that callback asks for it. Login finishes at once with an empty JSON
 * blob, and server time is read from the device clock. Static helpers build entity deltas that
 * simulated commands append to their responses; the base ProcessDelta then applies removals before
 * additions.
 */
using System;

using Boomlagoon.JSON;

using UnityEngine;
using Princess.Game.World;
using Princess.Game.Player;
using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game;
using Princess.Game.Events;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Commands.Player;
using Princess.Game.Data;
using Princess.Game.Data.Items;

namespace Princess.Game.Server.Veltanor
{
    public class ServerAPISimulation : ServerAPI
    {
		#region IServerAPI implementation
		public ServerAPISimulation()
		{
		}
		

		public override event AuthenticationFinishedHandler FinishedAuthentication;
		
		public override void Async(ICommand command)
		{
			CreateResponse(command);
		}
		
		public override void Enqueue(ICommand command)
		{
			CreateResponse(command);
		}
		
		public override void Sync(ICommand command)
		{
			CreateResponse(command);
		}
			
		private void CreateResponse(ICommand command)
		{
			// Deferred commands hand over their response through a callback once it is ready. In
			// both branches SimulateCall is put off to the next frame, so the completion callback
			// never runs inside the Async, Enqueue or Sync call that sent the command.
			if(command.SimulationType == CommandSimulationType.Deferred)
			{
				command.DeferredSimulateResponse(
				delegate(CommandResponse response) {
					Service.Get<GameEvents>().RunNextFrame(
					delegate{
						SimulateCall(command,response);
					});
				});
			}
			else
			{
				CommandResponse response  = command.SimulateResponse();
				Service.Get<GameEvents>().RunNextFrame(
				delegate{
						SimulateCall(command,response);
					});
			}
		}
		
		/// <summary>
		/// Response is assigned before HandleMessages and OnComplete so that the completion
		/// callback can read it. Only ServerStatusCode.SUCCESS counts as success.
		/// </summary>
		protected void SimulateCall(ICommand command, CommandResponse response)
		{
			command.Response = response;
			HandleMessages(response.Messages);
			
			// Invoke the completion callback.
			OnCompleteAction action = command.OnComplete(response.Status == ServerStatusCode.SUCCESS);
			if(action == OnCompleteAction.Desync)
			{
				// The command failed to process correctly. At this point desync the game.
				HandleDesync(DesyncType.CriticalCommandFail,response.Status,string.Empty);
			}
		}
				
		/// <summary>
		/// Nothing happens when no handler is subscribed: LoginResult stays unset and save data is
		/// not initialized. With a handler, status 0 is reported as a successful login.
		/// </summary>
		public override void StartLoginProcess()
		{
			if (FinishedAuthentication != null)
			{
				LoginResult = new LoginResponse();
				LoginResult.ResultJSON = new JSONObject();
				Service.Get<SaveDataManager>().InitializeWithLoginBlob(LoginResult.ResultJSON);
				FinishedAuthentication (0);
			}
		}

		/// <summary>
		/// Each read returns the current device time in seconds, not a counter kept by this class.
		/// </summary>
		public override ulong ServerTime
		{
			get
			{
				return DateUtils.GetNowSeconds();
			}
		}
		
		public override string ServerURLMessage
		{
			get
			{
				return "Simulated Api";
			}
		}

		public override string Version
		{
			get
			{
				return string.Format(
					"[s:sim p:{0}]",
					protocolVersion);
			}
		}
        #endregion

        /// <summary>
        /// Replaces the base replay of pending deltas. A "level" scalar below 1 is treated as a
        /// missing scalar set and filled with defaults.
        /// </summary>
        public override void HandlePendingMessages()
        {
            var playerData = Service.Get<PlayerData>();

            // Patch the scalar array if it's missing.
            if(playerData.GetScalar("level") < 1)
                Service.Get<PlayerData>().ApplyDefaultScalarValues();
        }

		
		/// <summary>
		/// The sign of qty picks the action in ProcessDelta: negative removes the entity, positive
		/// adds it, and zero is ignored.
		/// </summary>
		public static EntityDelta BuildEntityDelta(EntityServerData serverEntity, int qty)
		{
			EntityDelta delta = new EntityDelta
			{
				Key  = serverEntity.Key,
				Qty = qty,
				Entity = serverEntity
			};
			
			return delta;
		}
		
		/// <summary>
		/// Snapshots an existing entity. Sequence state is copied only when the entity has a state
		/// machine; otherwise SequenceState keeps its defaults.
		/// </summary>
		public static EntityServerData BuildServerEntity(Entity entity)
		{
			EntityServerData data = new EntityServerData();
			data.Key = entity.ServerInstanceId;
			data.Uid = entity.Item.Uid;
			data.Rotation = (long)entity.RotationY;
			data.Tile = entity.Tile;

			if (entity.HasStateMachine)
			{
				data.SequenceState.CurrentState = (int)entity.StateMachine.CurrentState;
				data.SequenceState.CurrentSequenceStepIndex = entity.StateMachine.ItemInstance.SequenceInstance.currentStepIndex;
				data.SequenceState.CurrentSequenceStepCount = entity.StateMachine.ItemInstance.CurrentSequenceStep.currentRepeatCount;
			}

			return data;
		}
		
		/// <summary>
		/// Returns null when no Location service is registered, so callers must check the result.
		/// The key is a fresh id taken from the location.
		/// </summary>
		public static EntityServerData BuildServerEntity(string uid, Vector2 tile)
		{
			EntityServerData data = new EntityServerData();
			
			var location = Service.Get<Princess.Game.World.Location>();
			
			if(location == null)
			{
				Princess.Utils.Diagnostics.Log.Error("Location is null");
				return null;
			}
			
			data.Key = location.GetServerEntityIdForNewEntity();
			data.Uid = uid;
			data.Rotation = 0;
			data.Tile = tile;
			
			return data;
		}
		
		public static void SimulateEntityRemoval(CommandResponse Response,
		                          EntityServerData serverEntity)
		{
			Response.Messages.Delta.Entities.Add(
				BuildEntityDelta(serverEntity,-1)
			);
		}
		
		/// <summary>
		/// The added entity takes entityRef's tile, rotation and state, but gets a new key and the
		/// given UID. Nothing is added when GameData is missing.
		/// </summary>
		public static void SimulateEntityCreation(CommandResponse Response,
		                                          string UID,
		                                          Entity entityRef)
		{
			GameData data = Service.Get<GameData>();
			
			if (data != null)
			{ 
				var rewardCharacerTargetUid = data.GetItem<EntityItem>(UID);
				
				// Generate a new key for the reward character if it is required
				
				long rewardServerId = 0;
				// A second id is reserved only for a reward character the player does not own yet.
				// It stays 0 otherwise, and AddEntity in the base class skips a key of 0.
				if (!string.IsNullOrEmpty(rewardCharacerTargetUid.CharacterReward) && 
				    !PlayerHasCharacter(rewardCharacerTargetUid.CharacterReward))
				{
					rewardServerId = Service.Get<Princess.Game.World.Location>().GetServerEntityIdForNewEntity();
				}
				
				var serverEntity =  BuildServerEntity(entityRef);
				serverEntity.Key = Service.Get<Princess.Game.World.Location>().GetServerEntityIdForNewEntity();
				serverEntity.Uid = UID;
				serverEntity.RewardCharacterKey = rewardServerId;
				
				Response.Messages.Delta.Entities.Add(BuildEntityDelta(serverEntity,1));
				
				// Generate a new  character if required, because the uid was changed to the reward
				// character will have the matching uid
				if (!string.IsNullOrEmpty(rewardCharacerTargetUid.CharacterReward) && 
				    !PlayerHasCharacter(rewardCharacerTargetUid.CharacterReward))
				{
					var characterItem = data.GetItem<CharacterItem>(rewardCharacerTargetUid.CharacterReward);
					if (characterItem != null && !characterItem.IsInactiveEventItem)
					{
						var serverCharacter = BuildServerEntity(entityRef);
						serverCharacter.Key = rewardServerId;
						serverCharacter.Uid = rewardCharacerTargetUid.CharacterReward;
						Response.Messages.Delta.Entities.Add(BuildEntityDelta(serverCharacter,1));
					}
				}
			}
		}
        
        /// <summary>
        /// Asks the player's CharacterModule whether the character uid is already owned.
        /// </summary>
        public static bool PlayerHasCharacter(string characterUid)
        {
            GamePlayer player = Service.Get<GamePlayer>();
            var characterData = player.GetModule<Princess.Game.Player.Module.CharacterModule>();
            return characterData.HasCharacter(characterUid);
        }
    }
}
