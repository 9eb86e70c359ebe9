/*
 * Sends the player's client settings object under the settings field. The simulated reply is the
 * empty response unchanged, so simulation adds no delta.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerClientSettingsSetCommand : GameCommand<PlayerClientSettingsSetRequest, PlayerClientSettingsSetResponse>
	{
		public const string ACTION = "player.client.settings.set";
		
		public PlayerClientSettingsSetCommand(JSONObject settings, string playerId, AbstractCommand<PlayerClientSettingsSetRequest, PlayerClientSettingsSetResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerClientSettingsSetRequest(), new PlayerClientSettingsSetResponse())
		{
			Request.Settings = settings;
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandResponse SimulateResponse()
		{
			return Response;
		}
	}
	
	public class PlayerClientSettingsSetRequest : PlayerIdRequest
	{
		public PlayerClientSettingsSetRequest()
		{
			
		}
		
		public JSONObject Settings { get; set; }
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"]  	 = PlayerId;
			// Written without a null check, unlike the optional string fields in the other
			// requests here.
			json["settings"] = Settings;
			
			return json;
		}
	}
	
	public class PlayerClientSettingsSetResponse : CommandResponse
	{
		public PlayerClientSettingsSetResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
