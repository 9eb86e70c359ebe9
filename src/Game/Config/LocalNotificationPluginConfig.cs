/*
 * Configuration for the local notification plugin that carries no settings: it serializes to an
 * empty JSON object and ignores any JSON it reads.
 */
using UnityEngine;
using Princess.Game.Config;
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class LocalNotificationPluginConfig : PluginConfig
	{
		public static string ConfigId
		{
			get { return "LocalNotification"; }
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
