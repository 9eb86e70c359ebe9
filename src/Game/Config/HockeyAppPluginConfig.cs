/*
 * Holds the crash-reporting plugin settings and maps them to and from a JSON object. ToJson and
 * FromJson use the same keys, so a round trip keeps AppId, Secret, AutoUpload, EnableUpdateManager
 * and ReportLogError.
 */
using Princess.Game.Config;
using Princess.Game.Flow.GameState;
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class HockeyAppPluginConfig : PluginConfig
	{
		public string AppId;
		public string Secret;
		public bool AutoUpload;
		public bool EnableUpdateManager;
        public bool ReportLogError = true;
        /// <summary>
        /// ReportUniqueId has no JSON key in either method, so FromJson leaves it at its current
        /// value, which starts as true and can be changed through HockeyAppPlugin.ReportUniqueId.
        /// </summary>
        public bool ReportUniqueId = true;

		public static string ConfigId
		{
			get
			{
				return("HockeyApp");
			}
		}

		public override JSONObject ToJson()
		{
			var json = new JSONObject ();
			json["appid"] = this.AppId;
			json["secret"] = this.Secret;
			json["updateManager"] = this.EnableUpdateManager;
			json["autoUpload"] = this.AutoUpload;
			json["reportLogError"] = this.ReportLogError;
			return json;
		}

		public override void FromJson (JSONObject json)
		{
			this.AppId = (string)json["appid"];
			this.Secret = (string)json["secret"];
			this.EnableUpdateManager = (bool)json["updateManager"];
			this.AutoUpload = (bool)json["autoUpload"];
			this.ReportLogError = (bool)json["reportLogError"];
		}
	}
}
