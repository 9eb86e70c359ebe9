/*
 * Holds access_token, token_type and expires_in under property names that match their JSON keys,
 * so ToJson and FromJson map each field one to one. expires_in goes out as a double and is read
 * back through a long cast.
 */
using Boomlagoon.JSON;

using Princess.Utils.Diagnostics;
using Princess.Utils.Json;

namespace Princess.Game.Server.Google
{
	public class AuthResponse : IJsonSerializable
	{
		public AuthResponse()
		{
			
		}

		public string access_token { get; set; }
		public string token_type { get; set; }
		public long expires_in { get; set; }
		
		public JSONObject ToJson ()
		{
			JSONObject json = new JSONObject();
			json["access_token"] = access_token;
			json["token_type"] = token_type;
			json["expires_in"] = (double)expires_in;
			return json;
		}

		public void FromJson (JSONObject json)
		{
			access_token = (string)json["access_token"];
			token_type = (string)json["token_type"];
			expires_in = (long)json["expires_in"];
		}
	}
	
}
