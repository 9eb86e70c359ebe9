/*
 * Reply for starting an entity; parses only the common fields via base.FromJson.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityStartResponse : CommandResponse
	{
		#region Parsing JSON
		public override void FromJson(JSONObject json)
		{	
			base.FromJson(json);
		}
		#endregion
	}
}
