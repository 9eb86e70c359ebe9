/*
 * Holds the settings for generating a player, but ToJson writes only the locale, and only when
 * LocalePreference is non-null.
 */
using Princess.Utils;
using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands.Player
{
	public class GeneratePlayerRequest : AbstractRequest
	{
		#region Public Properties
		public string LocalePreference { get; set; }
		public string Network { get; set; }
		public string ViewNetwork { get; set; }
		#endregion
		
		#region AbstractRequest Overrides
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject ();
			
			// A null preference leaves the locale key out of the JSON.
			if (LocalePreference != null)
			{
				json ["locale"] = LocalePreference;
			}

			return json;
		}
		#endregion
	}
}
