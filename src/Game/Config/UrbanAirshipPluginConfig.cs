/*
 * Holds a plugin's development and production app ids and secrets, a sender id and a production
 * switch, and converts them to and from a JSON object. ToJson and FromJson use the same six keys,
 * so feeding ToJson output back into FromJson restores every field.
 */
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class UrbanAirshipPluginConfig : PluginConfig
	{
		public bool InProduction = false;

		public string DevAppId = string.Empty;
		public string DevSecret = string.Empty;

		public string ProdAppId = string.Empty;
		public string ProdSecret = string.Empty;

		public string GCMSender = string.Empty;

		/// <summary>
		/// Fixed identifier string for this config type; it is static, so it can be read without an
		/// instance.
		/// </summary>
		public static string ConfigId
		{
			get
			{
				return "UrbanAirship";
			}
		}

		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();

			json["devAppId"] = DevAppId;
			json["devSecret"] = DevSecret;
			json["prodAppId"] = ProdAppId;
			json["prodSecret"] = ProdSecret;
			json["gcmSender"] = GCMSender;
			json["inProduction"] = InProduction;
			
			return json;
		}
		
		/// <summary>
		/// Every key is read with a direct cast and no presence check, so the JSON passed in should
		/// carry all six keys with string values and a bool for inProduction.
		/// </summary>
		public override void FromJson (JSONObject json)
		{
			DevAppId = (string)json["devAppId"];
			DevSecret = (string)json["devSecret"];
			ProdAppId = (string)json["prodAppId"];
			ProdSecret = (string)json["prodSecret"];
			GCMSender = (string)json["gcmSender"];

			InProduction = (bool)json["inProduction"];
		}
	}
}
