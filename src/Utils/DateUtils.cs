using System;

using UnityEngine;

using Princess.Game;
using Princess.Game.Server.Veltanor;

namespace Princess.Utils
{
	/// <summary>
	/// Dates on the server clock. Server time is IServerAPI.ServerTime (seconds since 1970-01-01
	/// UTC, kept by the server API); before it is known (no service, or 0) the device's UTC clock
	/// stands in. The cheat menu's PlayerPrefs "date_offset" shifts server dates by that many
	/// days.
	/// </summary>
	public static class DateUtils
	{
		/// <summary>
		/// 1970-01-01 00:00:00 UTC.
		/// </summary>
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// The server's current date and time (UTC), shifted by the cheat date offset unless
		/// includeDateOffset is false.
		/// </summary>
		public static DateTime GetServerDateTime(bool includeDateOffset = true)
		{
			ulong serverSeconds = 0;
			IServerAPI serverApi = Service.Get<IServerAPI>();
			if (serverApi != null)
			{
				serverSeconds = serverApi.ServerTime;
			}

			DateTime now = serverSeconds > 0 ? Epoch.AddSeconds(serverSeconds) : DateTime.UtcNow;
			if (includeDateOffset)
			{
				int offsetDays = PlayerPrefs.GetInt(Constants.Data.CHEAT_DATE_OFFSET);
				if (offsetDays != 0)
				{
					now = now.AddDays(offsetDays);
				}
			}
			return now;
		}

		/// <summary>
		/// Whole seconds from the epoch to date; the date's Kind is ignored (it is read as UTC).
		/// Dates outside the int range give int.MinValue or int.MaxValue, so an unset
		/// (default) date gives a negative value.
		/// </summary>
		public static int GetSecondsFromEpoch(DateTime date)
		{
			long seconds = (date.Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond;
			if (seconds < int.MinValue)
			{
				return int.MinValue;
			}
			if (seconds > int.MaxValue)
			{
				return int.MaxValue;
			}
			return (int)seconds;
		}

		/// <summary>
		/// The UTC date that many seconds after the epoch.
		/// </summary>
		public static DateTime DateFromSeconds(int seconds)
		{
			return Epoch.AddSeconds(seconds);
		}

		/// <summary>
		/// Seconds since the epoch by the device's clock (no server time, no cheat offset).
		/// </summary>
		public static ulong GetNowSeconds()
		{
			return (ulong)((DateTime.UtcNow.Ticks - Epoch.Ticks) / TimeSpan.TicksPerSecond);
		}
	}
}
