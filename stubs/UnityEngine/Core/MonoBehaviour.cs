// Stand-in for the Unity engine's MonoBehaviour: a script component receiving engine messages, with coroutines and delayed invokes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Base class of scripts. Messages (Awake, OnEnable, Start, Update, ...) are found by name and delivered by the EngineHost frame loop.
	/// </summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool awoken;
		internal bool started;
		internal bool enabledMessageSent;
		internal readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal readonly List<EngineHost.PendingInvoke> invokes = new List<EngineHost.PendingInvoke>();

		/// <summary>Whether the immediate-mode GUI layout pass runs (plain flag).</summary>
		public bool useGUILayout { get; set; } = true;

		/// <summary>Logs a message (like Debug.Log).</summary>
		public static void print(object message)
		{
			Debug.Log(message);
		}

		#region Coroutines

		/// <summary>Starts a coroutine; it runs at once up to its first yield.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
			{
				throw new ArgumentNullException("routine");
			}
			if (owner == null || destroyed || !owner.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			return EngineHost.StartCoroutine(this, routine, null);
		}

		/// <summary>Starts a coroutine by method name (the method may take one argument).</summary>
		public Coroutine StartCoroutine(string methodName)
		{
			return StartCoroutine(methodName, EngineHost.NoArgument);
		}

		/// <summary>Starts a coroutine by method name with an argument.</summary>
		public Coroutine StartCoroutine(string methodName, object value)
		{
			IEnumerator routine = EngineHost.CallForEnumerator(this, methodName, value);
			if (routine == null)
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			Coroutine c = StartCoroutine(routine);
			if (c != null)
			{
				c.methodName = methodName;
			}
			return c;
		}

		/// <summary>Old name of StartCoroutine(IEnumerator).</summary>
		public Coroutine StartCoroutine_Auto(IEnumerator routine)
		{
			return StartCoroutine(routine);
		}

		/// <summary>Stops a coroutine started from this enumerator.</summary>
		public void StopCoroutine(IEnumerator routine)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.routine == routine)
				{
					EngineHost.StopCoroutine(c);
				}
			}
		}

		/// <summary>Stops a coroutine.</summary>
		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null && routine.owner == this)
			{
				EngineHost.StopCoroutine(routine);
			}
		}

		/// <summary>Stops the coroutines started by this method name.</summary>
		public void StopCoroutine(string methodName)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.methodName == methodName)
				{
					EngineHost.StopCoroutine(c);
				}
			}
		}

		/// <summary>Stops every coroutine of this behaviour.</summary>
		public void StopAllCoroutines()
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				EngineHost.StopCoroutine(c);
			}
		}

		#endregion

		#region Invoke

		/// <summary>Calls a method by name after a delay in game seconds.</summary>
		public void Invoke(string methodName, float time)
		{
			EngineHost.AddInvoke(this, methodName, time, -1f);
		}

		/// <summary>Calls a method by name after a delay, then every repeatRate seconds.</summary>
		public void InvokeRepeating(string methodName, float time, float repeatRate)
		{
			EngineHost.AddInvoke(this, methodName, time, repeatRate);
		}

		/// <summary>Cancels every pending Invoke of this behaviour.</summary>
		public void CancelInvoke()
		{
			invokes.Clear();
		}

		/// <summary>Cancels the pending Invokes of a method.</summary>
		public void CancelInvoke(string methodName)
		{
			invokes.RemoveAll(i => i.methodName == methodName);
		}

		/// <summary>True when any Invoke is pending.</summary>
		public bool IsInvoking()
		{
			return invokes.Count > 0;
		}

		/// <summary>True when an Invoke of the method is pending.</summary>
		public bool IsInvoking(string methodName)
		{
			return invokes.Exists(i => i.methodName == methodName);
		}

		#endregion
	}
}
