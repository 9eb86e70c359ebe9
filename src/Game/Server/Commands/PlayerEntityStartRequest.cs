/*
 * Serialises playerId and the long EntityId, both written unconditionally.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityStartRequest : PlayerIdRequest
	{
		#region Public Properties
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
