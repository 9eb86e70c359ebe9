/*
 * Sends a request to change a character's outfit, and the simulated response is returned unchanged
 * with no delta. Unlike the other commands in these files, the constructor takes no player id and
 * reads it from the GamePlayer service itself. The character and outfit uids are each left out of
 * the JSON when null.
 */
using System;
using Princess.Game.Player;
using Princess.Game.Data.Items;
using Princess.Utils.Diagnostics;
using Princess.Game.Data;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils;
using Princess.Game.World;
using Princess.Game.World.Module;
using UnityEngine;

namespace Princess.Game.Server.Commands
{
	public class PlayerOutfitChangeCommand : GameCommand<PlayerOutfitChangeRequest, PlayerOutfitChangeResponse>
	{
		public const string ACTION = "player.outfit.change";


		public PlayerOutfitChangeCommand(string characterUid,string outfitUid, OnCompleteCallback callback) : base("player.outfit.change", new PlayerOutfitChangeRequest(), new PlayerOutfitChangeResponse())
		{
			Request.CharacterUid = characterUid;
			Request.OutfitUid = outfitUid;
			// GamePlayer must be registered before construction, because the id is read here when
			// the command is built.
			Request.PlayerId = Service.Get<GamePlayer>().PlayerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse()
		{ 
			return Response;
		}
	}


	public class PlayerOutfitChangeRequest : PlayerIdRequest
	{

		public String CharacterUid { get; set; }
		public String OutfitUid { get; set; }

		public PlayerOutfitChangeRequest() : base() 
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
			if (OutfitUid != null)
			{
				json["outfitUid"] = this.OutfitUid;
			}
			return json;
		}
	}




	/// <summary>
	/// There is no FromJson override, so parsing uses the inherited CommandResponse behaviour.
	/// </summary>
	public class PlayerOutfitChangeResponse : CommandResponse
	{


		public PlayerOutfitChangeResponse() : base() 
		{
		}

	}
}
