using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	/// <summary>
	/// Settings of the Facebook plugin under the "Facebook" config id. Facebook sign-in is not part
	/// of this build, so the section carries no values: any keys it holds are ignored and it is
	/// written back as an empty object.
	/// </summary>
	public class FacebookPluginConfig : PluginConfig
	{
		public static string ConfigId
		{
			get { return "Facebook"; }
		}

		public override JSONObject ToJson()
		{
			return new JSONObject();
		}

		public override void FromJson(JSONObject json)
		{
		}
	}
}
