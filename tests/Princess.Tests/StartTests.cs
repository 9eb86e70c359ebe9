/*
 * Each test builds a StartHost over an assets folder (null in the first test, otherwise a copy
 * that CopyOfAssets edits first), starts Core, and runs frames while answering the start's
 * screens. The test then reads the host's StartedTasks trail, the logged errors and the active UI
 * objects. The first test runs the whole start to HomeState. Each of the others breaks one input
 * (the config file, the CDN manifest, or a sheet of the base patch) and checks that the start
 * halts at the task that reads that input, with that task's error logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Princess.Game.Data;
using Princess.Game.Data.Items;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The start as examples/Start runs it: the scene built by StartScene, Core's Awake, frames on the engine stand-in,
	/// the content from Assets/ served by the CDN replacement, and the player's answers typed through StartHost.Execute.
	/// </summary>
	public class StartTests : GameRunTests
	{
		public StartTests()
			: base("start")
		{
		}

		/// <summary>Builds the scene and runs frames, typing the answers as their screens come up, until done() or maxFrames.</summary>
		bool Run(string assetsPath, Func<bool> done, int maxFrames)
		{
			host = new StartHost(assetsPath);
			host.EnsureCdn();
			host.Start(typeof(Core));
			// The result is true only if done() became true within maxFrames. The failure tests
			// pass () => false, so they always run the full frame budget and ignore the result.
			return RunAnswering(done, maxFrames);
		}

		List<string> Errors()
		{
			// Critical, error and warning messages are merged into one list. The tests join it
			// with newlines and search it for a substring, so a message at any of these three
			// levels satisfies the check.
			return log.Messages(LogLevel.Critical).Concat(log.Messages(LogLevel.Error)).Concat(log.Messages(LogLevel.Warning)).ToList();
		}

		[Fact]
		public void StartRunsEveryStartupTaskInOrderToHomeStateWithTheHudShowingTheDataCurrencies()
		{
			// The last started task in the failure message shows where the start stalled.
			Assert.True(Run(null, InHome, 3000), "HomeState not reached; last task " + host.StartedTasks.LastOrDefault());
			EngineHost.RunFrames(5);

			// Each task is recorded as "StateName: TaskName". Filtering on the
			// ApplicationLoadState prefix keeps only the load phase.
			List<string> loadTasks = host.StartedTasks.Where(t => t.StartsWith("ApplicationLoadState: ")).ToList();
			// This count follows the load pipeline, so adding or removing a startup task changes
			// it.
			Assert.Equal(31, loadTasks.Count);
			Assert.Equal("ApplicationLoadState: StartTimingTask", loadTasks[0]);
			Assert.True(loadTasks.IndexOf("ApplicationLoadState: ShowSunsetScreenTask") < loadTasks.IndexOf("ApplicationLoadState: ShowCoppaScreenTask"));
			Assert.True(loadTasks.IndexOf("ApplicationLoadState: ShowCoppaScreenTask") < loadTasks.IndexOf("ApplicationLoadState: ShowStoryMenuScreenTask"));
			Assert.Equal("GameReadyState: EndTimingTask", host.StartedTasks.Last());

			// The new player's intro movie played to its end, which acknowledged it.
			Assert.Equal(0, Scalar("storyboard_intro_viewed"));
			GameData data = Service.Get<GameData>();
			Text soft = StartHost.FindActive<Text>("soft_currency_text", t => true);
			Text hard = StartHost.FindActive<Text>("hard_currency_text", t => true);
			Assert.NotNull(soft);
			Assert.NotNull(hard);
			// The HUD text must equal the scalar's plain ToString, so any formatting of the number
			// would fail this check.
			Assert.Equal(Scalar("soft").ToString(), soft.text);
			Assert.Equal(Scalar("hard").ToString(), hard.text);
			// A positive default keeps the soft comparison from passing on a balance of zero.
			Assert.True(data.GetItem<PlayerScalarItem>("soft").defaultAmount > 0);
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void MissingConfigStopsTheStartAtTheConfigTask()
		{
			string assets = CopyOfAssets(dir => File.Delete(Path.Combine(dir, "Resources", "config.bytes")));

			Run(assets, () => false, 200);

			Assert.Contains("Failed to load game config file", string.Join("\n", Errors()));
			// A config task that is last means no later task ever began.
			Assert.Equal("ApplicationLoadState: GameConfigStartupTask", host.StartedTasks.Last());
			// The state machine never leaves the load state.
			Assert.Equal("ApplicationLoadState", StartHost.CurrentStateName);
		}

		[Fact]
		public void ConfigThatDoesNotDecryptStopsTheStartAtTheConfigTask()
		{
			string assets = CopyOfAssets(dir =>
			{
				string file = Path.Combine(dir, "Resources", "config.bytes");
				// A config encrypted with another key (or plain text) does not decrypt with GameConfig.Salt().
				File.WriteAllText(file, Princess.Persistence.AesCipher.Encrypt(File.ReadAllText(Path.Combine(dir, "Config", "config.json")), "another key"));
			});

			Run(assets, () => false, 200);

			Assert.Contains("Failed to load game config file", string.Join("\n", Errors()));
			Assert.Equal("ApplicationLoadState: GameConfigStartupTask", host.StartedTasks.Last());
		}

		[Fact]
		public void ManifestFetchThatFailsEndsOnTheErrorScreenWithoutLoadingBundles()
		{
			string assets = CopyOfAssets(dir => File.Delete(Path.Combine(dir, "Cdn", "manifest.json")));

			Run(assets, () => false, 900);

			Assert.Contains("Failed to fetch manifest", string.Join("\n", Errors()));
			Assert.Equal("ApplicationLoadState: FetchFMSManifestStartupTask", host.StartedTasks.Last());
			Assert.NotNull(StartHost.FindActive<Transform>("ui_error_window", t => true) ?? StartHost.FindActive<Transform>("ui_error_window(Clone)", t => true));
			Assert.True(host.Server.RequestCount >= 5, "the manifest is asked for on each of the dispatcher's attempts");
		}

		[Fact]
		public void BasePatchWithoutASheetStopsTheStartWithTheMissingTableError()
		{
			string assets = CopyOfAssets(dir =>
			{
				string file = Path.Combine(dir, "Data", "Design", "Data", "Patches", "base.json");
				JsonNode patch = JsonNode.Parse(File.ReadAllText(file));
				// Asserting on Remove makes the test fail, rather than pass silently, if the base
				// patch no longer has a Movie sheet.
				Assert.True(patch["content"].AsObject().Remove("Movie"));
				File.WriteAllText(file, patch.ToJsonString());
			});

			Run(assets, () => false, 600);

			Assert.Equal("ApplicationLoadState: BaseDataStartupTask", host.StartedTasks.Last());
			// ProcessCatalog shows the error screen and rethrows; the asset callback that ran it logs the exception.
			Assert.Contains("Sheet not found: Movie", string.Join("\n", Errors()));
			Assert.NotNull(StartHost.FindActive<Transform>("ui_error_window", t => true) ?? StartHost.FindActive<Transform>("ui_error_window(Clone)", t => true));
			// No GamePlayer service was registered, so the failed catalog stops the start before a
			// player exists.
			Assert.Null(Service.Get<Princess.Game.Player.GamePlayer>());
			Assert.Equal("ApplicationLoadState", StartHost.CurrentStateName);
		}
	}
}
