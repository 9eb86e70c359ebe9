/*
 * Stores a key and secret pair for a plugin's settings and converts them to and from a JSON
 * object.
 */
namespace Princess.Game.Config
{
	/// <summary>
	/// Defines a PluginConfig to describe the ELVOFENAnalytics Plugin settings.
	/// </summary>
	public class ELVOFENAnalyticsPluginConfig : PluginConfig
	{
		public string Key;
		public string Secret;

		public ELVOFENAnalyticsPluginConfig()
		{
		}

		/// <summary>
		/// Static, so the identifier is shared by every instance rather than stored per config.
		/// </summary>
		public static string ConfigId
		{
			get { return "ELVOFENAnalytics"; }
		}
		
		public override Boomlagoon.JSON.JSONObject ToJson()
		{
			Boomlagoon.JSON.JSONObject jsonObject = new Boomlagoon.JSON.JSONObject();
			jsonObject["key"] = this.Key;
			jsonObject["secret"] = this.Secret;
			return jsonObject;
		}

		public override void FromJson(Boomlagoon.JSON.JSONObject json)
		{
			// Reads the same field names that ToJson writes, so a round trip restores both values.
			this.Key = (string)json["key"];
			this.Secret = (string)json["secret"];
		}
	}
}
