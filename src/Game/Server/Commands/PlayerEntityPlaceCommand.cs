/*
 * Sends a request to place an entity on a map tile. The simulated response is returned with no
 * delta, so nothing changes locally through the response.
 */
using System;
using UnityEngine;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils;
using Princess.Game.Player;
using Princess.Game.World;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityPlaceCommand : GameCommand<PlayerEntityPlaceRequest, PlayerEntityPlaceResponse>
	{
		public const string ACTION = "player.entity.place";


		/// <summary>
		/// The tile array is stored as given, not copied, so later changes the caller makes to it
		/// show up in the request.
		/// </summary>
		public PlayerEntityPlaceCommand (long entityId, int[] tile, string playerId, OnCompleteCallback callback) : base("player.entity.place", new PlayerEntityPlaceRequest(), new PlayerEntityPlaceResponse())
		{
			Request.EntityId = entityId;
			Request.Tile = tile;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			return Response;
		}
		 
	}


	public class PlayerEntityPlaceRequest : PlayerIdRequest
	{

		public Int64 EntityId { get; set; }

		public int[] Tile { get; set; }

		public PlayerEntityPlaceRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			json["entityId"] = this.EntityId;
			if (Tile != null)
			{
				// Only the first two entries of Tile are sent, as one string such as "[3,5]"
				// rather than a JSON array, so Tile needs at least two entries.
				json["tile"] = string.Format ("[{0},{1}]",Tile[0],Tile[1]);
			}
			return json;
		}
	}




	public class PlayerEntityPlaceResponse : CommandResponse
	{


		public PlayerEntityPlaceResponse() : base() 
		{
		}

		
		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
