/*
 * Reads the auth token from the "string" field of the result after base parsing; it stays null
 * when there is no result object.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class RegisterPlayerResponse : CommandResponse
	{
		public RegisterPlayerResponse() {}

		public string AuthToken { get; private set; }
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);

			if (ResultJSON != null)
			{
				AuthToken = (string)ResultJSON["string"];
			}
		}
	}
}
