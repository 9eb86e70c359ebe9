using System;
using System.Collections.Generic;
using System.Linq;

using Princess.Utils.Diagnostics;

namespace Princess.Utils {
	/// <summary>
	/// Queues requests, limits how many run at once and restarts failed requests after a delay.
	/// 
	/// This class *doesn't* make any assumption about the Request.Start function,
	/// starting the request should be a simple off thread call.
	/// </summary>
	public class RequestDispatcher
	{
		// Data Structures
		public interface IRequest
		{
			event RequestDispatcher.RequestCallback OnRequestDone;
			event RequestDispatcher.RequestCallback OnRequestComplete;

			String Name {get;}

			/// <summary>
			/// How many times this request has been started.
			/// This is incremented upon being started and the value is
			/// set to zero when initially queued up.
			/// </summary>
			int StartAttempts {get;set;}

			bool ShouldRestart {get;set;}

			/// <summary>
			/// True when a request has completed.
			/// the request hasn't necessarily succeded. check Error.
			/// </summary>
			bool IsDone {get;}
			
			/// <summary>
			/// An error that occured with the request. Should be blank on successful results.
			/// </summary>
			String Error {get;}

			/// <summary>
			/// The resulting data object
			/// </summary>
			object Result {get;}

			/// <summary>
			/// The percentage complete in [0,1]
			/// </summary>
			float Progress {get;}

			/// <summary>
			/// The realtime since startup that the request was started.
			/// </summary>
			float StartTime {get;}
			
			/// <summary>
			/// Lets this request start.
			/// </summary>
			void Start();

			/// <summary>
			/// Stops this requests
			/// </summary>
			void Stop();
			
			/// <summary>
			/// Called by the dispatcher when a request is completed.
			/// </summary>
			void Complete();

			/// <summary>
			/// Should clear out all error information so the request can be restarted.
			/// </summary>
			void ResetForRetry();
		}
		public delegate void RequestCallback(IRequest request);
		public delegate void AllRequestsCompleteHandler(RequestDispatcher dispatcher);

		// Member Vars
		protected HashSet<IRequest> active;
		protected Queue<IRequest> pending;
		protected PriorityQueue<float, IRequest> delayed;
		
		// Events
		public event RequestCallback RequestActiveEvent;
		public event RequestCallback RequestCompleteEvent;
		public event AllRequestsCompleteHandler AllRequestsCompleteEvent;

		// Properties
		public float InitialDelaySeconds { get; set; }
		public int MaxActiveRequests { get; set; }
		public int MaxStartAttempts { get; set; }
		public bool AutoStartRequests { get; set; }
		public Func<float> GetCurrentTime {get; set;}
		public int ActiveRequestCount { get { return this.active.Count; } }
		public int QueuedRequestCount { get { return this.pending.Count; } }
		public int DelayedRequestCount { get { return this.delayed.Count; } }
		public IEnumerable<IRequest> Active { get { return this.active; } }
		public IEnumerable<IRequest> Pending { get { return this.pending; } }
		public IEnumerable<KeyValuePair<float, IRequest>> Delayed { get { return this.delayed; } }
		public bool AllRequestsComplete
		{
			get { return this.ActiveRequestCount == 0 && this.QueuedRequestCount == 0 && this.DelayedRequestCount == 0; }
		}

		// Flags
		private bool allowRestart = true;
		private bool stoppingAllRequests = false;
		private bool allowRequestStarting = true;
		public bool AllowRequestStarting
		{
			get { return this.allowRequestStarting; }
			set { if (value == this.allowRequestStarting) return;
				this.allowRequestStarting = value;
				if (this.allowRequestStarting) this.StartRequests();
			}
		}

