/*
 * Sends a request to level up one character and can simulate the server's answer. SimulateResponse
 * builds the character's level scalar name from its uid and sets that scalar from
 * CharacterLevelUpData.CurrentLevelXp. The request carries only the player id and the character
 * uid, and the uid is left out when null.
 */
using System;
using UnityEngine;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Player;
using Princess.Utils.Diagnostics;
using Princess.Utils;
using Princess.Utils.ObjectModel;
using Princess.Game.Data;
using Princess.Game.Server.Veltanor;
using Princess.Game.Player.Module;
using Princess.Game.Data.Items;
using Princess.Game.World;
using Princess.Game.World.Module;


namespace Princess.Game.Server.Commands
{
	public class PlayerCharacterLevelUpCommand : GameCommand<PlayerCharacterLevelUpRequest, PlayerCharacterLevelUpResponse>
	{
		public const string ACTION = "player.character.levelUp";


		public PlayerCharacterLevelUpCommand (string characterUid, string playerId, OnCompleteCallback callback) : base("player.character.levelUp", new PlayerCharacterLevelUpRequest(), new PlayerCharacterLevelUpResponse())
		{
			Request.CharacterUid = characterUid;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			// The scalar name is the uid with a "_level" suffix, so a uid of "hero" targets the
			// scalar "hero_level".
			string scalar = Request.CharacterUid+"_level";
			int currentXP,xpStart,xpEnd;
			// Only currentXP is used. The level's start and end bounds are fetched but discarded,
			// and the delta sets the level scalar to currentXP outright.
			Service.Get<CharacterLevelUpData>().CurrentLevelXp(Request.CharacterUid,out currentXP,out xpStart,out xpEnd);
			Response.Messages.Delta.SetScalar(scalar,currentXP);
			return Response;
		}
		 
	}


	public class PlayerCharacterLevelUpRequest : PlayerIdRequest
	{

		public String CharacterUid { get; set; }

		public PlayerCharacterLevelUpRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			if (CharacterUid != null)
			{
				json["characterUid"] = this.CharacterUid;
			}
			return json;
		}
	}




	public class PlayerCharacterLevelUpResponse : CommandResponse
	{


		public PlayerCharacterLevelUpResponse() : base() 
		{
		}

		
		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
