/*
 * Sends a cheat request that adds a signed amount to one named player scalar, and can mimic the
 * server's answer locally. The constructor fills the request, SimulateResponse writes the same
 * change into the response delta, and the static ModifyScalar helper builds the command for the
 * current player and queues it on the server API. The request's JSON leaves out the scalar name
 * when it is null.
 */
using System;
using Princess.Utils;
using Princess.Game.Player;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class CheatsPlayerModifyScalarCommand : GameCommand<CheatsPlayerModifyScalarRequest, CheatsPlayerModifyScalarResponse>
	{
		public const string ACTION = "cheats.player.modifyScalar";
		private static OnCompleteCallback mi;


		public CheatsPlayerModifyScalarCommand (long value, string uid, string playerId, OnCompleteCallback callback) : base("cheats.player.modifyScalar", new CheatsPlayerModifyScalarRequest(), new CheatsPlayerModifyScalarResponse())
		{
			Request.Value = value;
			Request.Scalar = uid;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			Response.Messages.Delta.ModifyScalar( Request.Scalar, Request.Value);
			return Response;
		}


		/// <summary>
		/// Reads the player id from the GamePlayer service when called, so that service must
		/// already be registered. The callback only logs on status 0, and every other status is
		/// passed to ServerError.
		/// </summary>
		public static void ModifyScalar( long value, string uid )
		{
			var playerId = Service.Get<GamePlayer>().PlayerId;
			CheatsPlayerModifyScalarCommand mi = new CheatsPlayerModifyScalarCommand(value,uid, playerId, response => 
				{
					if (response.Status == 0 )
					{
						Log.Info("Server API - CheatsPlayerModifyScalarCommand responded with status code {0}", response.Status);
						return;
					}
					Service.Get<IServerAPI>().ServerError ("CheatsPlayerModifyScalarCommand failed", response.Status);
				});
			Service.Get<IServerAPI>().Enqueue( mi );
		}
	}


	public class CheatsPlayerModifyScalarRequest : PlayerIdRequest
	{

		public Int64 Value { get; set; }
		public String Scalar { get; set; }

		public CheatsPlayerModifyScalarRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			json["value"] = this.Value;
			// A null scalar name is left out of the JSON rather than sent as null.
			if (Scalar != null)
			{
				json["scalar"] = this.Scalar;
			}
			return json;
		}
	}




	public class CheatsPlayerModifyScalarResponse : CommandResponse
	{


		public CheatsPlayerModifyScalarResponse() : base() 
		{
		}

		
		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