		public RequestDispatcher (Func<float> getTimeFunc, int maxActiveRequests = 1, int maxStartAttempts = 1, float firstDelaySeconds = 0f)
		{
			if (maxActiveRequests < 1) throw new ArgumentException("maxActiveRequests must be greater than zero");
			if (maxStartAttempts < 1) throw new ArgumentException("maxStartAttempts must ge greater than zero");
			if (getTimeFunc == null) throw new ArgumentNullException("getTimeFunc must not be null");
			this.GetCurrentTime = getTimeFunc;
			// The constructor argument is halved here, and GetNextRetryTime doubles it per start
			// attempt, so the first retry (attempts = 1) waits the full firstDelaySeconds. For
			// example, 4 gives 2 stored, then 4s, 8s, 16s.
			this.InitialDelaySeconds = firstDelaySeconds / 2f;
			this.pending = new Queue<IRequest> ();
			this.delayed = new PriorityQueue<float, IRequest> ();
			this.active = new HashSet<IRequest> ();
			this.MaxActiveRequests = maxActiveRequests;
			this.MaxStartAttempts = maxStartAttempts;
			this.AutoStartRequests = true;
		}

		public int StartRequests()
		{
			// queue up any requests whose delays have expired
			this.QueueDelayed();

			if (!this.AllowRequestStarting) return 0;

			// start pending requests if possbile
			int numStarted = 0;
			// Starts are capped both by free active slots and by MaxActiveRequests per call, so a
			// single call never starts more than the limit even if requests finish synchronously
			// inside Start().
			while(this.active.Count < this.MaxActiveRequests && this.pending.Count > 0 && numStarted < this.MaxActiveRequests)
			{
				IRequest nextRequest = this.pending.Dequeue();
				
				if (nextRequest == null)
				{
					continue;
				}
					
				// The handler is attached before Start() so a request that finishes during Start
				// still reaches RequestDone. RequestDone removes it again, so each start attaches
				// it exactly once.
				nextRequest.OnRequestDone += this.RequestDone;
				this.active.Add(nextRequest);
				++numStarted;

				// The count goes up before Start(), so RequestDone sees this attempt when checking
				// it against MaxStartAttempts.
				nextRequest.StartAttempts++;
				if (this.RequestActiveEvent != null)
					this.RequestActiveEvent.Invoke(nextRequest);

				nextRequest.Start();
			}

			return numStarted;
		}

		private int QueueDelayed()
		{
			// queue up pending requests that timeout. normally we only want one delayed request at a time
			// because there is an overhead and you don't want to create lags or freezes with a lot of webrequests, so limit it
			// to 4 per tick, which means if we queue faster we will just get fewer on each tick
			const int NumPerTick = 4;

			// fast exit if not needed
			if (this.delayed.Count < 1) return 0;

			// must implement this function for proper operation
			if (this.GetCurrentTime == null) throw new ArgumentNullException("GetCurrentTime function cannot be null");

			int numDelayed = 0;
			float curGameTime = this.GetCurrentTime ();
			while (this.delayed.Count > 0 && numDelayed < NumPerTick) {
				
				// peek to see if the next one has expired, if not, we are done, we can stop peeking
				KeyValuePair<float,IRequest> pair = this.delayed.Peek ();
				float waitTillTime = pair.Key;
				// The delayed queue is ordered by due time, so the first entry not yet due means
				// no later entry is due either.
				if (waitTillTime > curGameTime) break;
				
				// dequeue the request as its delay has elapsed
				pair = this.delayed.Dequeue ();
				IRequest request = pair.Value;
				if (request == null) continue;
					
				// queue it up for starting next time StartRequests is called.
				this.pending.Enqueue (request);
				++numDelayed;
				
			}

			return numDelayed;
		}
		
		public virtual void Start(IRequest request)
		{
			// you can call Queue and then Start to count this as the first start attempt
			request.StartAttempts = 0;
			QueueRequest(request);
			StartRequests ();
		}

		public void QueueRequestCalculateDelay(IRequest request)
		{
			QueueRequest(request, GetNextRetryTime(request.StartAttempts));
		}

		public void QueueRequest(IRequest request)
		{
			pending.Enqueue(request);
		}

		public void QueueRequest(IRequest request, float delay)
		{
			// The key is an absolute time from GetCurrentTime, not a duration, and QueueDelayed
			// compares it with the current time.
			this.delayed.Enqueue(new KeyValuePair<float, IRequest>(this.GetCurrentTime() + delay, request));
		}

