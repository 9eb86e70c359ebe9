/*
 * Adds no fields of its own; FromJson only runs the base CommandResponse parsing.
 */
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerQuestStateSetResponse : CommandResponse
	{
		public PlayerQuestStateSetResponse() {}
		
		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);
		}
	}
}
