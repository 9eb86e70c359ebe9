/*
 * Holds the in-app purchase plugin settings and converts them to and from a JSON object. The
 * enabled flag is stored under the key iapEnabled, not under its field name.
 */
using System;
using UnityEngine;
using Boomlagoon.JSON;

namespace Princess.Game.Config
{
	public class IAPPluginConfig : PluginConfig
	{
		public string base64EncodedPublicKey;
		
		// Boolean to turn the plugin on and off
		public bool enabled;
		
		public static string ConfigId
		{
			get { return "IAP"; }
		}

		public override JSONObject ToJson()
		{
			JSONObject obj = new JSONObject();
			obj["base64EncodedPublicKey"] = base64EncodedPublicKey;
			obj["iapEnabled"] = enabled;
			return obj;
		}

		public override void FromJson(JSONObject json)
		{
			base64EncodedPublicKey = (string)json["base64EncodedPublicKey"];
			// FromJson reads the same two keys that ToJson writes, so JSON written by ToJson can
			// be read back.
			enabled = (bool)json["iapEnabled"];
		}
	}
}
