/*
 * Holds two entity ids: ClientEntityId is used only by local simulation, while EntityId is
 * serialised along with playerId.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntitySpeedUpRequest : PlayerIdRequest
	{
		#region Public Properties
		public int ClientEntityId
		{
			get;
			set;
		}

		public long EntityId
		{
			get;
			set;
		}
		#endregion
		
		#region AbstractRequest Overrides
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject ();
			
			json ["playerId"] = PlayerId;
			json ["entityId"] = EntityId;
			
			return json;
		}
		#endregion
	}
}
