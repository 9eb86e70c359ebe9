/*
 * Holds the client id for the game services plugin and converts it to and from a JSON object under
 * the single key "clientId".
 */
using Princess.Game.Flow.GameState;
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class GameServicesPluginConfig : PluginConfig
	{
		public string ClientId = string.Empty;
		
		public static string ConfigId
		{
			get { return "GameServices"; }
		}
		
		public override JSONObject ToJson()
		{
			var json = new JSONObject ();
			json["clientId"] = this.ClientId;
			return json;
		}

		public override void FromJson (JSONObject json)
		{
			this.ClientId = (string)json["clientId"];
		}
	}	
}
