/*
 * After base parsing, fills Entity from the "result" object when the reply has one; otherwise
 * Entity stays the empty EntityServerData created with the response, which local simulation writes
 * into.
 */
using Boomlagoon.JSON;

using Princess.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Response;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityPurchaseAndPlaceResponse : CommandResponse
	{
		#region Public Data Members
		public EntityServerData Entity = new EntityServerData();
		#endregion
		
		#region Parsing JSON
		public override void FromJson(JSONObject json)
		{
			base.FromJson(json);
			
			if (json.ContainsKey("result"))
			{
				Entity.FromJson(json["result"].Obj);
			}
		}
		#endregion
	}
}
