/*
 * Reads the new player's id and secret strings from ResultJSON after base parsing. Both setters
 * are private, so FromJson is the only place they are filled.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class GeneratePlayerResponse : CommandResponse
	{
		#region Public Properties
		public string PlayerId {
			get;
			private set;
		}
		public string Secret {
			get;
			private set;
		}

		#endregion

		#region Parsing JSON
		public override void FromJson(JSONObject json)
		{	
			base.FromJson(json);
			
			PlayerId = (string)ResultJSON["playerId"];
			Secret = (string)ResultJSON["secret"];
		}
		#endregion
	}
}
