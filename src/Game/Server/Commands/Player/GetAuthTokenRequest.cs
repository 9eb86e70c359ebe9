/*
 * Serialises the player id and request token; both keys are assigned unconditionally, with no null
 * checks like those in other requests here.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands.Player
{
	internal class GetAuthTokenRequest : PlayerIdRequest
	{
		#region Public Properties
		public string RequestToken { get; set; }
		#endregion
		
		#region AbstractRequest Overrides
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject ();
			
			json ["playerId"] = PlayerId;
			json ["requestToken"] = RequestToken;
			
			return json;
		}
		#endregion
	}
}
