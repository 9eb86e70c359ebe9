// Stand-in for the Unity engine's UnityEvent family: delegates and events with real invocation lists (AddListener, RemoveListener, Invoke).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	/// <summary>
	/// A callback with no arguments.
	/// </summary>
	public delegate void UnityAction();

	/// <summary>
	/// A callback with one argument.
	/// </summary>
	public delegate void UnityAction<T0>(T0 arg0);

	/// <summary>
	/// Base of every UnityEvent: holds the runtime listeners in the order they were added.
	/// There are no persistent (editor-set) listeners in the stand-in.
	/// </summary>
	[Serializable]
	public abstract class UnityEventBase
	{
		readonly List<Delegate> calls = new List<Delegate>();

		/// <summary>Removes every runtime listener.</summary>
		public void RemoveAllListeners()
		{
			calls.Clear();
		}

		/// <summary>Adds a listener; null is ignored.</summary>
		protected void AddCall(Delegate call)
		{
			if (call != null)
			{
				calls.Add(call);
			}
		}

		/// <summary>Removes every listener equal to the given one (same target and method).</summary>
		protected void RemoveCall(Delegate call)
		{
			if (call == null)
			{
				return;
			}
			calls.RemoveAll(d => d.Equals(call));
		}

		/// <summary>Listeners as they are now, so a listener may add or remove others while the event runs.</summary>
		protected Delegate[] GetCalls()
		{
			return calls.ToArray();
		}
	}

	/// <summary>
	/// An event with no arguments.
	/// </summary>
	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		/// <summary>Adds a runtime listener.</summary>
		public void AddListener(UnityAction call)
		{
			AddCall(call);
		}

		/// <summary>Removes a runtime listener.</summary>
		public void RemoveListener(UnityAction call)
		{
			RemoveCall(call);
		}

		/// <summary>Calls every listener in order.</summary>
		public void Invoke()
		{
			foreach (Delegate d in GetCalls())
			{
				((UnityAction)d)();
			}
		}
	}

	/// <summary>
	/// An event with one argument.
	/// </summary>
	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		/// <summary>Adds a runtime listener.</summary>
		public void AddListener(UnityAction<T0> call)
		{
			AddCall(call);
		}

		/// <summary>Calls every listener in order.</summary>
		public void Invoke(T0 arg0)
		{
			foreach (Delegate d in GetCalls())
			{
				((UnityAction<T0>)d)(arg0);
			}
		}
	}
}
