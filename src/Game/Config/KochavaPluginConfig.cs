using UnityEngine;
using Princess.Utils;
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class KochavaPluginConfig : PluginConfig
    {
        /// <summary>
        /// These defaults hold only until FromJson overwrites them.
        /// </summary>
        public string AppId = "TODO_KoDefault";
		public bool IncognitoMode = false;
		public bool RequestAttribution = false;
		public string AppCurrency = "USD";

		public static string ConfigId
		{
			get { return "Kochava"; }
		}

        /// <summary>
        /// ToJson and FromJson must use identical keys; "appid" and "appCurrentcy" differ from the
        /// field names.
        /// </summary>
        public override JSONObject ToJson()
        {
            JSONObject obj = new JSONObject();
            obj["appid"] = AppId;
			obj["incognitoMode"] = IncognitoMode;
			obj["requestAttribution"] = RequestAttribution;
			obj["appCurrentcy"] = AppCurrency;
            return obj;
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
