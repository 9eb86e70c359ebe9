using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Player;
using Princess.Game.Player.Module;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The developer tools where the code opens them on the running game (started as examples/Start starts it): the cheat
	/// menu from Settings, the performance overlay and its debug window, the asset viewer of IntegrationCore, and the
	/// server override menu on the Core object with GameConfigStartupTask.AdjustConfig on the next start.
	/// </summary>
	public class DevToolTests : GameRunTests
	{
		readonly int requestWait = EngineHost.RequestWaitMilliseconds;

		public DevToolTests()
			: base("devtool")
		{
		}

		public override void Dispose()
		{
			Cheats.ShowInGameDebugText = false;
			Cheats.BundleCompletionDelay = 0f;
			EngineHost.RequestWaitMilliseconds = requestWait;
			base.Dispose();
		}

		/// <summary>Builds the scene with coreType and runs frames, typing the start's answers as their screens come up, until done().</summary>
		bool Start(Type coreType, Func<bool> done, int maxFrames = 3000)
		{
			if (host == null)
			{
				host = new StartHost(DevAssets());
				host.EnsureCdn();
			}
			host.Start(coreType);
			return RunAnswering(done, maxFrames);
		}

		/// <summary>The repo's Assets when its config is a developer one, else a copy whose shipped config says "dev" (and serves the CDN on a free port).</summary>
		string DevAssets()
		{
			string source = StartHost.FindRepoAssets();
			Boomlagoon.JSON.JSONObject config = StartHost.ReadConfig(source);
			if (config.GetString("environment") != "prod")
			{
				return source;
			}
			string copy = CopyOfRepoAssets();
			config["environment"] = "dev";
			config["cdnRoot"] = "http://127.0.0.1:" + Princess.Server.GameServer.FreePort() + "/cdn";
			File.WriteAllText(Path.Combine(copy, "Resources", "config.bytes"), Princess.Persistence.AesCipher.Encrypt(config.ToString(), GameConfig.Salt()));
			return copy;
		}

		/// <summary>Carries out each typed line, running frames until it can be done, then a few frames more.</summary>
		void Do(params string[] lines)
		{
			foreach (string line in lines)
			{
				Assert.True(EngineHost.RunUntil(() => host.Execute(line) == StartHost.CommandResult.Done, 300, StartHost.FrameTime), "could not: " + line);
				EngineHost.RunFrames(3, StartHost.FrameTime);
			}
		}

		static bool Loaded<T>() where T : ScreenBase
		{
			ScreenManager screens = Service.Get<ScreenManager>();
			T screen = screens == null ? null : screens.GetScreen<T>();
			return screen != null && screen.IsLoaded;
		}

		[Fact]
		public void CheatMenuFromSettingsChangesThePlayersDataAndTheDebugSettings()
		{
			Assert.True(Start(typeof(Core), InHome), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			int soft = Scalar("soft");

			Do("click settings_button", "click cheat_button");
			Assert.True(EngineHost.RunUntil(() => Loaded<CheatMenuScreen>(), 100, StartHost.FrameTime), "cheat menu not shown");
			Do("click toggle_in_game_text_button");
			Assert.True(Cheats.ShowInGameDebugText);
			Do("click reward_scalar_button", "type tb_input_field 50*soft 1*char_bnb_rose", "click tb_ok_button");
			Assert.True(EngineHost.RunUntil(() => Scalar("soft") == soft + 50, 100, StartHost.FrameTime));
			Assert.Equal(1, Scalar("char_bnb_rose"));
			// A reward that does not parse throws in the button's handler: logged as Unity logs it, and the run goes on.
			Do("click reward_scalar_button", "type tb_input_field x*soft", "click tb_ok_button");
			Assert.IsType<FormatException>(Assert.Single(EngineHost.Exceptions));
			EngineHost.Exceptions.Clear();
			// The unlocked character's state label appears above it (dev environment + in-game debug text on).
			Assert.True(EngineHost.RunUntil(() => EngineHost.SceneObjectsSnapshot().Any(g => g.name.EndsWith("WorldDebugText")), 600, StartHost.FrameTime));

			Do("click toggle_show_collision");
			Assert.True(Service.Get<Location>().DebugShowCollision);
			Do("type date_offset_input_field 3");
			Assert.Equal(3, PlayerPrefs.GetInt("date_offset"));
			Do("click load_unlocked_bundles_toggle_button");
			Assert.Equal(1, PlayerPrefs.GetInt("Princess_DebugOnlyLoadUnlockedBundles"));
			Assert.NotNull(StartHost.FindActive<Text>("text", t => t.text == "Load Only Unlocked Bundles"));
			Do("click daily_quest_button");
			Assert.NotEmpty(Service.Get<GamePlayer>().GetModule<DailyQuestModule>().ActiveDailyObjectives);

			Assert.True(Service.Get<LevelUpData>().CurrentLevelXp(out int level, out int levelXp, out int xpNeeded));
			int xpBefore = Scalar("xp");
			Do("click level_up_button");
			Assert.True(EngineHost.RunUntil(() => Scalar("xp") == xpBefore + xpNeeded, 100, StartHost.FrameTime));
			// With the tutorial's xp that finishes the level: its level-up screen comes up over the menu and is collected.
			Assert.True(EngineHost.RunUntil(() => Shown<LevelUpScreen>(), 200, StartHost.FrameTime), "level-up not shown");
			Do("click collect_button");
			Assert.True(EngineHost.RunUntil(() => !Shown<LevelUpScreen>(), 200, StartHost.FrameTime), "level-up still shown");
			Do("click iap_mode_button");
			Assert.Equal(Princess.Plugin.IAP.SimulatedInitializationError.NONE + 1, Service.Get<Princess.Plugin.IAP.IAPController>().simulatedInitializationError);
			Assert.NotNull(StartHost.FindActive<Text>("text", t => t.text.StartsWith("IAP Mode:\n")));
			Do("click rate_app_button");
			Assert.True(EngineHost.RunUntil(() => Loaded<RateThisAppScreen>(), 100, StartHost.FrameTime));

			// The reset clears the player's local data and reloads the scene: the next start makes a new player.
			GameObject core = host.CoreObject;
			Do("click reset_game_button");
			Assert.True(RunAnswering(() => host.CoreObject != core && InHome()), "no new start after the reset");
			Assert.Equal(soft, Scalar("soft"));
			Assert.Equal(0, Scalar("char_bnb_rose"));
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void PerformanceOverlayDetailsOpenTheDebugWindowThatDrawsTheChosenServicesFields()
		{
			Assert.True(Start(typeof(Core), InHome), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			Do("click settings_button", "click cheat_button", "click toggle_perf_stats_button");
			Assert.True(EngineHost.RunUntil(() => Loaded<PerformanceScreen>(), 100, StartHost.FrameTime));
			Assert.EndsWith(" MB", StartHost.FindActive<Text>("totalMemQuick_text", t => true).text);

			Do("click details_button");
			Assert.NotNull(UnityEngine.Object.FindObjectOfType<InGameDebugGUIWindow>());
			Do("press Config");
			List<string> drawn = UnityEngine.GUI.Drawn.ToList();
			Assert.Contains("Debug", drawn);
			Assert.Contains("Player", drawn);
			int environment = drawn.IndexOf("Environment");
			Assert.True(environment >= 0, string.Join(" | ", drawn));
			Assert.Equal(Service.Get<GameConfig>().Environment, drawn[environment + 1]);

			Do("click details_button");
			EngineHost.RunFrames(2, StartHost.FrameTime);
			Assert.Null(UnityEngine.Object.FindObjectOfType<InGameDebugGUIWindow>());
		}

		[Fact]
		public void IntegrationCoreOpensTheAssetViewerWhoseBrowserPutsTheChosenEntityInTheWorld()
		{
			Assert.True(Start(typeof(IntegrationCore), () => Loaded<AssetViewerScreen>()), "asset viewer not shown; last task " + host.StartedTasks.LastOrDefault() + " state " + StartHost.CurrentStateName);
			Assert.Equal("IntegrationHomeState", StartHost.CurrentStateName);
			Location location = Service.Get<Location>();
			int fountains = location.GetNumberOfEntities("ent_bnb_fountain");

			Do("click select_asset_button");
			Assert.True(EngineHost.RunUntil(() => Loaded<EntityBrowserScreen>(), 100, StartHost.FrameTime));
			// The tiles are clones of one template: the screen knows each by its element name (template name + item id).
			Assert.True(Service.Get<ScreenManager>().GetScreen<EntityBrowserScreen>().GetElement<Button>("market_item_button_market_item_ent_bnb_fountain").Click());

			Assert.True(EngineHost.RunUntil(() => location.GetNumberOfEntities("ent_bnb_fountain") == fountains + 1 && Loaded<AssetViewerScreen>(), 200, StartHost.FrameTime));
			Assert.Null(Service.Get<ScreenManager>().GetScreen<EntityBrowserScreen>());
			Assert.Empty(EngineHost.Exceptions);
		}

		static bool ConfigLoaded()
		{
			GameConfig config = Service.Get<GameConfig>();
			return config != null && config.HasLoaded;
		}

		/// <summary>The serverUrl of a config file the project ships in Resources for the overrides.</summary>
		static string ShippedServerUrl(string resource)
		{
			JsonNode json = JsonNode.Parse(File.ReadAllText(Path.Combine(StartHost.FindRepoAssets(), "Resources", resource + ".json")));
			return (string)json["serverUrl"];
		}

		[Fact]
		public void ServerSelectFromTheCheatMenuSwitchesTheServerOnTheNextStart()
		{
			Assert.True(Start(typeof(Core), InHome), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			Do("click settings_button", "click cheat_button", "click server_select_button", "press User Defined Server:", "enter http://127.0.0.1:9");
			Assert.Contains("New Setting: userip (http://127.0.0.1:9)", UnityEngine.GUI.Drawn);
			GameObject core = host.CoreObject;
			Do("press Reset to New Server");

			// The menu stores the choice and reloads the scene; the next start reads the typed server.
			Assert.True(RunAnswering(() => host.CoreObject != core && ConfigLoaded(), 300), "no new start after the server select");
			Assert.Equal("userip", PlayerPrefs.GetString("ServerOverride"));
			Assert.Equal("http://127.0.0.1:9", Service.Get<GameConfig>().ServerUrl);
		}

		[Theory]
		[InlineData("dev", "ci")]
		[InlineData("userip", null)]
		[InlineData("default", "")]
		public void AdjustConfigTakesTheServerOfTheChosenConfigFileOrTheTypedAddress(string choice, string resource)
		{
			PlayerPrefs.SetString("ServerOverride", choice);
			PlayerPrefs.SetString("ServerOverrideUserIP", "http://127.0.0.1:9");

			Assert.True(Start(typeof(Core), ConfigLoaded, 300));

			string expected = resource == null ? "http://127.0.0.1:9" : resource == "" ? "" : ShippedServerUrl(resource);
			Assert.Equal(expected, Service.Get<GameConfig>().ServerUrl);
		}
			[Fact]
		public void LoadingScreenDebugButtonToggleTheBundleCompletionDelay()
		{
			Assert.True(Start(typeof(Core), () => Loaded<LoadingScreen>()), "loading screen not shown");
			List<string> logged = new List<string>();
			Application.logMessageReceived += (message, stack, type) => logged.Add(message);
			Do("click debug_toggle_bundle_completion_delay", "read");
			Assert.Equal(5f, Cheats.BundleCompletionDelay);
			Assert.Contains("\n[screen]   completion_delay_text: Delay = 5", logged.Last());
			Do("click debug_toggle_bundle_completion_delay");
			Assert.Equal(0f, Cheats.BundleCompletionDelay);
		}

		[Fact]
		public void LoadingScreenInjectsAnErrorIntoTheDownloadStillRunningWhenFramesDoNotWaitForRequests()
		{
			// As the start runs with --no-request-wait, after an earlier start's loading screen set the completion delay
			// (a reset then empties the bundle cache): the patch download still runs when the loading screen shows.
			EngineHost.RequestWaitMilliseconds = 0;
			Cheats.BundleCompletionDelay = 5f;
			Assert.True(Start(typeof(Core), () => Loaded<LoadingScreen>()), "loading screen not shown");
			Do("click debug_inject_error_button");
			Assert.Contains(log.Messages(LogLevel.Warning), m => m.Contains("reason: Loading Screen Injected Error"));
		}

		[Fact]
		public void BundlesStillQueuedWhenPatchingStartsAreLoadedAndTheStartReachesHomeState()
		{
			// As in the test above, the completion delay keeps the bundles that the story pick started downloading (one
			// active, the rest queued) when the loading state patches again. Each bundle's 5 s delay takes 150 frames, and the
			// downloads run in real time beside frames that no longer wait for them, so the start gets room past 3000 frames.
			EngineHost.RequestWaitMilliseconds = 0;
			Cheats.BundleCompletionDelay = 5f;
			Assert.True(Start(typeof(Core), InHome, 10000), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
		}
			[Fact]
		public void StressTestCheatTravelsToTheCrowdedLocationAndBackToHome()
		{
			Assert.True(Start(typeof(Core), InHome), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			Location home = Service.Get<GameWorld>().CurrentLocation;
			Do("click settings_button", "click cheat_button", "click stress_test_location_button");

			Assert.True(EngineHost.RunUntil(() => InHome() && Service.Get<GameWorld>().CurrentLocation != home, 600, StartHost.FrameTime));
			Assert.Equal(56, Service.Get<GameWorld>().CurrentLocation.GetNumberOfEntities("ent_bnb_fountain"));
			Assert.Empty(EngineHost.Exceptions);
		}
	}
}
