/*
 * Checks that GameStateMachine, asked to switch to another instance of the state type already
 * current, reports success but keeps the first instance and calls neither its OnExit nor the new
 * one's OnEnter.
 */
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

		// The game's home state, with its enter/exit traced instead of loading the game.
		class Home : HomeState, IState
		{
			void IState.OnEnter() { trace.Add("enter Home"); }
			void IState.OnExit(IState next) { trace.Add("exit Home"); }
		}

		[Fact]
		public void ReenteringTheSameStateTypeSucceedsWithoutExitOrEnter()
		{
			trace.Clear();
			LogCapture.Start();
			var machine = new GameStateMachine();
			var first = new Home();
			machine.SetState(first);
			// Cleared after the first SetState, so only calls made by the repeated switch remain.
			trace.Clear();

			Assert.True(machine.SetState(new Home()));
			Assert.Same(first, machine.CurrentState);
			Assert.Empty(trace);
		}
	}
}
