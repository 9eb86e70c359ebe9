/*
 * Sends a request to move a task into a new state and can simulate the server's answer.
 * SimulateResponse rejects an Uninitialized state, or a task not among the active tasks, with
 * status 1001, and otherwise shifts the task's scalar to the requested state. Entering Begin
 * charges the outfit reward's cost while that outfit's scalar is below 2. Entering Collect grants
 * the task rewards and character XP, unless the outfit scalar is still below 2, in which case it
 * only raises that scalar to 2.
 */
using System;
using System.Collections.Generic;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Boomlagoon.JSON;
using Princess.Game.Player.Module;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.World;
using Princess.Game.World.Module;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerTaskStateSetCommand : GameCommand<PlayerTaskStateSetRequest, PlayerTaskStateSetResponse>
	{
		public const string ACTION = "player.task.state.set";


		public PlayerTaskStateSetCommand(string taskUid, int taskState, string playerId, OnCompleteCallback callback) : base("player.task.state.set", new PlayerTaskStateSetRequest(), new PlayerTaskStateSetResponse())
		{
			Request.TaskUid = taskUid;
			Request.TaskState = taskState;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse()
		{
			// Status starts at 0 and is overwritten only by the two early returns.
			Response.Status = 0;

			TaskItem.TaskState state = (TaskItem.TaskState)Request.TaskState;
			if(state == TaskItem.TaskState.Uninitialized)
			{
				Response.Status = 1001;
				return Response;
			}

			TaskModule tm = Service.Get<GamePlayer>().GetModule<TaskModule>();
			TaskItem.Instance task = null;
			tm.ActiveTasks.TryGetValue(Request.TaskUid,out task);

			if (task == null)
			{
				Response.Status = 1001;
				return Response;
			}

			// The delta is the requested state minus the last known server value, so the scalar
			// ends at the requested state: a last known 1 and a request of 3 give +2.
			Response.Messages.Delta.ModifyScalar(task.Item.Uid,Request.TaskState - Service.Get<PlayerData>().GetLastKnownServerScalar(task.Item.Uid,null));

			// Only Begin and Collect have extra effects, and other states change just the task
			// scalar.
			switch((TaskItem.TaskState)Request.TaskState)
			{
				case TaskItem.TaskState.Begin:
				{
					if(!String.IsNullOrEmpty(task.Item.OutfitReward) && Service.Get<PlayerData>().GetLastKnownServerScalar(task.Item.OutfitReward,null) < 2)
					{
						// Finds the outfit's character and that character's first entity in the
						// current Location, so that entity must exist and have an
						// EntityCharacterModule.
						string characterUid = Service.Get<GameData>().GetItem<OutfitItem>(task.Item.OutfitReward).Character;
						Entity entity = Service.Get<Location>().GetFirstEntity(characterUid);
						EntityCharacterModule charModule = entity.GetModule<EntityCharacterModule>();
						OutfitItem.Instance outfit = null;
						if (charModule.TryGetOutfit(task.Item.OutfitReward, out outfit))
						{
							Response.Messages.Delta.ApplyRewardScalars(outfit.ScaledCost,false);
						}
					}
				}
				break;
				case TaskItem.TaskState.Collect:
				{
					if(!String.IsNullOrEmpty(task.Item.OutfitReward))
					{
						bool characterOutfit = Service.Get<PlayerData>().GetLastKnownServerScalar(task.Item.OutfitReward,null) >= 2;
						if (characterOutfit)
						{
							RewardTask(task);
						}
						else
						{
							// Raises the outfit scalar to exactly 2, so a last known 0 gives +2,
							// and no task rewards are granted in this call.
							Response.Messages.Delta.ModifyScalar(task.Item.OutfitReward, 2 - Service.Get<PlayerData>().GetLastKnownServerScalar(task.Item.OutfitReward,null));
						}
					}
					else
					{
						RewardTask(task);
					}
				}
				break;
			}

			return Response;
		}

		private void RewardTask(TaskItem.Instance task)
		{
			PlayerData pd = Service.Get<PlayerData>();
			List<string> rewards;
			// Rewards are filtered by the task time, then both listed as rewards and applied with
			// the flag set to true.
			pd.FilterRewardList(task.Item.Rewards, out rewards,task.Item.TaskTime);
			Response.Messages.Rewards.AddValueKeyPairs(rewards);
			Response.Messages.Delta.ApplyRewardScalars(rewards,true);
			// Every character on the task gets the same CharacterXP added to its own XP scalar.
			for(int i=0; i<task.Characters.Count; i++)
			{
				Entity entity = task.Characters[i];
				EntityCharacterModule charModule = entity.GetModule<EntityCharacterModule>();
				string charScalar = charModule.CharXPScalar;
				int xp = task.Item.CharacterXP;
				Response.Messages.Delta.ModifyScalar(charScalar, xp);
			}
		}
	}


	public class PlayerTaskStateSetRequest : PlayerIdRequest
	{

		public String TaskUid { get; set; }
		public int TaskState { get; set; }

		public PlayerTaskStateSetRequest() : base() 
		{
		}

		public override JSONObject ToJson()
		{
			var json = new JSONObject();
			json["playerId"] = PlayerId;
			json["taskState"] = TaskState;
			if (TaskUid != null)
			{
				json["taskUid"] = TaskUid;
			}
			return json;
		}
	}




	public class PlayerTaskStateSetResponse : Princess.Game.Server.Veltanor.TransferObjects.Response.CommandResponse
	{


		public PlayerTaskStateSetResponse() : base() 
		{
		}

		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
