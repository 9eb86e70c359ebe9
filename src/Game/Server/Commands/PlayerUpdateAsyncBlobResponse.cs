/*
 * Declares nothing beyond CommandResponse; FromJson only calls the base parsing.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerUpdateAsyncBlobResponse : CommandResponse
	{
		public PlayerUpdateAsyncBlobResponse() {}

		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);
		}

	}

}
