/*
 * Runs a request by checking its state on a timer instead of waiting for a callback. Start records
 * the start time and schedules Update through GameEvents. Update re-arms the timer until IsDone is
 * true, then calls Stop, which raises OnRequestDone. OnRequestComplete is raised only when
 * something calls Complete.
 */
using System;

using UnityEngine;

using Princess.Game.Events;

namespace Princess.Utils.Dispatcher
{
	/// <summary>
	/// Abstract base class for any web requests that require polling for completions.
	/// </summary>
	public abstract class PollingRequest : RequestDispatcher.IRequest
	{
		public event RequestDispatcher.RequestCallback OnRequestDone;
		public event RequestDispatcher.RequestCallback OnRequestComplete;

		private TimedEvent UpdateTimedEvent;

		public abstract string Name{ get; }
		public abstract bool IsDone { get; }
		public abstract string Error { get; }
		public abstract object Result { get; }
		public abstract float Progress { get; }
		
		public int StartAttempts { get; set; }
		public bool ShouldRestart { get; set; }

		public float StartTime { get; protected set; }
		public float MinPollingInterval { get; set; }
		
		
		#region IRequest implementation
		
		public virtual void Start ()
		{
			GameEvents events = Service.Get<GameEvents>();
			
			if (events != null)
			{
				StartTime = events.RealTimeSinceStartup;
			}
			
			StartPolling();
		}
		
		protected void StartPolling()
		{
			// Keeps the returned handle so that Update can re-arm this same timed event.
			UpdateTimedEvent = Service.Get<GameEvents>().StartTimedEvent(GetPollingInterval(), Update);
		}
		
		private float GetPollingInterval()
		{
			// Picks a random interval from MinPollingInterval up to twice that value, e.g. 0.5 to
			// 1.0 seconds for 0.5.
			return MinPollingInterval + UnityEngine.Random.value * MinPollingInterval;
		}
		
		
		
		
		protected virtual void Update()
		{
			// An error only marks the request for restart; the request is still stopped only when
			// IsDone becomes true.
			if (!string.IsNullOrEmpty(Error))
			{
				ShouldRestart = true;
			}

			//event will restart
			if (!IsDone)
			{
				Service.Get<GameEvents>().RestartTimedEvent(UpdateTimedEvent, GetPollingInterval());
				return;
			}

			// Clearing the handle before Stop means a finished request holds no timer.
			UpdateTimedEvent = null;
			Stop();
		}
		
		public virtual void Stop()
		{
			if (OnRequestDone != null)
			{
				OnRequestDone(this);
			}
		}
		
		public virtual void Complete()
		{
			if (OnRequestComplete != null)
			{
				OnRequestComplete(this);	
			}
		}
		
		/// <summary>
		/// Empty by default, so subclasses with state to reset must override it.
		/// </summary>
		public virtual void ResetForRetry()
		{
		}

		#endregion	
	}
}
