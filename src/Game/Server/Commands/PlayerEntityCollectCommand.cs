/*
 * Sends a request to collect from a placed entity and can simulate the server's answer by stepping
 * the entity's sequence state machine. SimulateResponse finds the entity by its server instance id
 * and passes it to the static SimulateEntityCollectResponse, which fills whatever response it is
 * given. Each collect counts one repeat of the current step. A finished step grants its filtered
 * rewards, and a finished sequence runs the end action SPAWN=, DIE or UNLOCK.
 */
using System;
using UnityEngine;
using Princess.Game.Player;
using Princess.Game.World;
using Princess.Utils;
using Princess.Game.World.Module;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor;
using Princess.Game.Data;
using Princess.Game.Events;
using System.Collections.Generic;
using Princess.Game.Data.Items;


namespace Princess.Game.Server.Commands
{
	public class PlayerEntityCollectCommand : GameCommand<PlayerEntityCollectRequest, PlayerEntityCollectResponse>
	{
		public const string ACTION = "player.entity.collect";


		public PlayerEntityCollectCommand (long entityId, string playerId, OnCompleteCallback callback) : base("player.entity.collect", new PlayerEntityCollectRequest(), new PlayerEntityCollectResponse())
		{
			Request.EntityId = entityId;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			Entity entity = Service.Get<Location>().GetEntityByServerInstanceId(Request.EntityId);
			// An unknown id is logged, and the response is returned unchanged with no delta.
			if(entity == null)
			{
				Log.Error("PlayerEntityCollectCommand: unable find entity with serverId: {0}", Request.EntityId);
				return Response;
			}
			return SimulateEntityCollectResponse(Response,entity);
		}

		public static CommandResponse SimulateEntityCollectResponse(CommandResponse Response,Entity entity)
		{
			// Builds a server-side view of the entity; the helpers below advance and reset its
			// SequenceState counters.
			EntityServerData serverEntity = ServerAPISimulation.BuildServerEntity(entity);
			if (entity.HasStateMachine)
			{
				if(HasCompletedSequenceStep(entity,serverEntity))
				{
					List<string> filteredRewards = GetFilteredRewards(entity);
					Response.Messages.Delta.ApplyRewardScalars(filteredRewards);
					Response.Messages.Rewards.AddValueKeyPairs(filteredRewards);
				}
				// This runs after the step test, which may just have advanced the step index, so
				// the final repeat of the last step also completes the sequence in the same call.
				if (HasCompletedSequence(entity,serverEntity))
				{
					if (IsEndAction(entity,"SPAWN="))
					{
						ServerAPISimulation.SimulateEntityRemoval(Response,serverEntity);
						ServerAPISimulation.SimulateEntityCreation(Response,GetUIDfromEndAction(entity),entity);
					}
					else if (IsEndAction(entity, "DIE"))
					{
						// The collect event fires only for spawnable entities, and only when the
						// GameEvents service is available.
						if (entity.IsSpawnable)
						{
							var ge = Service.Get<GameEvents>();
							if (ge != null)
							{
								ge.FireEvent(GameEventType.COLLECT_FROM_ENTITY, new object[] {entity.UID, entity.IsSpawnable});
							}
						}	
						ServerAPISimulation.SimulateEntityRemoval(Response,serverEntity);
					}
					else if (IsEndAction(entity, "UNLOCK"))
					{
						ChunkItem chunk = Service.Get<GameData>().GetItem<ChunkItem>(entity.UID);
						if (chunk != null)
						{
							Response.Messages.Delta.SetScalar(chunk.LockedStateScalar,0);
							Response.Messages.Delta.ApplyRewardScalars(chunk.UnlockReward);
							Response.Messages.Rewards.AddValueKeyPairs(chunk.UnlockReward);
						}

					}
				}
			}
			return Response;
		}

		private static List<string> GetFilteredRewards(Entity entity)
		{
			PlayerData pd = Service.Get<PlayerData>();
			List<string> filteredRewards;
			// The current step's rewards are filtered by PlayerData using the step's action time,
			// truncated to int, and the item's weighted-reward flag.
			pd.FilterRewardList(entity.StateMachine.CurrentSequenceStep.Rewards, out filteredRewards, (int)entity.StateMachine.CurrentSequenceStep.ActionTime, entity.Item.HasWeightedReward);
			return filteredRewards;
		}

		private static bool IsEndAction(Entity entity, string endActionStr)
		{
			return entity.StateMachine.ItemInstance.SequenceInstance.item.endAction.FastStartsWith(endActionStr);
		}

		private static string GetUIDfromEndAction(Entity entity)
		{
			// An end action "SPAWN=x" gives "x", and anything after a second '=' is dropped.
			string[] strArray = entity.StateMachine.ItemInstance.SequenceInstance.item.endAction.Split('=');
			return strArray[1];
		}

		private static bool HasCompletedSequenceStep(Entity entity, EntityServerData serverEntity)
		{
			int stepReqCount = entity.StateMachine.ItemInstance.CurrentSequenceStep.item.RepeatCount;
			int currentStepCount;
			// The repeat counter is incremented before the comparison. With RepeatCount 3, the
			// first two collects return false, and the third resets the counter to 0, moves to the
			// next step and returns true.
			if ((currentStepCount = ++serverEntity.SequenceState.CurrentSequenceStepCount) >= stepReqCount)
			{
				serverEntity.SequenceState.CurrentSequenceStepCount = 0;
				serverEntity.SequenceState.CurrentSequenceStepIndex++;
				return true;
			}
			return false;
		}
		private static bool HasCompletedSequence(Entity entity, EntityServerData serverEntity)
		{
			int stepsReqCount = entity.StateMachine.ItemInstance.SequenceInstance.stepInstances.Count;
			int currentStep = serverEntity.SequenceState.CurrentSequenceStepIndex;
			// Once the step index reaches the number of steps, it wraps back to 0 so the sequence
			// can start over.
			if (currentStep >= stepsReqCount)
			{
				serverEntity.SequenceState.CurrentSequenceStepIndex = 0;
				return true;
			}
			return false;
		}
	}


	public class PlayerEntityCollectRequest : PlayerIdRequest
	{

		public Int64 EntityId { get; set; }

		public PlayerEntityCollectRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			json["entityId"] = this.EntityId;
			return json;
		}
	}




	public class PlayerEntityCollectResponse : CommandResponse
	{


		public PlayerEntityCollectResponse() : base() 
		{
		}

		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
