/*
 * Parses only the common reply fields handled by base.FromJson and adds no properties of its own.
 */
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class GetSyncContentResponse : CommandResponse
	{
		
		public GetSyncContentResponse()
		{
		}
		
		public override void FromJson (JSONObject json)
		{
			base.FromJson (json);
		}
	}
}