		private void RequestDone(IRequest request)
		{
			// always unhood restart handlers
			request.OnRequestDone -= this.RequestDone;
			
			// if we are manually stopping all requests, we don't wanna do this NULL iterator stuff
			if (this.stoppingAllRequests)
				return;
			
			// Notify handlers
			if (this.RequestCompleteEvent != null)
				this.RequestCompleteEvent.Invoke(request);

			// Remove from active list
			this.active.Remove(request);

			// A restart needs all three: restarts allowed, the request asking for one, and
			// attempts left. Otherwise Complete() is final.
			bool bNeedsRestart = (this.allowRestart && request.ShouldRestart && request.StartAttempts < this.MaxStartAttempts);
			if (bNeedsRestart)
			{
				float delay = this.GetNextRetryTime(request.StartAttempts);
				Log.Warning ("RequestDispatcher: Queuing request: {0}, failed:{3}, restarting in: {1}s, start attempts: {2}", request.Name, delay, request.StartAttempts, request.Error);
				
				// retask this request to rerun
				request.ResetForRetry();
				// The flag is cleared so the next failure has to set it again before another retry
				// happens.
				request.ShouldRestart = false;
				this.QueueRequest(request, delay);
			}
			else
			{
				request.Complete();
			}
			
			// start the next batch
			if (this.AutoStartRequests) this.StartRequests();

			// if we are complete, then call our handler
			if (this.AllRequestsComplete && this.AllRequestsCompleteEvent != null)
				this.AllRequestsCompleteEvent.Invoke(this);
		}
		
		/// <summary>
		/// Gets the next retry time. First is: 1*InitialDelay, second is: 2*InitialDelay, etc.
		/// </summary>
		/// <returns>The next retry time.</returns>
		/// <param name="attempts">Attempts.</param>
		public float GetNextRetryTime(int attempts)
		{
			// This is InitialDelaySeconds * 2^attempts. With InitialDelaySeconds = 2: attempts 1
			// gives 4s, 2 gives 8s, 3 gives 16s. Attempts of 31 or more shift past the int range,
			// so MaxStartAttempts keeps the count small.
			return (float)(1 << attempts) * this.InitialDelaySeconds;
		}

		/// <summary>
		/// Use this to throw away all urls that are currently waiting.
		/// Doesn't stop or remove active requests
		/// </summary>
		public void ClearPendingRequests()
		{
			pending.Clear();
		}

		/// <summary>
		/// Attempts to stop all active requests and clears active and pending requests queues.
		/// </summary>
		public void Stop()
		{
			// These flags are always put back in finally, so the dispatcher stays usable after
			// Stop, even if a request throws.
			this.allowRestart = false;
			this.stoppingAllRequests = true;
			try
			{
				foreach (IRequest r in this.active)
				{
					try
					{
						r.Stop();
					}
					catch (Exception e)
					{
						Log.Critical(e.Message);
					}
				}
				this.active.Clear();
				this.pending.Clear();
			}
			finally
			{
				this.allowRestart = true;
				this.stoppingAllRequests = false;
			}
		}
		
		public void InjectErrorsToActiveRequests(string errorString)
{
			// Error injection is a test aid and does nothing in production or stage environments.
			if (Game.Config.GameConfig.IsProductionEnvironment || Game.Config.GameConfig.IsStageEnvironment)
			{
				return;
			}

			if(Active != null)
			{
				// The matches are copied to a list first because InjectError stops the request,
				// which raises RequestDone and changes the active set during enumeration.
				List<Utils.Dispatcher.WebRequest> webRequests = new List<Utils.Dispatcher.WebRequest>();
				foreach (var request in Active)
				{
					if (request is Utils.Dispatcher.WebRequest)
					{
						webRequests.Add(request as Utils.Dispatcher.WebRequest);
					}
				}

				foreach (var request in webRequests)
				{
					request.InjectError(errorString);
				}
			}
		}		
	}
}
