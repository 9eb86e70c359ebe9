/*
 * Serialises playerId always, entityUid when non-null, and tile when non-null.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Data.Json;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerEntityPurchaseAndPlaceRequest : PlayerIdRequest
	{
		#region Public Data Members
		public string EntityUid { get; set; }
		public int [] Tile { get; set; }
		#endregion
		
		#region AbstractRequest Overrides
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject ();
			
			json ["playerId"] = PlayerId;

			if (EntityUid != null)
			{
				json ["entityUid"] = EntityUid;
			}

			if (Tile != null)
			{
				// The tile is sent as a string, not a JSON array; tile {3,7} becomes "[3,7]", and
				// only its first two entries are used.
				json ["tile"] = string.Format("[{0},{1}]",Tile[0],Tile[1]);
			}

			return json;
		}
		#endregion
	}
}
