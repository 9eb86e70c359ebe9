using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Princess.Game.Controllers.GameStates;
using Princess.Game.Data.Items;
using Princess.Game.Events;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Start;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The five integration cores, each run from the scene's start as examples/Start runs it (StartHost, the CDN
	/// replacement over Assets/, the player's answers typed as their screens come up) into its test state, which reports
	/// through Princess.Utils.Test.Integration.Assert: a failed check is an error "Assert.&lt;check&gt; failed: …".
	/// </summary>
	public class IntegrationCoreTests : GameRunTests
	{
		public IntegrationCoreTests()
			: base("integration")
		{
		}

		/// <summary>Builds the scene with the core and runs frames, typing the answers as their screens come up, until done() or maxFrames.</summary>
		bool Run(Type core, string assetsPath, Func<bool> done, int maxFrames)
		{
			host = new StartHost(assetsPath);
			host.EnsureCdn();
			host.Start(core);
			return RunAnswering(done, maxFrames);
		}

		static bool TestsDone()
		{
			TestState test = Service.Get<GameStateMachine>() == null ? null : Service.Get<GameStateMachine>().CurrentState as TestState;
			return test != null && test.TestsDone;
		}

		List<string> FailedChecks()
		{
			return log.Messages(LogLevel.Error).Where(m => m.StartsWith("Assert.")).ToList();
		}

		[Theory]
		[InlineData(typeof(UIIntegrationTest), "UITestState")]
		[InlineData(typeof(EntityIntegrationTest), "EntityTestState")]
		[InlineData(typeof(LocationIntegrationTest), "LocationTestState")]
		public void TestCoreRunsItsTestStateToTheEndWithNoFailedCheckOnTheShippedContent(Type core, string testState)
		{
			Assert.True(Run(core, null, TestsDone, 6000), "tests not done; state " + StartHost.CurrentStateName + "; errors: " + string.Join(" | ", log.Messages(LogLevel.Error)));

			Assert.Equal(testState, StartHost.CurrentStateName);
			Assert.Empty(FailedChecks());
			Assert.Empty(EngineHost.Exceptions);
			// Entity and location tests load loc_bnb again while it is current: its chunks and entities come back.
			Assert.DoesNotContain(log.Messages(LogLevel.Error), m => m.StartsWith("LoadChunks") || m.StartsWith("LoadEntities"));
		}

		[Fact]
		public void TravelCorePlacesEntitiesAtHomeTravelsAwayAndBackAndFindsThemOnTheirTiles()
		{
			Assert.True(Run(typeof(TravelIntegrationTest), null, TestsDone, 6000), "tests not done; state " + StartHost.CurrentStateName + "; errors: " + string.Join(" | ", log.Messages(LogLevel.Error)));

			Assert.Equal("TravelTestState", StartHost.CurrentStateName);
			Assert.Empty(FailedChecks());
			Assert.Empty(EngineHost.Exceptions);
			// The test state stays current: the machine refuses TravelState after it, three times (home, away, home).
			Assert.Equal(3, log.Messages(LogLevel.Error).Count(m => m == "Failed to change GameState from TravelTestState to TravelState"));
			Location home = Service.Get<GameWorld>().CurrentLocation;
			Assert.Equal("loc_travel_test", home.Name);
			Entity woodpile = home.GetEntity(home.GetEntities("ent_bnb_woodpile").Single());
			Assert.Equal(new Vector2(9, 9), woodpile.Tile);
			Assert.Equal(90f, woodpile.RotationY);
		}

		[Fact]
		public void IntegrationCoreQuickStartsIntoIntegrationHomeStateWithTheAssetViewer()
		{
			Assert.True(Run(typeof(IntegrationCore), null, () => StartHost.CurrentStateName == "IntegrationHomeState", 3000), "state " + StartHost.CurrentStateName);
			EngineHost.RunFrames(5);

			// Quick start: no sunset, COPPA or story screen to answer; the content group is unlocked and the player is at level 14.
			Assert.Equal(0, answered);
			Assert.True(Service.Get<Princess.Game.Player.PlayerData>().GetScalar("cg_bnb") >= 1);
			Assert.Equal(14, Service.Get<Princess.Game.Player.PlayerData>().GetScalar("level"));
			Assert.NotNull(StartHost.FindActive<UnityEngine.UI.Button>("select_asset_button", b => true));
			Assert.Empty(FailedChecks());
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void TravelEntityThatDoesNotComeBackToItsTileIsReportedAsAFailedCheck()
		{
			string assets = CopyOfAssets(dir => File.Copy(
				Path.Combine(AppContext.BaseDirectory, "Data", "Integration", "travel_test_entities_off_tile.json"),
				Path.Combine(dir, "Resources", "travel_test_entities.json"), true));

			Assert.True(Run(typeof(TravelIntegrationTest), assets, TestsDone, 6000), "tests not done; state " + StartHost.CurrentStateName + "; errors: " + string.Join(" | ", log.Messages(LogLevel.Error)));

			List<string> failed = FailedChecks();
			Assert.Single(failed);
			Assert.Equal("Assert.True failed: Entity [ent_bnb_fountain] tile: (4.0, 4.0) is not (4.5, 4.0)", failed[0]);
		}

		[Fact]
		public void OnlyTheIntegrationMachineEntersIntegrationHomeWhileEveryMachineEntersTestStatesAndKeepsThemOnTravel()
		{
			GameStateMachine machine = new GameStateMachine();
			GameReadyState ready = new GameReadyState();
			foreach (TestState test in new TestState[] { new UITestState(), new EntityTestState(), new LocationTestState(), new TravelTestState() })
			{
				Assert.True(machine.IsLegalTransition(ready, test), test.GetType().Name);
				Assert.False(machine.IsLegalTransition(test, new TravelState()), test.GetType().Name);
			}
			Assert.False(machine.IsLegalTransition(ready, new IntegrationHomeState()));
			Assert.True(new IntegrationStateMachine().IsLegalTransition(ready, new IntegrationHomeState()));
		}
	}
}
