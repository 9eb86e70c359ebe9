/*
 * Config for the ReferralStore plugin, which holds no settings: ToJson returns an empty object and
 * FromJson ignores its input.
 */
using Boomlagoon.JSON;

using Princess.Game.Config;

namespace Princess.Game.Config
{
	public class ReferralStorePluginConfig : PluginConfig
	{
		public static string ConfigId
		{
			get { return "ReferralStore"; }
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
