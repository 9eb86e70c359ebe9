using Boomlagoon.JSON;
using Princess.Game.Server.Veltanor.TransferObjects.Request;

namespace Princess.Game.Server.Commands.Player
{
	/// <summary>
	/// Body of the login call: the player id, locale and time zone, and what the client knows of
	/// its device. Every field is written, null strings as JSON null.
	/// </summary>
	public class LoginRequest : PlayerIdRequest
	{
		public LoginRequest()
		{
		}

		#region Public Properties
		/// <summary>
		/// The device's region, e.g. "US".
		/// </summary>
		public string Locale { get; set; }

		/// <summary>
		/// The language the player chose, e.g. "en".
		/// </summary>
		public string LocalePreference { get; set; }

		/// <summary>
		/// Hours from UTC, e.g. -5 or 5.5.
		/// </summary>
		public double TimeZoneOffset { get; set; }

		public string DeviceType { get; set; }
		public bool DeviceJailBroken { get; set; }
		public string DeviceModel { get; set; }
		public string OS { get; set; }
		public string OsVersion { get; set; }
		public string Machine { get; set; }
		public string Platform { get; set; }
		public string SessionId { get; set; }
		#endregion

		#region AbstractRequest Overrides
		public override JSONObject ToJson()
		{
			JSONObject json = new JSONObject();
			json["playerId"] = PlayerId;
			json["locale"] = Locale;
			json["localePreference"] = LocalePreference;
			json["timeZoneOffset"] = TimeZoneOffset;
			json["deviceType"] = DeviceType;
			json["deviceJailBroken"] = DeviceJailBroken;
			json["deviceModel"] = DeviceModel;
			json["os"] = OS;
			json["osVersion"] = OsVersion;
			json["machine"] = Machine;
			json["platform"] = Platform;
			json["sessionId"] = SessionId;
			return json;
		}
		#endregion
	}
}
