/*
 * Sends a cheat request that sets one named player scalar to an absolute value instead of adding
 * to it. The constructor copies the arguments into the request and registers the callback, and
 * SimulateResponse mirrors the server by writing a SetScalar entry into the response delta.
 */
using System;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class CheatsPlayerSetScalarCommand : GameCommand<CheatsPlayerSetScalarRequest, CheatsPlayerSetScalarResponse>
	{
		public const string ACTION = "cheats.player.setScalar";


		public CheatsPlayerSetScalarCommand (long value, string uid, string playerId, OnCompleteCallback callback) : base("cheats.player.setScalar", new CheatsPlayerSetScalarRequest(), new CheatsPlayerSetScalarResponse())
		{
			Request.Value = value;
			Request.Scalar = uid;
			Request.PlayerId = playerId;
			AddCompleteCallback(callback);
		}

		public override CommandResponse SimulateResponse ()
		{
			// The delta records the new value directly, so the result does not depend on the
			// scalar's previous value.
			Response.Messages.Delta.SetScalar (Request.Scalar, Request.Value);
			return Response;
		}
		 
	}


	public class CheatsPlayerSetScalarRequest : PlayerIdRequest
	{

		public Int64 Value { get; set; }
		public String Scalar { get; set; }

		public CheatsPlayerSetScalarRequest() : base() 
		{
		}

		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject json = new Boomlagoon.JSON.JSONObject();
			json["playerId"] = this.PlayerId;
			json["value"] = this.Value;
			// A null scalar name is left out of the JSON, while value and playerId are always
			// written.
			if (Scalar != null)
			{
				json["scalar"] = this.Scalar;
			}
			return json;
		}
	}




	public class CheatsPlayerSetScalarResponse : CommandResponse
	{


		public CheatsPlayerSetScalarResponse() : base() 
		{
		}

		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			base.FromJson(json);

		}


	}
}
