/*
 * Sends a keep-alive request that carries only the player id. SimulationType is None, and status
 * 99 is treated as Ok while every other failure goes to the base handling.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerKeepAliveCommand : GameCommand<PlayerKeepAliveRequest, PlayerKeepAliveResponse>
	{
		public const string ACTION = "player.keepAlive";
		
		public PlayerKeepAliveCommand(string playerId, AbstractCommand<PlayerKeepAliveRequest, PlayerKeepAliveResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerKeepAliveRequest(), new PlayerKeepAliveResponse())
		{
			// Sets the Token inherited from the base command to null for this request before the
			// request is filled in.
			Token = null;
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandSimulationType SimulationType
		{
			get { return CommandSimulationType.None; }
		}
		
		public override OnCompleteAction OnFailure(uint status)
		{
			// Error codes to be ignored
			switch ( status )
			{
			// Only status 99 is treated as Ok; every other status falls through to the base
			// class's failure handling.
			case 99:
				return OnCompleteAction.Ok;
			default:
				return base.OnFailure(status);
			}
		}
		
		public override CommandResponse SimulateResponse ()
		{
			return Response;
		}
	}
	
	public class PlayerKeepAliveRequest : PlayerIdRequest
	{
		public PlayerKeepAliveRequest()
		{
			
		}
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"] = PlayerId;
			
			return json;
		}
	}
	
	public class PlayerKeepAliveResponse : CommandResponse
	{
		public PlayerKeepAliveResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
