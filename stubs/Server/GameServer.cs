// Stand-in for the game's server (the one ServerAPIGame talks to): a loopback HTTP server answering command batches at <url>/batch/json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace Princess.Server
{
	/// <summary>
	/// A plain game-server stand-in, not the real server rebuilt. <c>POST &lt;url&gt;/batch/json</c> takes the client's
	/// batch (<c>deviceInfo.clientVersion</c>, <c>authKey</c>, <c>lastLoginTime</c>, <c>commands</c>: action, args,
	/// requestId) and answers <c>{protocolVersion, serverTime, serverTimestamp, data}</c>, one
	/// <c>{requestId, status, result, reason?, messages?: {delta}}</c> per command. Actions:
	/// <list type="bullet">
	/// <item><c>auth.preauth.registerPlayerAndGetAuthToken</c> stores the player and secret (the request token must be
	/// signed with that secret; 800 if the id is taken with another secret) and answers a new auth key;</item>
	/// <item><c>auth.getAuthToken</c>: 801 for an unknown player, 800 for a token not signed with its secret, else a
	/// new auth key;</item>
	/// <item>every other action needs the batch's auth key (801 otherwise): <c>player.login</c> answers the stored save
	/// blob with playerId, isNewPlayer, forceAsyncBlobUpdate, abTests and liveness.lastLoginTime (a new player, no blob
	/// yet, also gets its starting scalars as the login's delta: the PlayerScalar defaultAmounts of the served patches);
	/// <c>player.content.get</c> the content config (cdnRoots, manifest, patches) pointing at the CDN replacement;
	/// <c>player.update.async.blob</c> stores the blob; <c>player.moneyReceipt.verify</c> is refused (1008: no billing
	/// service stands behind it); <c>player.social.network.associate</c> keeps the network key and the account on the
	/// player (769 without a token); <c>player.levelUp</c> answers the rewards of the LevelGraduation row of the player's
	/// level and the level + 1; the cheat/reward actions answer scalar deltas; <c>test.player.init</c> clears the
	/// player's data; keepAlive, client log, error and getSyncContent just succeed;</item>
	/// <item>any other action: 900 (command not run).</item>
	/// </list>
	/// With MinClientVersion set, a batch from an older client gets 1009 (client too old) for every command but the auth ones
	/// (so the client, signed in, hears it at player.login).
	/// </summary>
	public sealed class GameServer : IDisposable
	{
		/// <summary>The protocol version the client expects (ServerAPI.PROTOCOL_VERSION).</summary>
		public const int ProtocolVersion = 1;

		const uint Success = 0;
		const uint BadInput = 701;
		const uint AssociatedWithDifferentAccountForNetwork = 769;
		const uint AuthenticationFailed = 800;
		const uint AuthorizationFailed = 801;
		const uint CommandNotRun = 900;
		const uint NotAllowed = 1008;
		const uint ClientVersionTooOld = 1009;
		const long TokenMaxAgeSeconds = 24 * 60 * 60;

		static readonly HttpClient Cdn = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

		readonly HttpListener listener = new HttpListener();
		readonly string url;
		readonly string batchPath;
		readonly GameServerPlayers players;
		readonly List<string> actions = new List<string>();
		Thread thread;
		volatile bool running;

		GameServer(string serverUrl, string dataDir)
		{
			url = serverUrl.TrimEnd('/');
			Uri uri = new Uri(url + "/");
			if (uri.Scheme != "http" || !IPAddress.IsLoopback(IPAddress.Parse(uri.Host)))
			{
				throw new ArgumentException("The game-server stand-in serves plain http on a loopback address only: " + serverUrl);
			}
			batchPath = uri.AbsolutePath + "batch/json";
			listener.Prefixes.Add("http://" + uri.Host + ":" + uri.Port + uri.AbsolutePath);
			players = new GameServerPlayers(dataDir);
			Patches = new List<string> { "patches/base.json" };
			Manifest = "manifest.json";
			Environment = "local";
		}

		#region Settings
		/// <summary>The server URL the client's serverUrl names (no trailing slash).</summary>
		public string Url
		{
			get { return url; }
		}

		/// <summary>The CDN root answered in the content config (the CDN replacement's root).</summary>
		public string CdnRoot { get; set; }

		/// <summary>The manifest answered in the content config: relative to CdnRoot (useAkamai) or a full URL.</summary>
		public string Manifest { get; set; }

		/// <summary>The patch stack answered in the content config.</summary>
		public List<string> Patches { get; set; }

		/// <summary>The environment name answered in the content config.</summary>
		public string Environment { get; set; }

		/// <summary>When set (e.g. "1.9.4"), commands (but auth.*) from an older clientVersion get status 1009.</summary>
		public string MinClientVersion { get; set; }
		#endregion

		#region State
		/// <summary>The registered players.</summary>
		public GameServerPlayers Players
		{
			get { return players; }
		}

		/// <summary>Number of batches answered.</summary>
		public int BatchCount { get; private set; }

		/// <summary>The actions received so far, in order.</summary>
		public List<string> Actions
		{
			get
			{
				lock (actions)
				{
					return new List<string>(actions);
				}
			}
		}

		/// <summary>Called with a line per command answered ("action status"); may be null.</summary>
		public Action<string> Logged { get; set; }
		#endregion

		#region Start and stop
		/// <summary>
		/// Starts serving at serverUrl (e.g. <c>http://127.0.0.1:38118</c>); players are kept in dataDir/players.json, or
		/// in memory when dataDir is null. Throws HttpListenerException when the port is taken.
		/// </summary>
		public static GameServer Start(string serverUrl, string cdnRoot, string dataDir)
		{
			GameServer server = new GameServer(serverUrl, dataDir);
			server.CdnRoot = cdnRoot;
			server.listener.Start();
			server.running = true;
			server.thread = new Thread(server.Loop);
			server.thread.IsBackground = true;
			server.thread.Name = "GameServer";
			server.thread.Start();
			return server;
		}

		/// <summary>
		/// Starts the stand-in the plain config file names (its <c>gameServerUrl</c>, else its <c>serverUrl</c>), with the
		/// config's cdnRoot and manifestUrl in the content config; null when there is no such file or it names no server.
		/// log, when given, gets a start line and a line per command answered.
		/// </summary>
		public static GameServer StartFromConfig(string configFile, string dataDir, Action<string> log = null)
		{
			GameServer server = File.Exists(configFile) ? StartFromConfigText(File.ReadAllText(configFile), dataDir) : null;
			if (server != null && log != null)
			{
				server.Logged = log;
				log("Game-server stand-in at " + server.Url + " (players in " + (dataDir ?? "memory") + ")");
			}
			return server;
		}

		/// <summary>StartFromConfig for the config's JSON text (e.g. the decrypted config resource).</summary>
		public static GameServer StartFromConfigText(string configJson, string dataDir)
		{
			JsonObject config = JsonNode.Parse(configJson) as JsonObject;
			if (config == null)
			{
				return null;
			}
			string serverUrl = Text(config, "gameServerUrl") ?? Text(config, "serverUrl");
			if (string.IsNullOrEmpty(serverUrl))
			{
				return null;
			}
			GameServer server = Start(serverUrl, Text(config, "cdnRoot"), dataDir);
			string manifest = Text(config, "manifestUrl");
			if (!string.IsNullOrEmpty(manifest))
			{
				bool akamai = config["useAkamai"] != null && config["useAkamai"].GetValueKind() == JsonValueKind.True;
				server.Manifest = akamai || manifest.Contains("://") ? manifest : server.CdnRoot.TrimEnd('/') + "/" + manifest;
			}
			server.Environment = Text(config, "environment") ?? server.Environment;
			return server;
		}

		/// <summary>The players' folder the program uses by default (under the user's local application data).</summary>
		public static string DefaultDataDir
		{
			get
			{
				return Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create), "Princess", "GameServer");
			}
		}

		/// <summary>A loopback port free at the time of the call.</summary>
		public static int FreePort()
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return port;
		}

		/// <summary>Stops serving and frees the port; the players are saved.</summary>
		public void Dispose()
		{
			if (!running)
			{
				return;
			}
			running = false;
			CdnServer.Stop(listener, thread);
			players.Save();
		}
		#endregion

		#region HTTP
		void Loop()
		{
			CdnServer.Serve(listener, () => running, Handle, (context, message) => Reply(context, 500, message, "text/plain"));
		}

		void Handle(HttpListenerContext context)
		{
			if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != batchPath)
			{
				Reply(context, 404, "Not Found", "text/plain");
				return;
			}
			string body;
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
			{
				body = reader.ReadToEnd();
			}
			JsonObject batch;
			try
			{
				batch = JsonNode.Parse(body) as JsonObject;
			}
			catch (JsonException)
			{
				batch = null;
			}
			if (batch == null || !(batch["commands"] is JsonArray))
			{
				Reply(context, 400, "Bad Request: not a batch", "text/plain");
				return;
			}
			JsonObject reply = AnswerBatch(batch);
			Reply(context, 200, reply.ToJsonString(), "application/json");
		}

		static void Reply(HttpListenerContext context, int status, string text, string contentType)
		{
			byte[] body = Encoding.UTF8.GetBytes(text ?? string.Empty);
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}
		#endregion

		#region Batches
		/// <summary>Answers a parsed batch: one entry per command, in order.</summary>
		JsonObject AnswerBatch(JsonObject batch)
		{
			long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			string clientVersion = batch["deviceInfo"] is JsonObject info ? Text(info, "clientVersion") : null;
			bool tooOld = !string.IsNullOrEmpty(MinClientVersion) && CompareVersions(clientVersion, MinClientVersion) < 0;
			GameServerPlayer session = players.FindByAuthKey(Text(batch, "authKey"));

			JsonArray data = new JsonArray();
			foreach (JsonNode node in (JsonArray)batch["commands"])
			{
				JsonObject command = node as JsonObject;
				if (command == null || command["requestId"] == null)
				{
					continue;
				}
				string action = Text(command, "action") ?? string.Empty;
				JsonObject args = command["args"] as JsonObject ?? new JsonObject();
				JsonObject answer = new JsonObject { ["requestId"] = command["requestId"].DeepClone(), ["status"] = Success, ["result"] = null };
				if (tooOld && !action.StartsWith("auth.", StringComparison.Ordinal))
				{
					Fail(answer, ClientVersionTooOld, "client version " + clientVersion + " is older than " + MinClientVersion);
				}
				else
				{
					try
					{
						session = Run(action, args, session, answer, now);
					}
					catch (Exception e) when (e is InvalidOperationException || e is FormatException || e is JsonException)
					{
						Fail(answer, BadInput, e.Message);
					}
				}
				lock (actions)
				{
					actions.Add(action);
				}
				Action<string> logged = Logged;
				if (logged != null)
				{
					logged(action + " " + answer["status"]);
				}
				data.Add(answer);
			}
			players.Save();
			BatchCount++;
			return new JsonObject
			{
				["protocolVersion"] = ProtocolVersion,
				["serverTime"] = DateTimeOffset.FromUnixTimeSeconds(now).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
				["serverTimestamp"] = now,
				["data"] = data,
			};
		}

		/// <summary>Runs one command into its answer; returns the session player (set by register/getAuthToken).</summary>
		GameServerPlayer Run(string action, JsonObject args, GameServerPlayer session, JsonObject answer, long now)
		{
			string playerId = Text(args, "playerId");
			switch (action)
			{
				case "auth.preauth.registerPlayerAndGetAuthToken":
				{
					string secret = Text(args, "secret");
					GameServerPlayer known = players.Find(playerId);
					if (string.IsNullOrEmpty(playerId) || string.IsNullOrEmpty(secret))
					{
						return Fail(answer, BadInput, "playerId and secret are required", session);
					}
					if ((known != null && known.Secret != secret) || !TokenValid(Text(args, "requestToken"), playerId, secret, now))
					{
						return Fail(answer, AuthenticationFailed, "request token not signed with the player's secret", session);
					}
					GameServerPlayer player = players.Add(playerId, secret);
					player.AuthKey = GameServerPlayers.NewAuthKey();
					answer["result"] = player.AuthKey;
					return player;
				}
				case "auth.getAuthToken":
				{
					GameServerPlayer player = players.Find(playerId);
					if (player == null)
					{
						return Fail(answer, AuthorizationFailed, "unknown player", session);
					}
					if (!TokenValid(Text(args, "requestToken"), playerId, player.Secret, now))
					{
						return Fail(answer, AuthenticationFailed, "request token not signed with the player's secret", session);
					}
					player.AuthKey = GameServerPlayers.NewAuthKey();
					answer["result"] = player.AuthKey;
					return player;
				}
			}

			if (session == null || (playerId != null && playerId != session.Id))
			{
				return Fail(answer, AuthorizationFailed, "no valid auth key for this player", session);
			}
			switch (action)
			{
				case "player.login":
				{
					JsonObject result = session.Blob == null ? new JsonObject() : (JsonObject)session.Blob.DeepClone();
					result["playerId"] = session.Id;
					result["isNewPlayer"] = session.Blob == null;
					result["forceAsyncBlobUpdate"] = false;
					result["abTests"] = new JsonObject();
					result["liveness"] = new JsonObject { ["lastLoginTime"] = now };
					session.LastLoginTime = now;
					answer["result"] = result;
					if (session.Blob == null)
					{
						// A new player: the client loads no scalars for it (GamePlayer.LoadPlayerData reads them only for a
						// returning player), so the server hands it the starting values as the login's delta and keeps them.
						// The delta waits for the client's player data, and by then GamePlayer.LoadPlayerData has set a new
						// player's player_notification_state to 2 with server authority, so the delta counts from there.
						session.Scalars.Clear();
						session.Scalars["player_notification_state"] = 2;
						foreach (KeyValuePair<string, long> scalar in StartingScalars())
						{
							Delta(answer, session, scalar.Key, scalar.Value - session.Scalars.GetValueOrDefault(scalar.Key));
						}
					}
					break;
				}
				case "player.content.get":
				{
					JsonArray patches = new JsonArray();
					foreach (string patch in Patches)
					{
						patches.Add(patch);
					}
					answer["result"] = new JsonObject
					{
						["cdnRoots"] = new JsonArray(CdnRoot),
						["appCode"] = "princess",
						["environment"] = Environment,
						["manifest"] = Manifest,
						["manifestVersion"] = "1",
						["patches"] = patches,
					};
					break;
				}
				case "player.update.async.blob":
					session.Blob = args["blob"] is JsonObject blob ? (JsonObject)blob.DeepClone() : null;
					break;
				case "player.moneyReceipt.verify":
					Fail(answer, NotAllowed, "receipt refused: no billing service stands behind this server");
					break;
				case "player.social.network.associate":
				{
					// No network stands behind this server to say whose account a token is, so the token stands for the
					// account. A request without one is refused with a status the client handles (its error screen, all
					// networks signed out) rather than with one that desyncs it.
					JsonObject credentials = args["networkCredentials"] as JsonObject ?? new JsonObject();
					string account = Text(credentials, "accessToken") ?? Text(credentials, "authToken");
					if (string.IsNullOrEmpty(account))
					{
						Fail(answer, AssociatedWithDifferentAccountForNetwork, "no token: the request names no account");
						break;
					}
					session.SocialNetworks[Text(args, "networkKey") ?? string.Empty] = account;
					break;
				}
				case "cheats.player.modifyScalar":
					Delta(answer, session, Text(args, "scalar"), Long(args["value"]));
					break;
				case "cheats.player.setScalar":
				{
					string scalar = Text(args, "scalar");
					long current;
					session.Scalars.TryGetValue(scalar ?? string.Empty, out current);
					Delta(answer, session, scalar, Long(args["value"]) - current);
					break;
				}
				case "test.reward.apply":
					foreach (string reward in (Text(args, "reward") ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries))
					{
						if (reward.Split('*').Length > 2 || reward.Contains("="))
						{
							throw new InvalidOperationException("Bad format for reward: " + reward);
						}
						Reward(answer, session, reward);
					}
					break;
				case "player.levelUp":
				{
					// As PlayerLevelUpCommand's simulation: the rewards of the LevelGraduation row of the level the server
					// knows (each one added), and the level + 1.
					long level;
					JsonObject graduation;
					session.Scalars.TryGetValue("level", out level);
					if (Rows("LevelGraduation", "no level graduation rows: ").TryGetValue("_" + level, out graduation))
					{
						foreach (JsonNode reward in graduation["rewards"] as JsonArray ?? new JsonArray())
						{
							Reward(answer, session, (string)reward);
						}
					}
					Delta(answer, session, "level", 1);
					break;
				}
				case "test.player.init":
					session.Blob = null;
					session.Scalars.Clear();
					break;
				case "player.keepAlive":
				case "player.client.log":
				case "player.error":
				case "player.getSyncContent":
					break;
				default:
					Fail(answer, CommandNotRun, "the game-server stand-in does not run " + action);
					break;
			}
			return session;
		}

		/// <summary>Adds "scalars.NAME": amount to the answer's delta and to the player's scalars.</summary>
		static void Delta(JsonObject answer, GameServerPlayer player, string scalar, long amount)
		{
			if (string.IsNullOrEmpty(scalar))
			{
				throw new InvalidOperationException("scalar is required");
			}
			JsonObject messages = answer["messages"] as JsonObject;
			if (messages == null)
			{
				messages = new JsonObject { ["delta"] = new JsonObject() };
				answer["messages"] = messages;
			}
			JsonObject delta = (JsonObject)messages["delta"];
			string key = "scalars." + scalar;
			delta[key] = (delta[key] == null ? 0 : (long)delta[key]) + amount;
			long current;
			player.Scalars.TryGetValue(scalar, out current);
			player.Scalars[scalar] = current + amount;
		}

		/// <summary>Adds a reward, "N*uid" (or "N=uid", added too) or "uid" (1), to the answer's delta and the player's scalars.</summary>
		static void Reward(JsonObject answer, GameServerPlayer player, string reward)
		{
			string[] parts = reward.Split('*', '=');
			Delta(answer, player, parts[parts.Length - 1], parts.Length == 2 ? long.Parse(parts[0], CultureInfo.InvariantCulture) : 1);
		}

		/// <summary>
		/// A new player's starting scalars: the nonzero defaultAmount of each PlayerScalar row.
		/// </summary>
		Dictionary<string, long> StartingScalars()
		{
			Dictionary<string, long> scalars = new Dictionary<string, long>();
			foreach (JsonObject row in Rows("PlayerScalar", "no starting scalars for the new player: ").Values)
			{
				long amount = row["defaultAmount"] == null ? 0 : Long(row["defaultAmount"]);
				if (amount != 0)
				{
					scalars[(string)row["uid"]] = amount;
				}
			}
			return scalars;
		}

		/// <summary>
		/// The rows of a data sheet by uid in the patches the content config names (later patches win), read as the client
		/// reads them, from the bundles of the manifest at the CDN root. Empty (and logged after failure) when the CDN does
		/// not answer or holds no such patch.
		/// </summary>
		Dictionary<string, JsonObject> Rows(string sheet, string failure)
		{
			Dictionary<string, JsonObject> rows = new Dictionary<string, JsonObject>();
			try
			{
				string root = CdnRoot.TrimEnd('/');
				string manifestUrl = Manifest.Contains("://") ? Manifest : root + "/" + Manifest;
				JsonObject paths = (JsonObject)JsonNode.Parse(Cdn.GetStringAsync(manifestUrl).GetAwaiter().GetResult())["paths"];
				Dictionary<string, string> patches = new Dictionary<string, string>();
				foreach (KeyValuePair<string, JsonNode> path in paths)
				{
					if (path.Key == "android/android")
					{
						continue;
					}
					ReadPatches(Cdn.GetStringAsync(root + "/" + path.Value["v"] + "/" + path.Key).GetAwaiter().GetResult(), patches);
					if (Patches.TrueForAll(patch => patches.ContainsKey(Path.GetFileNameWithoutExtension(patch).ToLowerInvariant())))
					{
						break;
					}
				}
				foreach (string patch in Patches)
				{
					// "patches/base.json" is the asset Design/Data/Patches/base, as BaseDataStartupTask loads it.
					string name = Path.GetFileNameWithoutExtension(patch).ToLowerInvariant();
					string text;
					if (!patches.TryGetValue(name, out text))
					{
						throw new InvalidOperationException("no patch " + patch + " in the CDN's bundles");
					}
					foreach (JsonNode row in JsonNode.Parse(text)["content"]?[sheet]?["objects"] as JsonArray ?? new JsonArray())
					{
						if (row["uid"] != null)
						{
							rows[(string)row["uid"]] = (JsonObject)row;
						}
					}
				}
			}
			catch (Exception e) when (!(e is OutOfMemoryException))
			{
				rows.Clear();
				Action<string> logged = Logged;
				if (logged != null)
				{
					logged(failure + e.Message);
				}
			}
			return rows;
		}

		/// <summary>Adds the bundle's Design/Data/Patches assets (bundle text format) to patches, by lower-case name.</summary>
		static void ReadPatches(string bundle, Dictionary<string, string> patches)
		{
			const string prefix = "#asset assets/data/design/data/patches/";
			string[] lines = bundle.Replace("\r\n", "\n").Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				if (!lines[i].StartsWith(prefix, StringComparison.Ordinal))
				{
					continue;
				}
				string path = lines[i].Substring(prefix.Length).Split(' ')[0];
				StringBuilder body = new StringBuilder();
				for (int j = i + 1; j < lines.Length && !lines[j].StartsWith("#asset ", StringComparison.Ordinal); j++)
				{
					body.Append(lines[j]).Append('\n');
				}
				patches[Path.GetFileNameWithoutExtension(path)] = body.ToString();
			}
		}

		static void Fail(JsonObject answer, uint status, string reason)
		{
			answer["status"] = status;
			answer["reason"] = reason;
		}

		static GameServerPlayer Fail(JsonObject answer, uint status, string reason, GameServerPlayer session)
		{
			Fail(answer, status, reason);
			return session;
		}

		/// <summary>
		/// A request token is "&lt;unix seconds&gt;:&lt;hex HMAC-SHA256 of "playerId:seconds" keyed with the secret&gt;",
		/// at most a day off the server's clock.
		/// </summary>
		static bool TokenValid(string token, string playerId, string secret, long now)
		{
			int colon = token == null ? -1 : token.IndexOf(':');
			long seconds;
			if (colon <= 0 || !long.TryParse(token.Substring(0, colon), NumberStyles.None, CultureInfo.InvariantCulture, out seconds)
				|| Math.Abs(now - seconds) > TokenMaxAgeSeconds)
			{
				return false;
			}
			using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret ?? string.Empty)))
			{
				byte[] expected = hmac.ComputeHash(Encoding.UTF8.GetBytes(playerId + ":" + token.Substring(0, colon)));
				return string.Equals(Convert.ToHexString(expected), token.Substring(colon + 1), StringComparison.OrdinalIgnoreCase);
			}
		}
		#endregion

		#region Helpers
		static long Long(JsonNode node)
		{
			if (node == null)
			{
				throw new InvalidOperationException("value is required");
			}
			return (long)Math.Round(node.GetValue<double>());
		}

		static string Text(JsonObject json, string key)
		{
			JsonNode node = json[key];
			return node != null && node.GetValueKind() == JsonValueKind.String ? (string)node : null;
		}

		/// <summary>Compares dotted versions part by part (a missing or non-numeric part counts as 0).</summary>
		static int CompareVersions(string a, string b)
		{
			string[] left = (a ?? string.Empty).Split('.', '-');
			string[] right = (b ?? string.Empty).Split('.', '-');
			for (int i = 0; i < Math.Max(left.Length, right.Length); i++)
			{
				int x;
				int y;
				int.TryParse(i < left.Length ? left[i] : "0", out x);
				int.TryParse(i < right.Length ? right[i] : "0", out y);
				if (x != y)
				{
					return x < y ? -1 : 1;
				}
			}
			return 0;
		}
		#endregion
	}
}
