using Princess.Game.Player;
using Princess.Game.Player.Module.TutorialModule;
using Princess.Game.UX;
using Princess.Game.UX.Screens;
using Princess.Game.World;
using Princess.Start;
using Princess.Utils;
using UnityEngine;
using Xunit;

namespace Princess.Tests
{
	/// <summary>
	/// The tutorial of a new player (the data's tutorial_complete default 1): the start loads cg_bnb's tutorial file and runs
	/// its group, the player plays its step; its end condition met, its end reward shows its popup, or the cheat menu's
	/// complete sends PlayerTutorialComplete whose simulated answer records it.
	/// </summary>
	public class TutorialTests : GameRunTests
	{
		public TutorialTests()
			: base("tutorial")
		{
		}

		static TutorialModule Tutorial
		{
			get { return Service.Get<GamePlayer>().GetModule<TutorialModule>(); }
		}

		/// <summary>Starts a new player and plays the tutorial's step: the cottage, through the hand over it, under the shroud.</summary>
		void PlayTheTutorialSteps()
		{
			host = new StartHost();
			host.EnsureCdn();
			host.Start(typeof(Core));
			Assert.True(RunAnswering(() => StartHost.CurrentStateName == "HomeState" && Tutorial.ActiveSegment != null, 3000, StartAnswers), "tutorial not started; state " + StartHost.CurrentStateName);
			Assert.Equal(1, Service.Get<PlayerData>().GetScalar("tutorial_complete"));

			// The step's dialog shows its text, with no close button: the step asks for the cottage, with a hand over it and
			// the shroud around it; tapping another entity is filtered, tapping the hand moves on.
			Assert.Equal("ts_bnb_tap_cottage", Tutorial.ActiveSegment.Uid);
			Assert.True(EngineHost.RunUntil(() => StartHost.FindActive<UnityEngine.UI.Text>("main_text", t => t.text == "Tap the cottage.") != null, 100, StartHost.FrameTime), "dialog not shown");
			Assert.Null(StartHost.FindActive<UnityEngine.UI.Button>("close_button", b => true));
			Assert.True(Shown<InputShroudScreen>(), "no shroud");
			Assert.True(Tutorial.FilterInput(Service.Get<Location>().GetFirstEntity("ent_bnb_fountain"), EntityTutorialSegment.InteractionType.Tap));
			Assert.True(EngineHost.RunUntil(() => host.Execute("click hand_button") == StartHost.CommandResult.Done, 100, StartHost.FrameTime), "no guidance hand");
			EngineHost.RunFrames(3);
			Assert.Null(Tutorial.ActiveSegment);
			Assert.False(PlayerData.IsTutorialComplete);
		}

		[Fact]
		public void ATutorialWhoseEndConditionIsMetSetsItsEndRewardWhosePopupShowsAndIsDone()
		{
			PlayTheTutorialSteps();
			// The tapped cottage bakes under its speed-up menu (not closable during the tutorial); once done, its button collects
			// the 2 xp of the end condition, and the end reward's popup shows.
			Entity cottage = Service.Get<Location>().GetFirstEntity("ent_bnb_cottage");
			Assert.True(EngineHost.RunUntil(() => cottage.StateMachine.CurrentState == Princess.Game.World.EntityStates.EntityState.Collect, 40 * 30, StartHost.FrameTime), "the cottage did not finish");
			Assert.True(EngineHost.RunUntil(() => host.Execute("click task_entity_buy_button") == StartHost.CommandResult.Done, 100, StartHost.FrameTime));
			Assert.True(EngineHost.RunUntil(() => Service.Get<ScreenManager>().GetScreen<TutorialScreen>() != null, 300, StartHost.FrameTime), "the tutorial's popup not shown");
			Assert.True(PlayerData.IsTutorialComplete);
			Assert.Equal(1, Service.Get<PlayerData>().GetScalar("tut_bnb_done"));
			Assert.True(EngineHost.RunUntil(() => host.Execute("click continue_button") == StartHost.CommandResult.Done, 100, StartHost.FrameTime));
			Assert.True(EngineHost.RunUntil(() => Service.Get<ScreenManager>().GetScreen<TutorialScreen>() == null, 100, StartHost.FrameTime), "the popup did not close");
			Assert.Empty(EngineHost.Exceptions);
		}

		[Fact]
		public void TheCheatMenusCompleteRecordsATutorialDoneBeforeItsEndCondition()
		{
			PlayTheTutorialSteps();
			// Its end condition (2 xp) is not met yet; the cheat menu's complete tells the server, whose answer records it.
			new CheatMenuScreen().Load();
			Assert.True(EngineHost.RunUntil(() => host.Execute("click skip_full_tutorial_button") == StartHost.CommandResult.Done, 100, StartHost.FrameTime));
			Assert.True(EngineHost.RunUntil(() => PlayerData.IsTutorialComplete, 300, StartHost.FrameTime), "tutorial not recorded complete");
			Assert.Empty(EngineHost.Exceptions);
		}
	}
}
