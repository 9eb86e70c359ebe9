using System;
using System.Security.Cryptography;
using System.Text;

namespace Princess.Game.Server.Utils
{
	/// <summary>
	/// Signing helpers for the server's pre-auth calls (auth token and player registration).
	/// </summary>
	public static class CryptographyUtils
	{
		// Separates the timestamp from the signature in a request token.
		private const char TOKEN_SEPARATOR = ':';

		/// <summary>
		/// A request token proving the caller knows the player's secret without sending it:
		/// "&lt;unix seconds&gt;:&lt;hex HMAC-SHA256&gt;", the HMAC keyed with the UTF-8 secret over
		/// "&lt;playerId&gt;:&lt;unix seconds&gt;". The server recomputes it with the secret it holds for the
		/// player (status 800 when it does not match). A null id or secret counts as empty.
		/// </summary>
		public static string GenerateRequestToken(string playerId, string secret)
		{
			long seconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			return GenerateRequestToken(playerId, secret, seconds);
		}

		// The request token for a given time (seconds since 1970-01-01 UTC).
		private static string GenerateRequestToken(string playerId, string secret, long unixSeconds)
		{
			string message = (playerId ?? string.Empty) + TOKEN_SEPARATOR + unixSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
			{
				byte[] signature = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
				StringBuilder token = new StringBuilder();
				token.Append(unixSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
				token.Append(TOKEN_SEPARATOR);
				for (int i = 0; i < signature.Length; i++)
				{
					token.Append(signature[i].ToString("x2"));
				}
				return token.ToString();
			}
		}
	}
}
