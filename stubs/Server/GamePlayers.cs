// Stand-in for the game server's player storage: registered players (id, secret, auth key, save blob, scalars, social networks), in memory or in a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Princess.Server
{
	/// <summary>
	/// One registered player as the game-server stand-in keeps it.
	/// </summary>
	public sealed class GameServerPlayer
	{
		/// <summary>The id the client made (a GUID).</summary>
		public string Id;

		/// <summary>The secret sent once at registration; request tokens are signed with it.</summary>
		public string Secret;

		/// <summary>The auth key handed out at registration or getAuthToken; every later batch carries it.</summary>
		public string AuthKey;

		/// <summary>The last save blob the client uploaded (player.update.async.blob), or null.</summary>
		public JsonObject Blob;

		/// <summary>Scalars changed by the deltas this server sent (cheats and rewards), by name.</summary>
		public Dictionary<string, long> Scalars = new Dictionary<string, long>();

		/// <summary>Unix seconds of the last login (0 before the first).</summary>
		public long LastLoginTime;

		/// <summary>The social networks associated with the player: the account (the token it was associated with) by network key.</summary>
		public Dictionary<string, string> SocialNetworks = new Dictionary<string, string>();
	}

	/// <summary>
	/// The registered players. With a data folder they are kept in <c>players.json</c> there and read back on start;
	/// without one they live in memory only.
	/// </summary>
	public sealed class GameServerPlayers
	{
		readonly Dictionary<string, GameServerPlayer> players = new Dictionary<string, GameServerPlayer>();
		readonly string file;
		readonly object gate = new object();

		/// <summary>dataDir may be null (memory only).</summary>
		public GameServerPlayers(string dataDir)
		{
			if (!string.IsNullOrEmpty(dataDir))
			{
				Directory.CreateDirectory(dataDir);
				file = Path.Combine(dataDir, "players.json");
				Load();
			}
		}

		/// <summary>Number of registered players.</summary>
		public int Count
		{
			get
			{
				lock (gate)
				{
					return players.Count;
				}
			}
		}

		/// <summary>The player with this id, or null.</summary>
		public GameServerPlayer Find(string id)
		{
			lock (gate)
			{
				GameServerPlayer player;
				return id != null && players.TryGetValue(id, out player) ? player : null;
			}
		}

		/// <summary>The player holding this auth key, or null.</summary>
		public GameServerPlayer FindByAuthKey(string authKey)
		{
			lock (gate)
			{
				foreach (GameServerPlayer player in players.Values)
				{
					if (authKey != null && player.AuthKey == authKey)
					{
						return player;
					}
				}
				return null;
			}
		}

		/// <summary>Adds a player (or returns the one with that id).</summary>
		public GameServerPlayer Add(string id, string secret)
		{
			lock (gate)
			{
				GameServerPlayer player;
				if (!players.TryGetValue(id, out player))
				{
					player = new GameServerPlayer { Id = id, Secret = secret };
					players[id] = player;
				}
				return player;
			}
		}

		/// <summary>A fresh random auth key.</summary>
		public static string NewAuthKey()
		{
			byte[] bytes = new byte[16];
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
			{
				random.GetBytes(bytes);
			}
			return Convert.ToHexString(bytes).ToLowerInvariant();
		}

		/// <summary>Writes the players to the data folder (no-op without one).</summary>
		public void Save()
		{
			if (file == null)
			{
				return;
			}
			lock (gate)
			{
				JsonArray list = new JsonArray();
				foreach (GameServerPlayer player in players.Values)
				{
					JsonObject scalars = new JsonObject();
					foreach (KeyValuePair<string, long> scalar in player.Scalars)
					{
						scalars[scalar.Key] = scalar.Value;
					}
					JsonObject networks = new JsonObject();
					foreach (KeyValuePair<string, string> network in player.SocialNetworks)
					{
						networks[network.Key] = network.Value;
					}
					list.Add(new JsonObject
					{
						["id"] = player.Id,
						["secret"] = player.Secret,
						["authKey"] = player.AuthKey,
						["lastLoginTime"] = player.LastLoginTime,
						["scalars"] = scalars,
						["socialNetworks"] = networks,
						["blob"] = player.Blob == null ? null : player.Blob.DeepClone(),
					});
				}
				File.WriteAllText(file + ".tmp", list.ToJsonString());
				File.Move(file + ".tmp", file, true);
			}
		}

		void Load()
		{
			if (!File.Exists(file))
			{
				return;
			}
			JsonArray list = JsonNode.Parse(File.ReadAllText(file)) as JsonArray;
			if (list == null)
			{
				return;
			}
			foreach (JsonNode node in list)
			{
				JsonObject entry = node as JsonObject;
				if (entry == null || entry["id"] == null)
				{
					continue;
				}
				GameServerPlayer player = Add((string)entry["id"], (string)entry["secret"]);
				player.AuthKey = (string)entry["authKey"];
				player.LastLoginTime = entry["lastLoginTime"] == null ? 0 : (long)entry["lastLoginTime"];
				player.Blob = entry["blob"] as JsonObject == null ? null : (JsonObject)entry["blob"].DeepClone();
				JsonObject scalars = entry["scalars"] as JsonObject;
				if (scalars != null)
				{
					foreach (KeyValuePair<string, JsonNode> scalar in scalars)
					{
						player.Scalars[scalar.Key] = (long)scalar.Value;
					}
				}
				JsonObject networks = entry["socialNetworks"] as JsonObject;
				if (networks != null)
				{
					foreach (KeyValuePair<string, JsonNode> network in networks)
					{
						player.SocialNetworks[network.Key] = (string)network.Value;
					}
				}
			}
		}
	}
}
