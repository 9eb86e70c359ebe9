/*
 * Sends the player's age as a string. When simulated, it writes the parsed age straight onto the
 * GamePlayer service rather than adding anything to the response delta.
 */
using Boomlagoon.JSON;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;

namespace Princess.Game.Server.Commands
{
	public class PlayerAgeSetCommand : GameCommand<PlayerAgeSetRequest, PlayerAgeSetResponse>
	{
		public const string ACTION = "player.age.set";
		
		public PlayerAgeSetCommand(string age, string playerId, AbstractCommand<PlayerAgeSetRequest, PlayerAgeSetResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerAgeSetRequest(), new PlayerAgeSetResponse())
		{
			Request.Age    = age;
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandResponse SimulateResponse()
		{
			// Age is already a string, so ToString does not change it. A null Age throws here, and
			// text that is not a whole number makes int.Parse throw.
			Service.Get<GamePlayer>().Age         = int.Parse(Request.Age.ToString());
			
			return Response;
		}
	}
	
	public class PlayerAgeSetRequest : PlayerIdRequest
	{
		public PlayerAgeSetRequest()
		{
			
		}
		
		public string Age { get; set; }
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"]  	 = PlayerId;
			
			// A null age is left out of the payload instead of being sent as a null field.
			if(Age != null)
				json["age"] = Age;

			return json;
		}
	}
	
	public class PlayerAgeSetResponse : CommandResponse
	{
		public PlayerAgeSetResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
