/*
 * Tests the game's plugin startup and what each plugin does, in two fixtures. PluginTests builds a
 * small host: a HostCore component registered as ICore, GameEvents and BI. StartWith registers the
 * plugin classes, then runs a StartupTaskController holding a config task with only the named
 * plugin sections, followed by StartPluginsStartupTask. It pumps EngineHost frames until the
 * controller's completion callback fires. RecordingServer holds server commands until a test
 * answers them with a chosen status. PluginsInTheRunningGameTests starts the whole Core through
 * StartHost and types UI commands until HomeState is reached. Both fixtures reset the static
 * service registry and EngineHost in the constructor and in Dispose, because xUnit makes a fresh
 * instance per test while that state is global.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Boomlagoon.JSON;
using Cytera.ELVOFENAnalytics;
using Cytera.MobileConnector.Ads;
using Princess.Game.BILogging;
using Princess.Game.Config;
using Princess.Game.Data;
using Princess.Game.Events;
using Princess.Game.Notifications;
using Princess.Game.Player;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Commands.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Plugin;
using Princess.Plugin.ComScore;
using Princess.Plugin.ElvofenAnalytics;
using Princess.Plugin.GameServices;
using Princess.Plugin.HockeyApp;
using Princess.Plugin.IAP;
using Princess.Plugin.Kochava;
using Princess.Plugin.LocalNotification;
using Princess.Plugin.MemoryMonitor;
using Princess.Plugin.MoPub;
using Princess.Plugin.ReferralStore;
using Princess.Plugin.Social;
using Princess.Plugin.Swrve;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;
using Princess.Utils.Startup.Tasks;
using UnityEngine;
using Xunit;
using GameServicesWrapper = com.cytera.princess.plugin.GameServicesWrapper;
using DeviceNotifications = com.cytera.princess.plugin.LocalNotificationPlugin;

namespace Princess.Tests
{
	/// <summary>
	/// Each plugin through its own code: the start's Bootstrap and StartPlugins tasks with a config
	/// naming the plugins, then the plugin's job on its SDK stand-in.
	/// </summary>
	public class PluginTests : IDisposable
	{
		/// <summary>
		/// The host's part of the scene's Core object: frame, pause and quit events (the game's own
		/// Core would run the whole load, which these tests leave out).
		/// </summary>
		class HostCore : MonoBehaviour, ICore
		{
			/// <summary>
			/// These three events are raised only by the Update, OnApplicationPause and
			/// OnApplicationQuit methods below.
			/// </summary>
			public event OnCoreFrameUpdateHandler FrameUpdate;
			public event OnApplicationPauseHandler AppPause;
			public event OnApplicationQuit AppQuit;
			/// <summary>
			/// The empty accessors discard every handler, so GUI subscribers are never called.
			/// </summary>
			public event OnGUIHandler GUIUpdate { add { } remove { } }
			public float RealTimeSinceStartup { get { return Time.realtimeSinceStartup; } }
			public float DeltaTime { get { return Time.deltaTime; } }
			public GameObject CoreGameObject { get { return gameObject; } }
			public RequestDispatcher NetDispatcher { get { return null; } }
			public bool DebugQuickStart { get { return false; } }
			public bool DebugOnlyLoadUnlockedBundles { get { return false; } }
			public bool DebugSendDuplicatePlayerRegistration { get; set; }
			public bool RecordSession { get { return false; } }
			public bool ShouldMuteMusic { get { return false; } }
			public List<string> PatchStackOverride { get { return null; } }

			/// <summary>
			/// The engine calls the parameterless Update each frame and it forwards Time.deltaTime.
			/// A caller can also pass an explicit dt to the overload.
			/// </summary>
			public void Update() { Update(Time.deltaTime); }
			public void Update(float dt) { FrameUpdate?.Invoke(dt); }
			/// <summary>
			/// The engine finds OnApplicationPause and OnApplicationQuit by name, so they work
			/// while private. They turn engine pause and quit into the AppPause and AppQuit events.
			/// </summary>
			void OnApplicationPause(bool paused) { AppPause?.Invoke(paused); }
			void OnApplicationQuit() { AppQuit?.Invoke(); }
		}

		/// <summary>
		/// The game server's side of the commands a plugin sends: kept until the test answers.
		/// </summary>
		internal class RecordingServer : IServerAPI
		{
			/// <summary>
			/// Sync, Async and Enqueue all append to Sent in call order, and none of them runs the
			/// command. Nothing completes until a test calls Answer.
			/// </summary>
			public readonly List<ICommand> Sent = new List<ICommand>();
			public event AuthenticationFinishedHandler FinishedAuthentication { add { } remove { } }
			public event DeltaProcessedEvent OnDeltaProcessedEvent { add { } remove { } }
			public Dispatcher Dispatcher { get { return null; } }
			/// <summary>
			/// This is the same id the purchase test gives GamePlayer, and that test expects it in
			/// the receipt request.
			/// </summary>
			public string PlayerId { get { return "player-1"; } }
			public string ServerURLMessage { get { return string.Empty; } }
			public string Version { get { return "test"; } }
			public LoginResponse LoginResult { get { return null; } }
			public ulong ServerTime { get; set; }
			public ServerAPIState State { get; set; }
			public string AuthToken { get; set; }
			public ulong LastLoginTime { get; set; }
			public int KeepAliveWaitTime { get; set; }
			public string DisplayName { get { return "Server"; } }
			public void DrawGUI() { }
			public void StartLoginProcess() { }
			public void StartSession() { }
			public void Sync(ICommand command) { Sent.Add(command); }
			public void Async(ICommand command) { Sent.Add(command); }
			public void Enqueue(ICommand command) { Sent.Add(command); }
			public bool HandleDesync(DesyncType type, uint statusCode, string details = "", Action retryAction = null) { return false; }
			public void HandleMessages(Messages messages) { }
			public void HandlePendingMessages() { }
			public bool MatchProtocolVersion(uint protocolVersion) { return true; }
			public void OnDesync(string message, uint status, ProtocolResult result, Action retryAction = null) { }
			public void ProcessDelta(Delta delta) { }
			public void ServerError(string msg, uint status) { }

			/// <summary>
			/// Single throws unless exactly one command of type T was sent. The status is written
			/// into the command's response, and OnComplete is passed true only for status 0. For
			/// example, Answer&lt;PlayerSocialNetworkAssociateCommand&gt;(500) completes that
			/// command as failed.
			/// </summary>
			public T Answer<T>(uint status) where T : class, ICommand
			{
				T command = Sent.OfType<T>().Single();
				command.Response.Status = status;
				command.OnComplete(status == 0);
				return command;
			}
		}

		/// <summary>
		/// Holds one section per plugin name. RunStart copies only the requested sections under
		/// "plugins", so a plugin whose name is not passed gets no section.
		/// </summary>
		const string PluginSections = @"{
			""HockeyApp"": { ""appid"": ""hockey-app"", ""secret"": ""s"", ""updateManager"": false, ""autoUpload"": true, ""reportLogError"": true },
			""ELVOFENAnalytics"": { ""key"": ""elvofen-key"", ""secret"": ""elvofen-secret"" },
			""IAP"": { ""base64EncodedPublicKey"": ""store-key"", ""iapEnabled"": true },
			""ComScore"": { ""appName"": ""princess"", ""customerC2"": ""c2"", ""publisherSecret"": ""secret"" }
		}";

		/// <summary>
		/// Captures log messages so tests can assert on them by level.
		/// </summary>
		readonly LogCapture log;
		readonly HostCore core;

		public PluginTests()
		{
			// The static stores and SDK objects are reset before any service is made, so
			// purchases, owned products and analytics events from an earlier test cannot leak in.
			EngineHost.Reset();
			Service.ResetAll();
			GoogleIAB.ResetTestStore();
			global::Kochava.ResetForTests();
			ELVOFENAnalytics.ResetForTests();
			log = LogCapture.Start();
			core = new GameObject("Core").AddComponent<HostCore>();
			Service.Set<ICore>(core);
			// Service.Set returns the instance it registers, so Initialize runs on the GameEvents
			// that later lookups will find.
			Service.Set(new GameEvents()).Initialize();
			Service.Set(new BI());
		}

		public void Dispose()
		{
			// The IAP controller and plugin manager are stopped before ResetAll, which would
			// remove them from Service. The null-conditional calls cover tests that never created
			// them.
			Service.Get<IAPController>()?.Shutdown();
			Service.Get<PluginManager>()?.Stop();
			GoogleIAB.ResetTestStore();
			Service.ResetAll();
			EngineHost.Reset();
		}

		/// <summary>
		/// The start's plugin part: the services Bootstrap sets that the plugins use and its
		/// RegisterPlugins, then as tasks the config (what GameConfigStartupTask reads) and
		/// StartPlugins. The rest of Bootstrap (UI camera, screens) is left out here.
		/// </summary>
		static void StartWith(params string[] pluginNames)
		{
			// These services are registered before RegisterPlugins and the start tasks run.
			Service.Set(new PluginManager());
			Service.Set(new GameConfig());
			Service.Set(new LocalNotificationManager());
			BootstrapStartupTask.RegisterPlugins();
			RunStart(pluginNames);
		}

		/// <summary>
		/// Runs the config and StartPlugins tasks, after bootstrap when given.
		/// </summary>
		static void RunStart(string[] pluginNames, StartupTask bootstrap = null)
		{
			JSONObject sections = JSONObject.Parse(PluginSections);
			JSONObject plugins = new JSONObject();
			// Only the passed names are copied. StartWith("IAP") therefore produces a plugins
			// object containing IAP alone.
			foreach (string name in pluginNames)
			{
				plugins[name] = sections[name];
			}
			// The other GameConfig fields get fixed values, with environment "dev" and
			// developmentBuild true.
			JSONObject config = JSONObject.Parse(@"{ ""cdnRoot"": """", ""environment"": ""dev"", ""codename"": ""princess"", ""bundleId"": ""com.example.princess"",
				""gaeClientId"": """", ""developmentBuild"": true, ""serverUrl"": """", ""useANDI"": false, ""useConfigContentUrls"": false,
				""writeLoggerToLocalFile"": false, ""enableLanguageSelection"": false, ""manifestUrl"": """", ""mappingFile"": """", ""useAkamai"": false }");
			config["plugins"] = plugins;

			bool done = false;
			// The second argument is the completion callback; it sets done once every task has
			// called Complete.
			StartupTaskController startup = new StartupTaskController(null, () => done = true, true);
			// When given, the bootstrap task is added first, ahead of the config and plugin tasks.
			if (bootstrap != null)
			{
				startup.AddTask(bootstrap);
			}
			startup.AddTask(new ConfigTask(config));
			startup.AddTask(new StartPluginsStartupTask());
			// RunUntil pumps up to 100 engine frames and reports whether done became true.
			bool started = EngineHost.RunUntil(() => done, 100);
			// On failure, the assertion message shows the first two exceptions EngineHost recorded
			// during those frames.
			Assert.True(started, string.Join("\n", EngineHost.Exceptions.Select(e => e.ToString()).Take(2)));
		}

		class ConfigTask : StartupTask
		{
			readonly JSONObject json;
			public ConfigTask(JSONObject json) { this.json = json; }
			public override void Start()
			{
				// Complete hands control back to the controller. The StartPlugins task runs after
				// this, so the config is loaded before any plugin reads it.
				Service.Get<GameConfig>().FromJson(json);
				Complete();
			}
		}

		static GameData LoadCatalog()
		{
			// Walks up from the test binary's directory until the repository-relative catalog file
			// is found. If no ancestor has it, dir becomes null and the loop throws.
			DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "tests", "Princess.Tests", "Data", "plugins_catalog.json")))
			{
				dir = dir.Parent;
			}
			// The catalog is loaded, processed and initialised in that order on the registered
			// GameData.
			GameData gameData = Service.Set(new GameData());
			gameData.Load(File.ReadAllText(Path.Combine(dir.FullName, "tests", "Princess.Tests", "Data", "plugins_catalog.json")));
			gameData.ProcessCatalog();
			gameData.Init();
			return gameData;
		}

		[Fact]
		public void CrashesGoToDiskAndBIAndAnalyticsFollowPauses()
		{
			StartWith("HockeyApp", "ELVOFENAnalytics", "ComScore");

			// Only the exception is expected to produce a file under hockeyapplogs; the warning
			// must not add a second one, since the test asserts a single file.
			Debug.LogException(new InvalidOperationException("castle fell"));
			Debug.LogWarning("only a warning");

			string[] files = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "hockeyapplogs"), "*.log");
			string crashLog = File.ReadAllText(Assert.Single(files));
			Assert.Contains("Package: com.example.princess", crashLog);
			Assert.Contains("InvalidOperationException: castle fell", crashLog);
			// The same crash is also logged at Info level as the BI event hockey_app_crash,
			// carrying the exception message.
			Assert.Contains(log.Messages(LogLevel.Info), m => m.StartsWith("BI: hockey_app_crash") && m.Contains("castle fell"));

			// A pause followed by a resume must add app_background and then app_foreground after
			// app_start. It must also log the ComScore exit and enter foreground calls.
			EngineHost.Pause(true);
			EngineHost.Pause(false);
			Assert.Equal(new[] { "app_start", "app_background", "app_foreground" }, ELVOFENAnalytics.SharedAnalytics.Events.Select(e => e.Name));
			Assert.Contains("ComScore: onExitForeground", log.Messages(LogLevel.Info));
			Assert.Contains("ComScore: onEnterForeground", log.Messages(LogLevel.Info));
		}

		[Fact]
		public void ACrashInARunStartedOfflineStillGoesToDisk()
		{
			// Offline, the start uploads no earlier logs, so nothing has made the log folder yet.
			string dataPath = EngineHost.PersistentDataPath;
			// A fresh temp folder per run means no earlier crash file can satisfy the assertion.
			// The previous path is restored in finally.
			EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "princess-hockeyapp-tests-" + Guid.NewGuid().ToString("N"));
			// Reachability is static, so finally sets it back to a reachable value for later
			// tests.
			Application.internetReachability = NetworkReachability.NotReachable;
			try
			{
				StartWith("HockeyApp");

				Debug.LogException(new InvalidOperationException("castle fell"));

				string[] files = Directory.GetFiles(Path.Combine(Application.persistentDataPath, "hockeyapplogs"), "*.log");
				Assert.Contains("InvalidOperationException: castle fell", File.ReadAllText(Assert.Single(files)));
			}
			finally
			{
				Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
				Directory.Delete(EngineHost.PersistentDataPath, true);
				EngineHost.PersistentDataPath = dataPath;
			}
		}

		/// <summary>
		/// GAME_START makes the IAP controller, whose Google platform lists the google_play rows
		/// with the billing stand-in.
		/// </summary>
		static IAPController StartStore()
		{
			// The catalog and PlayerData must exist before the plugins start. Firing GAME_START is
			// what creates the IAPController, which then has up to 100 frames to finish
			// initialising.
			LoadCatalog();
			Service.Set(new PlayerData());
			StartWith("IAP");
			Service.Get<GameEvents>().FireEvent(GameEventType.GAME_START);
			IAPController iap = Service.Get<IAPController>();
			Assert.IsType<IAPPlatformGoogle>(iap.iapPlatform);
			Assert.True(EngineHost.RunUntil(() => iap.IsInitializationComplete, 100));
			return iap;
		}

		[Fact]
		public void APurchaseAnswersUnpaidAndGrantsNothing()
		{
			IAPController iap = StartStore();
			var failures = new List<string>();
			iap.RegisterPurchaseFailedCallback((product, error) => failures.Add(error));
			RecordingServer server = new RecordingServer();
			Service.Set<IServerAPI>(server);

			// The purchase is marked in progress at once, and three frames let the billing reply
			// arrive.
			iap.Purchase("test.hard_small");
			Assert.True(iap.IsPurchaseInProgress);
			EngineHost.RunFrames(3);

			// An unpaid purchase reaches only the failure callback. Nothing is sent to the server,
			// nothing is owned and is_payer stays 0.
			Assert.Equal(new[] { GoogleIAB.UnpaidMessage }, failures);
			Assert.False(iap.IsPurchaseInProgress);
			Assert.Empty(server.Sent);
			Assert.Empty(GoogleIAB.GetOwnedProductIds());
			Assert.Equal(0, Service.Get<PlayerData>().GetScalar("is_payer"));

			// A product of another store's rows is refused before the store is asked.
			iap.Purchase("test.hard_other_store");
			// A product outside this store's rows fails immediately, so it is the second entry in
			// failures.
			Assert.Equal("Requested product ID 'test.hard_other_store' is not a valid product id", failures[1]);
		}

		[Fact]
		public void APaidTestPurchaseIsVerifiedByTheServerThenConsumed()
		{
			IAPController iap = StartStore();
			// The player whose id the receipt goes with (made after GAME_START, which it would answer).
			Service.Set(new GamePlayer()).PlayerId = "player-1";
			RecordingServer server = new RecordingServer();
			Service.Set<IServerAPI>(server);
			var completed = new List<string>();
			iap.RegisterPurchaseCompleteCallback(completed.Add);
			// With TestPurchasesPay set, the billing store treats the test purchase as paid.
			GoogleIAB.TestPurchasesPay = true;

			iap.Purchase("test.hard_big");
			EngineHost.RunFrames(3);
			// The product stays owned until it is consumed, and server verification is pending
			// with one receipt command sent.
			Assert.Equal(new[] { "test.hard_big" }, GoogleIAB.GetOwnedProductIds());
			Assert.True(iap.IsServerVerifyInProgress);
			PlayerMoneyReceiptVerifyCommand verify = (PlayerMoneyReceiptVerifyCommand)Assert.Single(server.Sent);
			Assert.Equal("player-1", verify.Request.PlayerId);

			// Status 0 completes the verification as a success. The next frames fire the complete
			// callback, consume the product, set is_payer to 1 and log a payment_action BI event
			// for the hard item.
			server.Answer<PlayerMoneyReceiptVerifyCommand>(0);
			EngineHost.RunFrames(3);

			Assert.Equal(new[] { "test.hard_big" }, completed);
			Assert.Empty(GoogleIAB.GetOwnedProductIds());
			Assert.False(iap.IsServerVerifyInProgress);
			Assert.Equal(1, Service.Get<PlayerData>().GetScalar("is_payer"));
			Assert.Contains(log.Messages(LogLevel.Info), m => m.StartsWith("BI: payment_action") && m.Contains("itemId:hard"));
		}

		[Theory]
		[InlineData(SimulatedInitializationError.BILLING_NOT_SUPPORTED, IAPPlatform.SIMULATED_BILLING_NOT_SUPPORTED_MESSAGE)]
		[InlineData(SimulatedInitializationError.GET_PRODUCTS_EMPTY, IAPPlatform.NO_PRODUCTS_RECIEVED_MESSAGE)]
		[InlineData(SimulatedInitializationError.GET_PRODUCTS_FAILED, IAPPlatform.SIMULATED_GET_PRODUCTS_FAILED_MESSAGE)]
		public void TheCheatMenusSimulatedStoreErrorsFailTheStoreStart(SimulatedInitializationError error, string message)
		{
			IAPController iap = StartStore();
			var failures = new List<string>();
			// Both callbacks record only failures, and each simulated error is expected to yield
			// exactly one failure message across the two.
			iap.RegisterInitCompleteCallback((ok, text) => { if (!ok) failures.Add(text); });
			iap.RegisterProductsReceivedCallback((ok, text) => { if (!ok) failures.Add(text); });

			// What the cheat menu's "IAP mode" button does (dev environment).
			iap.simulatedInitializationError = error;
			// Shutdown followed by Init restarts the platform so the simulated error takes effect.
			// The 200 frames give the failed start time to report.
			iap.Shutdown();
			iap.Init(string.Empty);
			EngineHost.RunFrames(200);

			Assert.Equal(new[] { message }, failures);
			Assert.False(iap.IsInitializationComplete);
		}

	}
	/// <summary>
	/// The plugins in the running game: the start with the shipped config (every plugin named), to HomeState,
	/// then each plugin's job from its screen or event, with the player's clicks typed through StartHost.
	/// </summary>
	public class PluginsInTheRunningGameTests : IDisposable
	{
		/// <summary>
		/// These are typed in order, each one waiting until it can be carried out. They lead a new
		/// player through the first screens, entering age 30, and end once HomeState is active.
		/// </summary>
		static readonly string[] Answers = { "click acknowledge_button", "type age_text_field 30", "click confirm_button", "click story_unlock_button", "click hand_button", "click task_entity_buy_button", "click continue_button", "wait HomeState" };

		/// <summary>
		/// A unique data folder per fixture instance keeps saved state apart between tests. Dispose
		/// ignores an IOException when deleting it, so cleanup never fails the test.
		/// </summary>
		readonly string dataDir = Path.Combine(Path.GetTempPath(), "princess-plugin-tests-" + Guid.NewGuid().ToString("N"));
		readonly LogCapture log;
		readonly StartHost host;

		public PluginsInTheRunningGameTests()
		{
			EngineHost.Reset();
			Service.ResetAll();
			// Quiet is turned on for the fixture's lifetime and turned off again in Dispose.
			Debug.Quiet = true;
			EngineHost.PersistentDataPath = dataDir;
			log = LogCapture.Start();
			host = new StartHost(null);
			host.EnsureCdn();
			// The whole game starts from Core, and it has 3000 frames to reach HomeState.
			host.Start(typeof(Core));
			Assert.True(Do(3000, Answers), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
		}

		public void Dispose()
		{
			EngineHost.Reset();
			Service.ResetAll();
			Log.Reset();
			Debug.Quiet = false;
			host.Dispose();
			try
			{
				Directory.Delete(dataDir, true);
			}
			catch (IOException)
			{
			}
		}

		/// <summary>Runs frames, carrying out each typed line once it can be, until all are done or maxFrames.</summary>
		bool Do(int maxFrames, params string[] lines)
		{
			// Each frame, every line that now reports Done is consumed; a line that is not yet
			// Done is retried on the next frame. Then one frame runs and started tasks are polled.
			// With a non-empty list at least one frame always runs. An empty list returns true
			// without running any frame.
			int next = 0;
			for (int frame = 0; frame < maxFrames && next < lines.Length; frame++)
			{
				while (next < lines.Length && host.Execute(lines[next]) == StartHost.CommandResult.Done)
				{
					next++;
				}
				host.Frame();
				host.PollStartedTasks();
			}
			return next == lines.Length;
		}

		static int Scalar(string uid)
		{
			return Service.Get<PlayerData>().GetScalar(uid);
		}

		[Fact]
		public void ThePlugInsTheConfigNamesAreStartedAndAPurchaseFromTheStoreEndsUnpaidOnTheErrorScreen()
		{
			PluginManager plugins = Service.Get<PluginManager>();
			Assert.NotNull(plugins.GetPlugin<HockeyAppPlugin>());
			Assert.NotNull(plugins.GetPlugin<KochavaPlugin>());
			Assert.NotNull(plugins.GetPlugin<ELVOFENAnalyticsPlugin>());
			Assert.NotNull(plugins.GetPlugin<SwrvePlugin>());
			Assert.NotNull(plugins.GetPlugin<IAPPlugin>());
			Assert.NotNull(plugins.GetPlugin<FacebookPlugin>());
			Assert.NotNull(plugins.GetPlugin<GameServicesPlugin>());
			Assert.NotNull(plugins.GetPlugin<LocalNotificationPlugin>());
			Assert.NotNull(plugins.GetPlugin<MoPubPlugin>());
			Assert.NotNull(plugins.GetPlugin<ReferralStorePlugin>());
			Assert.NotNull(plugins.GetPlugin<ComScorePlugin>());
			// No plugin may have failed to find its ad manager or its class creator during the
			// start.
			Assert.DoesNotContain(log.Messages(LogLevel.Error), m => m.StartsWith("Missing ad manager") || m.StartsWith("Unable to find class creator"));
			// Each started with its section of the shipped config.
			Assert.Equal("local-kochava", global::Kochava.StartedInstance.kochavaAppId);
			Assert.Contains(global::Kochava.FiredEvents, e => e.Name == "dayPlayed");
			Assert.True(ELVOFENAnalytics.SharedAnalytics.IsInitialized);
			Assert.Equal(1, Service.Get<SwrveWrapper>().SDK.AppId);
			Assert.Equal("local-tapjoy", MCAdsBinding.TapjoyId);
			Assert.NotNull(Service.Get<AdManager>());
			// The MobileConnector object is expected to be parented under the Core object that
			// StartHost created.
			Assert.Same(host.CoreObject, GameObject.Find("MobileConnector Plugin").transform.parent.gameObject);
			Assert.NotNull(GameObject.Find("Game Services Manager").GetComponent<GameServicesListenerGooglePlay>());
			Assert.IsType<MemoryMonitorAndroidManager>(Service.Get<MemoryMonitorManager>());
			// The hard balance is saved here so the test can show that the failed purchase grants
			// nothing.
			int hard = Scalar("hard");

			// The HUD's hard-currency button opens the store; its first offer is bought.
			Assert.True(Do(300, "click hard_currency_plus_button", "wait currency_select_button", "click currency_select_button", "wait 1"));

			ScreenManager screens = Service.Get<ScreenManager>();
			Assert.Null(screens.GetScreen<IAPScreen>());
			Assert.NotNull(screens.GetScreen<ErrorScreen>());
			Assert.Contains(log.Messages(LogLevel.Error), m => m.StartsWith("In app purchase returned with failure") && m.Contains(GoogleIAB.UnpaidMessage));
			Assert.Equal(hard, Scalar("hard"));
			Assert.Equal(0, Scalar("is_payer"));
			Assert.Empty(GoogleIAB.GetOwnedProductIds());
			Assert.Empty(EngineHost.Exceptions);

			// Quitting stops every plugin.
			EngineHost.Quit();
			Assert.Null(plugins.GetPlugin<HockeyAppPlugin>());
			Assert.Null(Service.Get<GooglePlayController>());
		}

		[Fact]
		public void AVideoWatchedOnTheVideoAdScreenGivesTheDataRewardWhenCollected()
		{
			AdManager ads = Service.Get<AdManager>();
			string unit = ads.CreateAdUnitName("IapStore");
			// What GamePlayer sends at load for a returning player aged 30 at level 3: a player of the
			// game's simulated server is loaded with no age and at level 1, below the data's minimums.
			ads.SetVideoAdEligibility(12, 5, false, "en");
			Assert.False(ads.EligibleForVideoAds);
			// At age 30 and level 3 the player meets the minimums, while age 12 at level 5 does
			// not.
			ads.SetVideoAdEligibility(30, 3, false, "en");
			Assert.True(ads.EligibleForVideoAds);
			int hard = Scalar("hard");
			int views = Scalar("video_ad_limit");
			var rewarded = new List<string>();
			ads.AddVideoAdRewardCompletedCallback(rewarded.Add);
			// What the store's free-currency button does.
			ads.ShowVideoAdScreen("IapStore");

			// Watching to the end only brings up the collect button; the currency is unchanged
			// until collect is clicked.
			Assert.True(Do(300, "click play_button", "wait collect_button"));
			Assert.Equal(hard, Scalar("hard"));
			Assert.True(Do(100, "click collect_button", "wait 1"));

			Assert.Null(Service.Get<ScreenManager>().GetScreen<VideoAdScreen>());
			Assert.Equal(hard + 1, Scalar("hard"));
			// Collecting adds 1 hard currency and uses up one of the day's views.
			Assert.Equal(views - 1, Scalar("video_ad_limit"));
			Assert.Contains(log.Messages(LogLevel.Info), m => m.StartsWith("BI: ") && m.Contains("reward_received"));
			// The reward callback receives the ad unit id of the IapStore unit.
			Assert.Equal(new[] { ads.GetAdUnitIdWithAdUnitName(unit) }, rewarded);

			// With no views left, opening the screen only logs a warning.
			Service.Get<PlayerData>().SetScalar("video_ad_limit", 0);
			ads.ShowVideoAdScreen("IapStore");
			Assert.Contains("No more video ads allowed today", log.Messages(LogLevel.Warning));
		}

		[Fact]
		public void AVideoLoadedForAnotherAdUnitIsNotPlayedByTheVideoAdScreenWhichWaitsForItsOwn()
		{
			AdManager ads = Service.Get<AdManager>();
			ads.SetVideoAdEligibility(30, 3, false, "en");
			int hard = Scalar("hard");
			ads.ShowVideoAdScreen("IapStore");
			Assert.True(Do(300, "wait play_button"));

			// The speed-up unit's video loads just before the screen's own, while the screen waits for a load.
			ads.RequestVideoAd(ads.CreateAdUnitName("SpeedUp"));
			Assert.True(Do(300, "click play_button", "wait collect_button"));
			Assert.True(Do(100, "click collect_button", "wait 1"));

			// The screen still plays and rewards its own unit's video, and logs no Video Ad error.
			Assert.Null(Service.Get<ScreenManager>().GetScreen<VideoAdScreen>());
			Assert.Equal(hard + 1, Scalar("hard"));
			Assert.DoesNotContain(log.Messages(LogLevel.Error), m => m.StartsWith("Video Ad"));
		}

		[Fact]
		public void APlayerWhoAllowedNotificationsGetsTheExitGameRowScheduledByTheRefresh()
		{
			Assert.Empty(DeviceNotifications.Scheduled);
			// What the notification permission screen's yes button stores.
			Service.Get<PlayerData>().SetScalar("player_notification_state", 3);

			// The frames give the notification refresh time to schedule the exit-game row.
			Assert.True(Do(1000, "wait 16"));

			DeviceNotifications.Notification exit = Assert.Single(DeviceNotifications.Scheduled);
			Assert.Equal("We miss you", exit.Title);
			Assert.Equal("The village is waiting for you.", exit.Message);
			// The reminder is at least 86400 seconds away, which is one day.
			Assert.True(exit.Seconds >= 86400);
			LocalNotificationManager notifications = Service.Get<LocalNotificationManager>();
			Assert.Contains(notifications.TestNotificationRefresh(), m => m.message == exit.Message);
			// Setting the state to 4 makes the refresh return no notifications.
			Service.Get<PlayerData>().SetScalar("player_notification_state", 4);
			Assert.Empty(notifications.TestNotificationRefresh());

			SwrveWrapper swrve = Service.Get<SwrveWrapper>();
			Assert.False(swrve.PushNotificationsEnabled);
			// The shipped config names no GCM sender, so push stays off when asked for.
			Service.Get<PluginManager>().GetPlugin<SwrvePlugin>().EnablePushNotifications(true);
			Assert.False(swrve.PushNotificationsEnabled);
		}

		[Fact]
		public void SignInFromTheSettingsScreenAssociatesTheLocalPlayer()
		{
			GooglePlayController googlePlay = Service.Get<GooglePlayController>();
			Assert.False(googlePlay.IsLoggedIn);
			// The game's simulated server logs each command it answers through the engine's log.
			var engineLog = new List<string>();
			// The handler collects every engine log message, including the simulated server's
			// per-command lines.
			Application.logMessageReceived += (text, stack, type) => engineLog.Add(text);

			// The Google Play button on the settings screen signs in and sends the social
			// association command.
			Assert.True(Do(300, "click settings_button", "click googleplay_button", "wait 1"));

			Assert.True(googlePlay.IsLoggedIn);
			Assert.True(GameServicesWrapper.SignedIn);
			string associate = Assert.Single(engineLog, m => m.StartsWith("PlayerSocialNetworkAssociateCommand Simulating"));
			Assert.Contains("googlePlay", associate);
			Assert.Contains(GameServicesWrapper.LocalPlayerId, associate);
			Assert.Equal(1, PlayerPrefs.GetInt("google_play_is_logged_in"));
			Assert.Equal("audience:server:client_id:local-client", GameServicesWrapper.ServerClientId);

			// A refused association signs out again.
			Assert.True(Do(100, "click googleplay_button", "wait 1"));
			Assert.False(googlePlay.IsLoggedIn);
			PluginTests.RecordingServer server = new PluginTests.RecordingServer();
			// With RecordingServer in place, the association command waits for an answer while the
			// player already shows as logged in.
			Service.Set<IServerAPI>(server);
			Assert.True(Do(100, "click googleplay_button", "wait 1"));
			Assert.True(googlePlay.IsLoggedIn);
			// A status of 500 completes the association as failed, which signs the player out and
			// clears the stored login flag.
			server.Answer<PlayerSocialNetworkAssociateCommand>(500);
			Assert.False(googlePlay.IsLoggedIn);
			Assert.False(GameServicesWrapper.SignedIn);
			Assert.Equal(0, PlayerPrefs.GetInt("google_play_is_logged_in"));
		}
	}
}
