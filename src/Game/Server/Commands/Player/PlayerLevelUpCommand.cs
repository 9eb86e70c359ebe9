/*
 * Sends a player's level-up request and, when simulated, predicts the resulting scalar changes. It
 * looks up the graduation data for the player's last server-known level and passes each listed
 * reward to ModifyScalar on the response delta. It then adds 1 to the level scalar.
 */
using Boomlagoon.JSON;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;

namespace Princess.Game.Server.Commands.Player
{
	public class PlayerLevelUpCommand : GameCommand<PlayerLevelUpRequest, PlayerLevelUpResponse>
	{
		public const string ACTION = "player.levelUp";
		
		public PlayerLevelUpCommand(string playerId, AbstractCommand<PlayerLevelUpRequest, PlayerLevelUpResponse>.OnCompleteCallback callback)
			: base(ACTION, new PlayerLevelUpRequest(), new PlayerLevelUpResponse())
		{
			Request.PlayerId = playerId;
			AddCompleteCallback( callback );
		}
		
		public override CommandResponse SimulateResponse()
		{
			PlayerData data = Service.Get<PlayerData>();
			LevelGraduationItem lgItem;
			// Keyed by the last value of level known from the server. If no graduation entry
			// exists, no rewards are added, but the level still goes up by 1.
			if(Service.Get<GameData>().TryGetLevelGraduationData(data.GetLastKnownServerScalar("level"), out lgItem))
			{
				int value = 0;
				string uid = string.Empty;
				GameData.ScalarOperation op;
				foreach(string reward in lgItem.Rewards)
				{
					// Each reward string is parsed into a value, a scalar uid and an operation;
					// only the value and uid are passed on below.
					GameData.ParseReward(reward, out value, out uid, out op);
					Response.Messages.Delta.ModifyScalar(uid, value);
				}
			}
			
			// Added after the rewards, so the rewards come from the level being left. For example,
			// leaving level 4 applies level 4's rewards, then adds 1.
			Response.Messages.Delta.ModifyScalar("level", 1);
			
			return Response;
		}
	}
	
	public class PlayerLevelUpRequest : PlayerIdRequest
	{
		public PlayerLevelUpRequest()
		{
			
		}
		
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			
			json["playerId"]  	 = PlayerId;
			
			return json;
		}
	}
	
	public class PlayerLevelUpResponse : CommandResponse
	{
		public PlayerLevelUpResponse() { }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
