using System;
using System.Collections.Generic;

namespace Princess.Utils.State
{
	/// <summary>
	/// Holds the current state and changes it only along transitions registered with
	/// SetLegalTransition (registering the same pair twice is harmless). The first state may be
	/// any state. A change calls OnExit on the old state, then makes the new one current and
	/// calls its OnEnter, so OnEnter may itself change state again.
	/// </summary>
	public class StateMachine
	{
		private readonly Dictionary<Type, HashSet<Type>> legalTransitions = new Dictionary<Type, HashSet<Type>>();

		public IState CurrentState { get; private set; }

		/// <summary>
		/// The state that was current before the last successful change; null before then.
		/// </summary>
		public IState PreviousState { get; private set; }

		public void SetLegalTransition<TFrom, TTo>()
			where TFrom : IState
			where TTo : IState
		{
			SetLegalTransition(typeof(TFrom), typeof(TTo));
		}

		public void SetLegalTransition(Type from, Type to)
		{
			if (from == null) { throw new ArgumentNullException("from"); }
			if (to == null) { throw new ArgumentNullException("to"); }

			HashSet<Type> targets;
			if (!legalTransitions.TryGetValue(from, out targets))
			{
				targets = new HashSet<Type>();
				legalTransitions.Add(from, targets);
			}
			targets.Add(to);
		}

		/// <summary>
		/// A pair matches when the registered types are the states' types or base types of them.
		/// Anything may follow no state; nothing may lead to no state.
		/// </summary>
		public bool IsLegalTransition(IState from, IState to)
		{
			if (to == null)
			{
				return false;
			}
			if (from == null)
			{
				return true;
			}

			Type fromType = from.GetType();
			Type toType = to.GetType();
			foreach (KeyValuePair<Type, HashSet<Type>> pair in legalTransitions)
			{
				if (!pair.Key.IsAssignableFrom(fromType))
				{
					continue;
				}
				foreach (Type target in pair.Value)
				{
					if (target.IsAssignableFrom(toType))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns false, changing nothing, when the transition is not legal. Setting the current
		/// instance again succeeds without calling OnExit or OnEnter.
		/// </summary>
		public virtual bool SetState(IState state)
		{
			IState oldState = CurrentState;
			if (state != null && ReferenceEquals(state, oldState))
			{
				return true;
			}
			if (!IsLegalTransition(oldState, state))
			{
				return false;
			}

			if (oldState != null)
			{
				oldState.OnExit(state);
			}
			PreviousState = oldState;
			CurrentState = state;
			state.OnEnter();
			return true;
		}
	}
}
