using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	/// <summary>
	/// Settings of the Facebook plugin under the "Facebook" config id: the app id that
	/// FacebookController signs in with.
	/// </summary>
	public class FacebookPluginConfig : PluginConfig
	{
		public string AppId = string.Empty;

		public static string ConfigId
		{
			get { return "Facebook"; }
		}

		public override JSONObject ToJson()
		{
			var json = new JSONObject();
			json["appId"] = this.AppId;
			return json;
		}

		public override void FromJson(JSONObject json)
		{
			this.AppId = (string)json["appId"];
		}
	}
}
