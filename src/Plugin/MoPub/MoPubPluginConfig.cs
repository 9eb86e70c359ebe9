/*
 * Holds the MoPub ad settings and converts them to and from a flat JSON object. FromJson reads the
 * app id and TapJoy credentials and collects ad-unit ids for six fixed placements. ToJson writes
 * the ids back under the same keys, next to the credential fields.
 */
using Boomlagoon.JSON;
using System.Collections.Generic;
using Princess.Game.Config;

namespace Princess.Plugin.MoPub
{
	public class MoPubPluginConfig : PluginConfig
	{
		public static string ConfigId
		{
			get { return "MoPub"; }
		}

		public Dictionary<string, string> namesToIds;
		public string AppId;
		public string TapJoyId;
		public string TapJoySecret;

		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			// FromJson must run first, because it is what creates namesToIds.
			foreach(KeyValuePair<string, string> pair in namesToIds)
			{
				json[pair.Key] = new JSONValue(pair.Value);
			}

			json["AppId"] = new JSONValue(AppId);
			json["TapJoyAppId"] = new JSONValue(TapJoyId);
			json["TapJoySecret"] = new JSONValue(TapJoySecret);
			return json;
		}

		public override void FromJson(JSONObject json)
		{
			// The map is rebuilt on every read, so ids from an earlier call are dropped, while
			// AppId and the TapJoy fields keep their old values when their keys are absent.
			namesToIds = new Dictionary<string, string>();

			if (json.ContainsKey("AppId"))
				AppId = (string)json["AppId"];

			if (json.ContainsKey("TapJoyAppId"))
				TapJoyId = (string)json["TapJoyAppId"];

			if (json.ContainsKey("TapJoySecret"))
				TapJoySecret = (string)json["TapJoySecret"];

			AddIdsForAdType (json, "IapStore");
			AddIdsForAdType (json, "QuestComplete");
			AddIdsForAdType (json, "Marketplace");
			AddIdsForAdType (json, "InGameObject");
			AddIdsForAdType (json, "SpeedUp");
			AddIdsForAdType (json, "QuestCarousel");
		}

		void AddIdsForAdType(JSONObject json, string adUnit)
		{
			// Each placement is looked up with a Phone or a Tablet suffix, for example
			// IapStorePhone and IapStoreTablet.
			string phoneKey = adUnit + "Phone";
			if (json.ContainsKey (phoneKey))
				namesToIds.Add (phoneKey, (string)json [phoneKey]);

			string tabletKey = adUnit + "Tablet";
			if (json.ContainsKey (tabletKey))
				namesToIds.Add (tabletKey, (string)json [tabletKey]);

		}
	}
}
