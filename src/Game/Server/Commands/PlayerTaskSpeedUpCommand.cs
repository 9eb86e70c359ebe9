/*
 * Sends a request to finish an active task early by paying its speed-up cost, and can simulate the
 * server's answer. SimulateResponse looks the task up among the TaskModule's active tasks, parses
 * its SpeedUpCost and subtracts the parsed amount from the parsed scalar.
 */
using System;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Boomlagoon.JSON;
using Princess.Game.Player.Module;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils;

namespace Princess.Game.Server.Commands
{
	public class PlayerTaskSpeedUpCommand : GameCommand<PlayerTaskSpeedUpRequest, PlayerTaskSpeedUpResponse>
	{
		public const string ACTION = "player.task.speedUp";


		public PlayerTaskSpeedUpCommand (string taskUid, string playerId, OnCompleteCallback callback) : base("player.task.speedUp", new PlayerTaskSpeedUpRequest(), new PlayerTaskSpeedUpResponse())
		{
			Request.TaskUid = taskUid;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override Princess.Game.Server.Veltanor.TransferObjects.Response.CommandResponse SimulateResponse ()
		{
			TaskModule tm = Service.Get<GamePlayer>().GetModule<TaskModule>();
			TaskItem.Instance ti = null;
			// TryGetValue leaves ti null when the uid is absent, which sends execution to the
			// failure branch below.
			tm.ActiveTasks.TryGetValue(Request.TaskUid,out ti);

			if(ti != null)
			{
				string cost = ti.SpeedUpCost;
				int amount;
				string scalar;
				GameData.ScalarOperation operation;
				GameData.ParseReward(cost,out amount, out scalar, out operation);

				// The amount is negated to charge it, so a cost that parses to 5 of some scalar
				// records a change of -5.
				Response.Messages.Delta.ModifyScalar(scalar,-amount);
			}
			else
			{
				// An unknown task gives status 1001 and an empty delta.
				Response.Status = 1001;
			}
			return Response;
		}
		 
	}


	public class PlayerTaskSpeedUpRequest : PlayerIdRequest
	{

		public String TaskUid { get; set; }

		public PlayerTaskSpeedUpRequest() : base() 
		{
		}

		public override JSONObject ToJson()
		{
			var json = new JSONObject();
			json["playerId"] = PlayerId;
			if (TaskUid != null)
			{
				json["taskUid"] = TaskUid;
			}
			return json;
		}
	}




	public class PlayerTaskSpeedUpResponse : Princess.Game.Server.Veltanor.TransferObjects.Response.CommandResponse
	{


		public PlayerTaskSpeedUpResponse() : base() 
		{
		}

		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
