// Stand-in for the Unity engine's MonoBehaviour: a script component receiving engine messages, with coroutines.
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

		#endregion
	}
}
