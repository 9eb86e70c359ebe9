/*
 * Parses the token from the ResultJSON key "string", leaving AuthToken null when ResultJSON is
 * null.
 */
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	internal class GetAuthTokenResponse : CommandResponse
	{
		public string AuthToken
		{
			get; private set;
		}
		
		public GetAuthTokenResponse()
		{
		}
		
		public override void FromJson (JSONObject json)
		{
			base.FromJson (json);
			if (ResultJSON != null)
			{
				AuthToken = (string)ResultJSON["string"];
			}
		}
	}
}
