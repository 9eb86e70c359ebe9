/*
 * Sends a request to unlock a character through a character-unlock item, and can simulate the
 * server's answer. SimulateResponse looks up the unlock item and its character in GameData and
 * charges the cost scaled by the character's relative unlock level. It then grants the item's
 * rewards to both the delta and the reward list, and marks the character unlocked when the item
 * carries the @UNLOCK tag. OnFailure accepts status 1011 as Ok and passes any other status to the
 * base command.
 */
using System;
using UnityEngine;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils.Diagnostics;
using Princess.Utils;
using Princess.Game.Data;
using Princess.Game.Data.Items;

namespace Princess.Game.Server.Commands
{
	public class PlayerCharacterUnlockCommand : GameCommand<PlayerCharacterUnlockRequest, PlayerCharacterUnlockResponse>
	{
		public const string ACTION = "player.character.unlock";


		public PlayerCharacterUnlockCommand (string characterUnlockUid, string playerId, OnCompleteCallback callback) : base("player.character.unlock", new PlayerCharacterUnlockRequest(), new PlayerCharacterUnlockResponse())
		{
			Request.CharacterUnlockUid = characterUnlockUid;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			CharacterUnlockItem item;
			// The unlock item must exist and name a character that also exists, because both
			// results are read straight away.
			Service.Get<GameData>().TryGetItem<CharacterUnlockItem>(Request.CharacterUnlockUid,out item);
			CharacterItem character;
			Service.Get<GameData>().TryGetItem<CharacterItem>(item.CharacterUid ,out character);
			var cost = item.GetScaledCost(character.RelativeUnlockLevel);
			// The cost is applied with the flag set to false, while the rewards on the next line
			// use ApplyRewardScalars' default flag.
			Response.Messages.Delta.ApplyRewardScalars(cost, false);
			Response.Messages.Delta.ApplyRewardScalars(item.Rewards);
			Response.Messages.Rewards.AddValueKeyPairs(item.Rewards);

			if(item.HasTag("@UNLOCK"))
			{
				Response.Messages.Delta.SetScalar(item.CharacterUid,1);
			}

			return Response;
		}

		public override OnCompleteAction OnFailure (uint status)
		{
			if(status == 1011)
			{
				return OnCompleteAction.Ok;
			}
			return base.OnFailure (status);
		}
		 
	}


	public class PlayerCharacterUnlockRequest : PlayerIdRequest
	{

		public String CharacterUnlockUid { get; set; }

		public PlayerCharacterUnlockRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			if (CharacterUnlockUid != null)
			{
				json["characterUnlockUid"] = this.CharacterUnlockUid;
			}
			return json;
		}
	}




	public class PlayerCharacterUnlockResponse : CommandResponse
	{


		public PlayerCharacterUnlockResponse() : base() 
		{
		}

		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
