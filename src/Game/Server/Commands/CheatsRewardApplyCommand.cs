/*
 * Sends a test request that grants a reward string to a player, and can simulate the server's
 * answer. SimulateResponse breaks the string into space-separated tokens, parses each one with
 * GameData.ParseReward and adds each parsed amount to its scalar in the response delta.
 */
using System;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Utils;

namespace Princess.Game.Server.Commands
{
	public class CheatsRewardApplyCommand : GameCommand<TestRewardApplyRequest, TestRewardApplyResponse>
	{
		public const string ACTION = "test.reward.apply";


		public CheatsRewardApplyCommand (string reward, string playerId, OnCompleteCallback callback) : base("test.reward.apply", new TestRewardApplyRequest(), new TestRewardApplyResponse())
		{
			Request.Reward = reward;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			// Reward must be non-null here. Because the split is on a single space, doubled spaces
			// produce empty tokens, and these still go through ParseReward.
			string[] rewards = Request.Reward.Split(' ');
			foreach(string reward in rewards)
			{
				int amount;
				string scalar;
				GameData.ScalarOperation operation;
				GameData.ParseReward(reward,out amount,out scalar,out operation);
				Response.Messages.Delta.ModifyScalar(scalar,amount);
			}
			return Response;
		}
		 
	}


	public class TestRewardApplyRequest : PlayerIdRequest
	{

		public String Reward { get; set; }

		public TestRewardApplyRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			// The request sends the whole reward string as one field, unlike the token-by-token
			// simulation, and leaves it out when null.
			if (Reward != null)
			{
				json["reward"] = this.Reward;
			}
			return json;
		}
	}




	public class TestRewardApplyResponse : CommandResponse
	{


		public TestRewardApplyResponse() : base() 
		{
		}

		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
