/*
 * Reply for item purchases; FromJson does only base parsing, so the id property is not filled by
 * it.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands.Player
{
	public class PlayerItemPurchaseResponse : CommandResponse
	{
		#region Public Properties
		public int id {get;set;}
		#endregion
		
		#region Parsing JSON
		public override void FromJson(JSONObject json)
		{	
			base.FromJson(json);
		}
		#endregion
	}
}
