/*
 * Adds no fields; FromJson only runs the base parsing.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Test
{
	public class TestPlayerResetResponse : CommandResponse
	{
		public TestPlayerResetResponse() {}
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);
		}
	}

}
