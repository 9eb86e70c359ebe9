using System.Collections.Generic;
using Princess.Game.Controllers.GameStates;
using Princess.Utils.Diagnostics;
using Princess.Utils.State;
using Xunit;

namespace Princess.Tests
{
	public class GameStateMachineTests
	{
		static readonly List<string> trace = new List<string>();

		// The game's state types, with their enter/exit traced instead of loading the game.
		class Load : ApplicationLoadState, IState
		{
			public Load() : base(null) { }
			void IState.OnEnter() { trace.Add("enter Load"); }
			void IState.OnExit(IState next) { trace.Add("exit Load"); }
		}

		class Ready : GameReadyState, IState
		{
			void IState.OnEnter() { trace.Add("enter Ready"); }
			void IState.OnExit(IState next) { trace.Add("exit Ready"); }
		}

		class Home : HomeState, IState
		{
			void IState.OnEnter() { trace.Add("enter Home"); }
			void IState.OnExit(IState next) { trace.Add("exit Home"); }
		}

		class Travel : TravelState, IState
		{
			void IState.OnEnter() { trace.Add("enter Travel"); }
			void IState.OnExit(IState next) { trace.Add("exit Travel"); }
		}

		[Fact]
		public void LegalTransitionsRunExitThenEnterAndOthersAreRefusedAndLogged()
		{
			trace.Clear();
			LogCapture log = LogCapture.Start();
			var machine = new GameStateMachine();
			var load = new Load();
			var ready = new Ready();

			Assert.True(machine.SetState(load));
			Assert.False(machine.SetState(new Travel()));
			Assert.Same(load, machine.CurrentState);
			Assert.Contains("Failed to change GameState from Load to Travel", log.Messages(LogLevel.Error));

			Assert.True(machine.SetState(ready));
			Assert.Same(load, machine.PreviousState);
			Assert.False(machine.SetState(new Travel()));
			Assert.True(machine.SetState(new Home()));
			Assert.True(machine.SetState(new Travel()));
			Assert.True(machine.SetState(new Home()));
			Assert.False(machine.SetState(ready));

			Assert.Equal(new[] { "enter Load", "exit Load", "enter Ready", "exit Ready", "enter Home", "exit Home", "enter Travel", "exit Travel", "enter Home" }, trace);
		}

		[Fact]
		public void ReenteringTheSameStateTypeSucceedsWithoutExitOrEnter()
		{
			trace.Clear();
			LogCapture.Start();
			var machine = new GameStateMachine();
			var first = new Home();
			machine.SetState(first);
			trace.Clear();

			Assert.True(machine.SetState(new Home()));
			Assert.Same(first, machine.CurrentState);
			Assert.Empty(trace);
		}
	}
}
