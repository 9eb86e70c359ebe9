using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Boomlagoon.JSON;
using Princess.Game.BILogging;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Commands.Player;
using Princess.Game.Server.Utils;
using Princess.Game.Server.Veltanor;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Server;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The client's own ServerAPIGame and Dispatcher against the game-server stand-in, started in-process on a free
	/// loopback port.
	/// </summary>
	public class GameServerTests : IDisposable
	{
		/// <summary>
		/// A GUID makes the folder unique, so parallel or repeated runs never share stored players
		/// or client data.
		/// </summary>
		readonly string folder = Path.Combine(Path.GetTempPath(), "princess-gameserver-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Only NewClient talks to this server; tests that go through Start use host.GameServer,
		/// which the host creates from the config.
		/// </summary>
		GameServer server;
		StartHost host;

		public GameServerTests()
		{
			EngineHost.Reset();
			Service.ResetAll();
			// Keeps the client's stored data inside the test folder, so Dispose removes it along
			// with everything else.
			EngineHost.PersistentDataPath = Path.Combine(folder, "client");
			LogCapture.Start();
			server = GameServer.Start("http://127.0.0.1:" + GameServer.FreePort(), "http://127.0.0.1:1/cdn", Path.Combine(folder, "server"));
		}

		public void Dispose()
		{
			// host is set only by Start, so tests that use NewClient leave it null.
			if (host != null)
			{
				host.Dispose();
			}
			server.Dispose();
			Service.ResetAll();
			EngineHost.Reset();
			// Cleared after the reset so that nothing that runs later still points into the folder
			// deleted on the next line.
			EngineHost.PersistentDataPath = null;
			// The delete is recursive and removes the client data, the server's players file and
			// server.json together.
			Directory.Delete(folder, true);
		}

		/// <summary>A fresh client session (the services login needs and a ServerAPIGame naming the server).</summary>
		ServerAPIGame NewClient()
		{
			// Dropping every service first means the session starts only with the four registered
			// here, with no state left from the constructor or an earlier client.
			Service.ResetAll();
			Service.Set(new GameEvents());
			Service.Set(new BI());
			Service.Set(new SaveDataManager());
			ServerAPIGame api = new ServerAPIGame(server.Url);
			Service.Set<IServerAPI>(api);
			return api;
		}

		/// <summary>Starts the login and runs frames until it reports; returns the status.</summary>
		static uint LogIn(ServerAPIGame api)
		{
			// Stays null until FinishedAuthentication fires, so HasValue tells a reply apart from
			// no reply; a successful login reports 0, as the social network test expects.
			uint? status = null;
			api.FinishedAuthentication += s => status = s;
			api.StartLoginProcess();
			Assert.True(EngineHost.RunUntil(() => status.HasValue, 300), "no login result");
			return status.Value;
		}

		/// <summary>
		/// A start as examples/Start runs it with <c>--config</c>: the shipped config with a serverUrl (and a cdnRoot) on free
		/// loopback ports, the host's game-server stand-in keeping its players in the test folder. Types the answers that come
		/// up, in order, until done() or maxFrames.
		/// </summary>
		bool Start(string configFile, Func<bool> done, int maxFrames, Action<GameServer> setUp = null, params string[] answers)
		{
			// A second or third Start in the same test disposes the previous host and resets
			// engine and services. What remains is the client's stored data and the server's
			// players file, which is the state a restart should carry over.
			if (host != null)
			{
				host.Dispose();
				EngineHost.Reset();
				Service.ResetAll();
			}
			host = StartHost.WithConfig(configFile);
			Assert.True(host.EnsureCdn());
			// Every call passes the same server folder, so a restarted server reloads the players
			// written by the previous one.
			Assert.True(host.EnsureGameServer(Path.Combine(folder, "server")));
			Assert.NotNull(host.GameServer);
			if (setUp != null)
			{
				// Runs before host.Start, so hooks such as Logged or MinClientVersion are in place
				// before the client sends its first request.
				setUp(host.GameServer);
			}
			host.Start(typeof(Core));
			// next indexes the first answer not yet carried out. The inner loop can carry out
			// several answers in one frame, but it stops at the first one that is not Done yet and
			// tries it again on the next frame, so the answers keep their order.
			int next = 0;
			for (int frame = 0; frame < maxFrames && !done(); frame++)
			{
				while (next < answers.Length && host.Execute(answers[next]) == StartHost.CommandResult.Done)
				{
					next++;
				}
				host.Frame();
				host.PollStartedTasks();
			}
			// done() is checked once more after the last frame, so a condition reached on frame
			// maxFrames still counts.
			return done();
		}

		string ServerConfig()
		{
			string file = Path.Combine(folder, "server.json");
			Directory.CreateDirectory(folder);
			// Each FreePort call picks a port, one for the game server and one for the CDN.
			File.WriteAllText(file, "{\"serverUrl\": \"http://127.0.0.1:" + GameServer.FreePort() + "\", \"cdnRoot\": \"http://127.0.0.1:" + GameServer.FreePort() + "/cdn\"}");
			return file;
		}

		[Fact]
		public void StartAgainstTheServerRegistersReachesHomeUploadsThePlayersSaveAndLogsInWithTheStoredIdNextTime()
		{
			string config = ServerConfig();
			GameServer first = null;
			Assert.True(Start(config, () => StartHost.CurrentStateName == "HomeState", 3000, s => first = s,
				"click acknowledge_button", "type age_text_field 30", "click confirm_button", "click story_unlock_button"), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			ServerAPIGame firstApi = Assert.IsType<ServerAPIGame>(Service.Get<IServerAPI>());
			string playerId = firstApi.PlayerId;
			// A new player registers first; Take(3) ignores whatever saves and other requests
			// follow.
			Assert.Equal(new[] { "auth.preauth.registerPlayerAndGetAuthToken", "player.login", "player.content.get" }, first.Actions.Take(3));
			Assert.Equal(ServerAPIState.ONLINE, firstApi.State);
			Assert.NotNull(first.Players.Find(playerId));
			Assert.Equal(playerId, firstApi.LoginResult.PlayerID);
			Assert.True((bool)firstApi.LoginResult.ResultJSON["isNewPlayer"]);
			Assert.NotEqual(0ul, firstApi.LastLoginTime);

			// The new player starts with the server's starting values, the data's defaults, as the HUD shows them.
			EngineHost.RunFrames(5);
			GameData data = Service.Get<GameData>();
			Assert.True(data.GetItem<PlayerScalarItem>("soft").defaultAmount > 0);
			Assert.Equal(data.GetItem<PlayerScalarItem>("soft").defaultAmount.ToString(), StartHost.FindActive<Text>("soft_currency_text", t => true).text);
			Assert.Equal(data.GetItem<PlayerScalarItem>("hard").defaultAmount.ToString(), StartHost.FindActive<Text>("hard_currency_text", t => true).text);
			Assert.Equal(data.GetItem<PlayerScalarItem>("soft").defaultAmount, first.Players.Find(playerId).Scalars["soft"]);
			Assert.Equal(data.GetItem<PlayerScalarItem>("player_notification_state").defaultAmount, Service.Get<PlayerData>().GetScalar("player_notification_state"));

			// The first save after login goes up as a batch: the age the player typed at the age gate reaches the server.
			Assert.True(host.RunUntil(() => first.Actions.Contains("player.update.async.blob"), 300), "no save uploaded");
			Assert.Equal("30", (string)first.Players.Find(playerId).Blob["age"]);
			Assert.Equal(StartHost.CommandResult.Quit, host.Execute("quit"));

			// The next start (the server restarted from its players file) proves the stored secret and gets the stored save.
			GameServer second = null;
			// Only the sunset acknowledgement is typed this time, because the returning player is
			// expected to reach HomeState without the age gate or the story choice.
			Assert.True(Start(config, () => StartHost.CurrentStateName == "HomeState", 3000, s => second = s,
				"click acknowledge_button"), "second start: HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			Assert.Equal(new[] { "auth.getAuthToken", "player.login", "player.content.get" }, second.Actions.Take(3));
			ServerAPIGame api = (ServerAPIGame)Service.Get<IServerAPI>();
			Assert.Equal(playerId, api.PlayerId);
			Assert.Equal(second.Players.Find(playerId).AuthKey, api.AuthToken);
			Assert.False((bool)api.LoginResult.ResultJSON["isNewPlayer"]);
			Assert.Equal("30", (string)api.LoginResult.ResultJSON["age"]);
			Assert.Equal(1, second.Players.Count);
			Assert.Equal(StartHost.CommandResult.Quit, host.Execute("quit"));

			// A stored secret that does not match is refused (800); the client then registers that id again, which the
			// server refuses too (the id is taken with another secret).
			ANDIHelper.ANDIAppData appData = new ANDIHelper.ANDIAppData();
			ANDIHelper.GetAppData(appData);
			appData.Secret = "not the secret";
			ANDIHelper.SetAppData(appData);
			PlayerPrefs.Save();
			var answered = new ConcurrentQueue<string>();
			// Logged receives one "action status" string for each reply. The run ends once two
			// have arrived, and it is bounded at 600 frames because this start is refused and
			// never reaches home.
			Assert.True(Start(config, () => answered.Count >= 2, 600, s => s.Logged = answered.Enqueue), "third start: no login answered");
			Assert.Equal(new[] { "auth.getAuthToken 800", "auth.preauth.registerPlayerAndGetAuthToken 800" }, answered.Take(2));
		}

		[Fact]
		public void StartAgainstAServerThatRefusesTheClientVersionEndsOnTheForceUpdateScreen()
		{
			GameServer refusing = null;
			var answered = new ConcurrentQueue<string>();
			Func<bool> updateShown = () => Service.Get<ScreenManager>() != null && Service.Get<ScreenManager>().GetScreen<ForceUpdateScreen>() != null
				&& Service.Get<ScreenManager>().GetScreen<ForceUpdateScreen>().IsLoaded;
			// With a minimum client version set on the server, player.login is refused;
			// registration before it still succeeds.
			Assert.True(Start(ServerConfig(), updateShown, 600, s => { refusing = s; s.MinClientVersion = "1.9.4"; s.Logged = answered.Enqueue; }), "no ForceUpdateScreen; last task " + host.StartedTasks.LastOrDefault());
			EngineHost.RunFrames(30);

			Assert.Equal(new[] { "auth.preauth.registerPlayerAndGetAuthToken", "player.login" }, refusing.Actions);
			Assert.Equal("player.login " + ServerStatusCode.CLIENT_VERSION_TOO_OLD, answered.Last());
			ServerAPIGame api = (ServerAPIGame)Service.Get<IServerAPI>();
			// The client stays in AUTHENTICATING with no login result, which shows that the
			// refused login was never treated as complete.
			Assert.Equal(ServerAPIState.AUTHENTICATING, api.State);
			Assert.Null(api.LoginResult);
			Assert.NotNull(StartHost.FindActive<UnityEngine.UI.Button>("update_button", b => b.IsInteractable()));
			Assert.Equal("ApplicationLoadState: ServerLoginTask", host.StartedTasks.Last());
			Assert.Equal("ApplicationLoadState", StartHost.CurrentStateName);
		}

		[Fact]
		public void ASocialNetworksTokenIsAssociatedWithThePlayerAndARequestWithoutOneIsRefusedWithoutADesync()
		{
			// A local capture lets the final assertion check the warnings logged during this test
			// alone.
			LogCapture log = LogCapture.Start();
			ServerAPIGame api = NewClient();
			Assert.Equal(0u, LogIn(api));
			var statuses = new List<uint>();
			api.Enqueue(new PlayerSocialNetworkAssociateCommand(api.PlayerId, "facebook", "access-1", null, null, r => statuses.Add(r.Status)));
			api.Enqueue(new PlayerSocialNetworkAssociateCommand(api.PlayerId, "googlePlay", null, "auth-1", null, r => statuses.Add(r.Status)));
			// This third command carries neither token, and it is the one the server refuses with
			// ASSOCIATED_WITH_DIFFERENT_ACCOUNT_FOR_NETWORK.
			api.Enqueue(new PlayerSocialNetworkAssociateCommand(api.PlayerId, "googlePlay", null, null, null, r => statuses.Add(r.Status)));
			// Sends the three queued commands together, and each callback records its status in
			// order.
			api.Sync();
			Assert.True(EngineHost.RunUntil(() => statuses.Count == 3, 300), "no reply to the batch");

			Assert.Equal(new uint[] { 0, 0, ServerStatusCode.ASSOCIATED_WITH_DIFFERENT_ACCOUNT_FOR_NETWORK }, statuses);
			Dictionary<string, string> networks = server.Players.Find(api.PlayerId).SocialNetworks;
			Assert.Equal("access-1", networks["facebook"]);
			Assert.Equal("auth-1", networks["googlePlay"]);
			// The refused command is answered normally and does not put the client into a desync.
			Assert.DoesNotContain(log.Messages(LogLevel.Warning), m => m.StartsWith("ServerAPI OnDesync"));
		}
	}
}
