using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	/// <summary>
	/// Swrve analytics settings under the "Swrve" config id. AppID is kept as text but must hold a
	/// number, because SwrvePlugin converts it with Convert.ToInt32.
	/// </summary>
	public class SwrvePluginConfig : PluginConfig
	{
		public string AppID = string.Empty;
		public string AppKey = string.Empty;
		public string GCMSender = string.Empty;

		public static string ConfigId
		{
			get { return "Swrve"; }
		}

		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["appId"] = AppID;
			json["appKey"] = AppKey;
			json["gcmSender"] = GCMSender;
			return json;
		}

		/// <summary>
		/// appId and appKey are required; gcmSender is optional and keeps its value when absent.
		/// </summary>
		public override void FromJson(JSONObject json)
		{
			AppID = (string)json["appId"];
			AppKey = (string)json["appKey"];
			if (json.ContainsKey("gcmSender"))
			{
				GCMSender = (string)json["gcmSender"];
			}
		}
	}
}
