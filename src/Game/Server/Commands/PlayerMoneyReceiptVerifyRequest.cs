/*
 * Serialises playerId always, and each of receipt, vendorKey, platformName, extraParams and
 * extraContext only when non-null, so unset values are absent from the JSON rather than sent
 * empty.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands
{
	public class PlayerMoneyReceiptVerifyRequest : PlayerIdRequest
	{
		#region Public Properties
		public string Receipt { get; set; }
		public string VendorKey { get; set; }
		public string PlatformName { get; set; }
		public string ExtraParams { get; set; }
		public string ExtraContext { get; set; }
		#endregion
		
		#region AbstractRequest Overrides
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject ();
			
			json ["playerId"] = PlayerId;
			if (Receipt != null)
			{
				json ["receipt"] = Receipt;
			}

			if (VendorKey != null)
			{
				json ["vendorKey"] = VendorKey;
			}

			if (PlatformName != null)
			{
				json ["platformName"] = PlatformName;
			}

			if (ExtraParams != null)
			{
				json ["extraParams"] = ExtraParams;
			}
			
			// ExtraContext carries the priceCurrencyCountry value given to the command's
			// constructor.
			if (ExtraContext != null)
			{
				json ["extraContext"] = ExtraContext;
			}

			return json;
		}
		#endregion
	}
}
