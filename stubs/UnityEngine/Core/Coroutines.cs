// Stand-in for the Unity engine's coroutine types: Coroutine, YieldInstruction and the wait instructions, and AsyncOperation.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>
	/// Base class of the instructions a coroutine can yield.
	/// </summary>
	public class YieldInstruction
	{
	}

	/// <summary>
	/// A running coroutine. Yielding it makes the outer coroutine wait until it ends.
	/// </summary>
	public sealed class Coroutine : YieldInstruction
	{
		internal MonoBehaviour owner;
		internal IEnumerator routine;
		internal string methodName;
		internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal object waitingOn;
		internal float waitUntil;
		internal bool finished;
		internal bool atEndOfFrame;
		internal int lastStepFrame;
		internal List<Coroutine> waiters;

		internal Coroutine()
		{
		}
	}

	/// <summary>
	/// Waits a number of game seconds (scaled time).
	/// </summary>
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		/// <summary>Waits the given game seconds.</summary>
		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	/// <summary>
	/// Waits until the end of the current frame.
	/// </summary>
	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	/// <summary>
	/// Waits until the next fixed step (the next frame in the stand-in).
	/// </summary>
	public sealed class WaitForFixedUpdate : YieldInstruction
	{
	}

	/// <summary>
	/// Base class of instructions that keep the coroutine waiting while keepWaiting is true.
	/// </summary>
	public abstract class CustomYieldInstruction : IEnumerator
	{
		/// <summary>True while the coroutine must keep waiting.</summary>
		public abstract bool keepWaiting { get; }

		/// <summary>Always null.</summary>
		public object Current
		{
			get { return null; }
		}

		/// <summary>Returns keepWaiting.</summary>
		public bool MoveNext()
		{
			return keepWaiting;
		}

		/// <summary>Does nothing.</summary>
		public virtual void Reset()
		{
		}
	}

	/// <summary>
	/// Waits a number of real seconds (unscaled time in the stand-in).
	/// </summary>
	public class WaitForSecondsRealtime : CustomYieldInstruction
	{
		float endTime = -1f;

		/// <summary>Waits the given seconds.</summary>
		public WaitForSecondsRealtime(float time)
		{
			waitTime = time;
		}

		/// <summary>Seconds to wait.</summary>
		public float waitTime { get; set; }

		/// <summary>True until the time has passed (counted from the first check).</summary>
		public override bool keepWaiting
		{
			get
			{
				if (endTime < 0f)
				{
					endTime = Time.realtimeSinceStartup + waitTime;
				}
				if (Time.realtimeSinceStartup < endTime)
				{
					return true;
				}
				endTime = -1f;
				return false;
			}
		}
	}

	/// <summary>
	/// Waits while a condition is true.
	/// </summary>
	public sealed class WaitWhile : CustomYieldInstruction
	{
		readonly Func<bool> predicate;

		/// <summary>Waits while the predicate returns true.</summary>
		public WaitWhile(Func<bool> predicate)
		{
			this.predicate = predicate;
		}

		/// <summary>The predicate's value.</summary>
		public override bool keepWaiting
		{
			get { return predicate(); }
		}
	}

	/// <summary>
	/// Waits until a condition is true.
	/// </summary>
	public sealed class WaitUntil : CustomYieldInstruction
	{
		readonly Func<bool> predicate;

		/// <summary>Waits until the predicate returns true.</summary>
		public WaitUntil(Func<bool> predicate)
		{
			this.predicate = predicate;
		}

		/// <summary>The negated predicate.</summary>
		public override bool keepWaiting
		{
			get { return !predicate(); }
		}
	}

	/// <summary>
	/// A background operation; coroutines that yield it wait until isDone. Subclasses set completion through SetDone/SetProgress.
	/// </summary>
	public class AsyncOperation : YieldInstruction
	{
		bool done;
		float progressValue;
		Action<AsyncOperation> completedHandlers;

		/// <summary>True once the operation has finished.</summary>
		public bool isDone
		{
			get { return done || IsDoneNow(); }
		}

		/// <summary>Progress between 0 and 1.</summary>
		public float progress
		{
			get { return isDone ? 1f : progressValue; }
		}

		/// <summary>Subclasses may compute completion lazily; the scheduler polls isDone.</summary>
		protected virtual bool IsDoneNow()
		{
			return false;
		}

		/// <summary>Marks the operation finished and raises completed (stand-in host API).</summary>
		public void SetDone()
		{
			if (done)
			{
				return;
			}
			done = true;
			progressValue = 1f;
			Action<AsyncOperation> handlers = completedHandlers;
			completedHandlers = null;
			if (handlers != null)
			{
				handlers(this);
			}
		}
	}
}
