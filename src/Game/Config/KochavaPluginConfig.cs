/*
 * Holds the Kochava plugin settings and round-trips them through a JSON object using lowercase
 * keys. The field defaults apply until FromJson overwrites them. KochavaPlugin reads these fields
 * when it starts.
 */
using UnityEngine;
using Princess.Utils;
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class KochavaPluginConfig : PluginConfig
    {
        public string AppId = "TODO_KoDefault";
		public bool IncognitoMode = false;
		public bool RequestAttribution = false;
		public string AppCurrency = "USD";

		public static string ConfigId
		{
			get { return "Kochava"; }
		}

        public override JSONObject ToJson()
        {
            JSONObject json = new JSONObject();
            json["appid"] = AppId;
			json["incognitoMode"] = IncognitoMode;
			json["requestAttribution"] = RequestAttribution;
			// ToJson and FromJson both use the key appCurrentcy, so changing it in one method
			// without the other would break the round trip.
			json["appCurrentcy"] = AppCurrency;
            return json;
        }

        public override void FromJson(JSONObject json)
        {
            AppId = (string)json["appid"];
			IncognitoMode = (bool)json["incognitoMode"];
			RequestAttribution = (bool)json["requestAttribution"];
			AppCurrency = (string)json["appCurrentcy"];
        }
    }
}
