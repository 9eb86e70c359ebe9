/*
 * Central event hub driven by the core frame update: each frame it steps physics listeners in
 * fixed slices, raises FrameUpdate, then advances GameTime and fires due timed callbacks. Custom
 * game events map an event type to handlers keyed by integer ids that callers keep for removal.
 * Timed events live in two priority queues keyed by end time; during a pass, newly scheduled or
 * restarted events go into the other queue and are merged back afterward. Initialize hooks
 * UpdateFrame onto ICore.FrameUpdate and schedules a repeating one-second GameTimeUpdate
 * broadcast.
 */
using System;
using System.Collections.Generic;
using Princess.Utils;
using Princess.Utils.GUI;
using Princess.Game.World.EntityStates;
using System.Collections;
using UnityEngine;

namespace Princess.Game.Events
{
	/// <summary>
	/// One scheduled callback. Its queue entry stores a copy of EndTime as the key, so an entry
	/// whose key no longer matches EndTime is treated as stale and skipped.
	/// </summary>
	public class TimedEvent
	{
        /// <summary>
        /// Shared by all instances and pre-incremented, so ids start at 1 and 0 can mean no event
        /// in currentlyProcessingEventId.
        /// </summary>
        private static int idCounter = 0;

		public int id;
		
		public float StartTime;
		public float EndTime;
		public float Duration;
		
		public Action Callback;
		
		/// <summary>
		/// When true, the event is rescheduled through CallRepeatingEvent after firing instead of
		/// running once.
		/// </summary>
		public bool Repeat	= false;
		
		/// <summary>
		/// Set by StopTimedEvent; dequeued entries of a removed event are skipped, and
		/// RestartTimedEvent clears the flag again.
		/// </summary>
		public bool Remove	= false;
		
		public TimedEvent()
		{
			id = ++idCounter;
		}
		
		/// <summary>
		/// Drops the callback and timing but leaves id, Repeat and Remove untouched, and does not
		/// take the event out of any queue.
		/// </summary>
		public void Clear()
		{
			Callback = null;
			Duration = 0;
			EndTime = 0;
			StartTime = 0;
		}
	}

	public class GameEvents : IDisposable, IDebugGUI
	{
		#region Fields/Accessors
		public delegate void FrameUpdateHandler(float deltaTime);
		public event FrameUpdateHandler FrameUpdate;

		/// <summary>
		/// Raised from UpdatePhysicsTime with slices of at most 1/30 second, several times per
		/// frame when dt is large.
		/// </summary>
		public event FrameUpdateHandler PhysicsUpdate;


		public delegate void GameTimeUpdateHandler(float gameTime);
		/// <summary>
		/// Raised roughly once per second of GameTime by the repeating event from Initialize,
		/// carrying the current GameTime.
		/// </summary>
		public event GameTimeUpdateHandler GameTimeUpdate;
		#endregion

		#region Debug GUI
		string IDebugGUI.DisplayName
		{
			get { return "Events"; }
		}

		/// <summary>
		/// Lists every registered handler grouped by event type, skipping types whose name does not
		/// contain EventFilter (case-insensitive); the column table is built once, on first draw.
		/// </summary>
		void IDebugGUI.DrawGUI()
		{
			DebugGUI.Space(10);
			DebugGUI.BeginPanel();
			DebugGUI.Field("TimedEvents", timedEvents.Count);
			DebugGUI.Field("Next Timed Event", Utilities.FormatTimeFull(TimeToNextEvent));
			EventFilter = DebugGUI.TextField("Event Filter:", EventFilter);

			if(eventsTable == null)
			{
				eventsTable = new DebugGUI.Table();
				eventsTable.AddColumn("Id", 50);
				eventsTable.AddColumn("Hash", 100);
				eventsTable.AddColumn("Target", 400);
				eventsTable.AddColumn("Name", 300);
			}

			foreach(var kvp in EventHandlers)
			{
				string eventName = Enum.GetName(typeof(GameEventType), kvp.Key);
				if(!string.IsNullOrEmpty(EventFilter) && !eventName.ToLower().Contains(EventFilter.ToLower()))
				{
					continue;
				}

				GUILayout.BeginHorizontal();
				GUILayout.Space(18);
				GUILayout.Label(eventName);
				GUILayout.EndHorizontal();

				eventsTable.DrawHeader();
				foreach(var handler in kvp.Value)
				{
					eventsTable.BeginRow();
					eventsTable.DrawColumn(0, handler.Key.ToString());

					object target = handler.Value.Target;
					eventsTable.DrawColumn(1, target != null ? target.GetHashCode().ToString() : string.Empty);
					eventsTable.DrawColumn(2, target != null ? target.GetType().Name : string.Empty);

					// The owner uid comes from the handler's target: a tutorial segment's Uid, a
					// module's owner UID or an entity's UID, checked in that order; other targets
					// and static handlers leave it empty.
					string ownerName = string.Empty;
					if(target != null)
					{
						Princess.Game.Player.Module.TutorialModule.TutorialSegment segment = target as Princess.Game.Player.Module.TutorialModule.TutorialSegment;
						Princess.Utils.Module<Princess.Game.World.Entity> module = target as Princess.Utils.Module<Princess.Game.World.Entity>;
						Princess.Game.World.Entity entity = target as Princess.Game.World.Entity;
						if(segment != null)
						{
							ownerName = segment.Uid;
						}
						else if(module != null)
						{
							ownerName = module.Owner.UID;
						}
						else if(entity != null)
						{
							ownerName = entity.UID;
						}
					}
					eventsTable.DrawColumn(3, ownerName);
					eventsTable.EndRow();
				}
			}

			DebugGUI.EndPanel();
		}
		#endregion


		/// <summary>
		/// Cap on one-shot callbacks per UpdateTimedEvents pass; the loop stops once the processed
		/// count exceeds it, and repeating events do not count toward it.
		/// </summary>
		private const int MaxTimedEventCalls = 1000;

		#region Fields/Accessors
		private int registeredEventIdCounter;
		/// <summary>
		/// Handlers per event type, keyed by the id AddEventHandler returned; a type's entry is
		/// removed when its last handler goes.
		/// </summary>
		private Dictionary<GameEventType, Dictionary<int, Action<object[]>>> EventHandlers = new Dictionary<GameEventType, Dictionary<int, Action<object[]>>>();
		
		/// <summary>
		/// Two queues, so callbacks can schedule without touching the queue being drained;
		/// timedEvents always returns whichever one is active.
		/// </summary>
		private PriorityQueue<float, TimedEvent>[]	timedEventQueues = new PriorityQueue<float, TimedEvent>[2];
		private PriorityQueue<float, TimedEvent>	timedEvents	
		{
			get { return timedEventQueues[activeEventQueue]; }
		}		
		private int activeEventQueue;

		/// <summary>
		/// Id of the repeating event whose callback is running, or 0; RestartTimedEvent uses it to
		/// refuse restarting that event from inside its own callback.
		/// </summary>
		public int currentlyProcessingEventId = 0; 

		public float GameTime	{ get; set; }
		
		/// <summary>
		/// Falls back to 0 when no ICore is registered, and UpdateGameTime then copies that 0 into
		/// GameTime.
		/// </summary>
		public virtual float RealTimeSinceStartup
		{
			get
			{
				ICore core = Service.Get<ICore>();
				if(core != null)
				{
					return core.RealTimeSinceStartup;
				}
				else 
				{
					return 0;
				}
			}
		}
		public float DeltaTime
		{
			get
			{
				return Service.Get<ICore>().DeltaTime;
			}
		}
		
		// Debug
		private DebugGUI.Table eventsTable;
		private string EventFilter = string.Empty;
		#endregion
		
		#region Constructor
		public GameEvents()
		{
			for(int i=0; i<timedEventQueues.Length; i++)
			{
				timedEventQueues[i] = new PriorityQueue<float, TimedEvent>();
			}
			activeEventQueue = 0;
		}
		
		/// <summary>
		/// Subscribes UpdateFrame so the core's frames drive everything; the GameTimeUpdate event
		/// is scheduled from the GameTime at the moment of the call.
		/// </summary>
		public virtual void Initialize()
		{
			Service.Get<ICore>().FrameUpdate += UpdateFrame;

			StartTimedEvent(1, true, 
				() => 
				{
					if(GameTimeUpdate != null)
					{
						GameTimeUpdate(GameTime);
					}
				});
			
		}
		
		/// <summary>
		/// Unsubscribes only when an ICore is still registered; queued timed events and handlers
		/// are left in place.
		/// </summary>
		void IDisposable.Dispose()
		{
			if(Service.IsSet<ICore>())
			{
				Service.Get<ICore>().FrameUpdate -= UpdateFrame;
			}
		}
		#endregion
		
		#region TimedEvent Queues
		/// <summary>
		/// Called twice per UpdateTimedEvents pass, so the same queue is active again once the pass
		/// ends.
		/// </summary>
		private void SwapTimedEventQueues()
		{
			// Swap which is the active timedEventQueue
			activeEventQueue = (activeEventQueue + 1) % 2;
		}
		/*
		 * Merges the inactive (last iterated) timed event queue with the active timed event queue 
		 */
		private void MergeTimedEventQueues()
		{
			// Entries are drained one at a time so each is reinserted by its end-time key, leaving
			// the inactive queue empty for the next pass.
			int inactiveIndex = (activeEventQueue + 1) % 2;
			
			PriorityQueue<float, TimedEvent> inactiveQueue = timedEventQueues[inactiveIndex];
			PriorityQueue<float, TimedEvent> activeQueue = timedEvents;
			
			while(inactiveQueue.Count > 0)
			{
				activeQueue.Enqueue(inactiveQueue.Dequeue());
			}
			
			inactiveQueue.Clear();
		}
		#endregion

		#region Custom Game Events
		/// <summary>
		/// Ids come from one counter shared by all event types and start at 1, so each returned key
		/// is unique; the caller must keep it and pass the same event type to RemoveEventHandler.
		/// </summary>
		public virtual int AddEventHandler(GameEventType evtType, Action<object[]> handler)
		{
			Dictionary<int, Action<object[]>> eventHandlerList = null;
			
			if(EventHandlers.TryGetValue(evtType, out eventHandlerList) == false)
			{
				eventHandlerList = new Dictionary<int, Action<object[]>>();
				EventHandlers.Add(evtType, eventHandlerList);
			}
			
			eventHandlerList.Add(++registeredEventIdCounter, handler);
			return registeredEventIdCounter;
		}
		
		/// <summary>
		/// Unknown event types or keys are ignored without error.
		/// </summary>
		public virtual void RemoveEventHandler(GameEventType evtType, int removalKey)
		{
			Dictionary<int, Action<object[]>> eventHandlerList = null;
			if(EventHandlers.TryGetValue(evtType, out eventHandlerList) == false)
			{
				return;
			}
			
			if(eventHandlerList.Remove(removalKey))
			{
				// Successfully removed
			}
			
			if(eventHandlerList.Count <= 0)
			{
				EventHandlers.Remove(evtType);
			}
		}
		
		/// <summary>
		/// Handlers run over a copy of the values, so a handler may add or remove handlers,
		/// including itself, without breaking the loop; a handler removed mid-fire still runs if it
		/// was already copied. Every handler receives the same args array.
		/// </summary>
		public virtual void FireEvent(GameEventType evtType, params object[] args)
		{
			Dictionary<int, Action<object[]>> eventHandlerList = null;
			if(EventHandlers.TryGetValue(evtType, out eventHandlerList) == false)
			{
				return;
			}
			
			// Make a temp copy of the list
			List<Action<object[]>> actions = new List<Action<object[]>>(eventHandlerList.Values);
			
			foreach(var action in actions)
			{
				action.Invoke(args);
			}
		}
		#endregion

		#region Coroutines
		public virtual Coroutine StartCoroutine(IEnumerator routine)
		{
			return Service.Get<ICore>().StartCoroutine(routine);
		}
		#endregion
		
		#region TimedEvent	/** Time-based callback event **/
		public virtual TimedEvent StartTimedEvent(float time, Action action)
		{
			return StartTimedEvent(time, false, action);
		}
		
		/// <summary>
		/// EndTime is GameTime plus time and doubles as the queue key: with time 1 and GameTime 10,
		/// the event fires on the first update whose GameTime is at least 11. Scheduled from inside
		/// a timed callback, it lands in the swapped-in queue and cannot fire in the same pass.
		/// </summary>
		public virtual TimedEvent StartTimedEvent(float time, bool repeat, Action action)
		{
			TimedEvent evt = new TimedEvent();
			evt.Callback = action;
			evt.StartTime = GameTime;
			evt.EndTime = evt.StartTime + time;
			evt.Duration = time;
			evt.Repeat = repeat;
			evt.Remove = false;
			
			timedEvents.Enqueue(new KeyValuePair<float, TimedEvent>(evt.EndTime, evt));
			
			return evt;
		}
		
		/// <summary>
		/// A fresh entry is enqueued without removing the old one; the old entry's key no longer
		/// equals EndTime, so UpdateTimedEvents skips it. A negative offset backdates StartTime,
		/// which CallRepeatingEvent uses to keep the period grid.
		/// </summary>
		public virtual void RestartTimedEvent(TimedEvent evt, float offset)
		{
			if(currentlyProcessingEventId != 0 && currentlyProcessingEventId == evt.id)
			{
				throw new System.Exception("Can not call RestartTimedEvent from a callback");
			}

			evt.Remove = false;
			evt.StartTime = GameTime + offset;
			evt.EndTime = evt.StartTime + evt.Duration;
			
			timedEvents.Enqueue(new KeyValuePair<float, TimedEvent>(evt.EndTime, evt));
		}
		
		/// <summary>
		/// Marks the event removed and drops its first matching entry from each queue; any other
		/// entries are skipped later through the Remove flag. Returns false only for null.
		/// </summary>
		public virtual bool StopTimedEvent(TimedEvent evt)
		{
			if(evt == null)
			{
				return false;
			}
			
			evt.Remove = true;
			RemoveFromTimedEventQueue(timedEventQueues[0], evt);
			RemoveFromTimedEventQueue(timedEventQueues[1], evt);
			return true;
		}
		
		/// <summary>
		/// Returns right after Remove, so the foreach never continues over the modified queue.
		/// </summary>
		private void RemoveFromTimedEventQueue(PriorityQueue<float, TimedEvent> queue, TimedEvent evt)
		{
			foreach(var kvp in queue)
			{
				if(kvp.Value.id == evt.id)
				{
					queue.Remove(kvp);
					return;
				}
			}
		}
		
		/// <summary>
		/// A zero delay makes EndTime equal the current GameTime, so the action runs on the next
		/// UpdateTimedEvents pass and never within the pass that scheduled it.
		/// </summary>
		public virtual void RunNextFrame(Action action)
		{
			StartTimedEvent(0, action);
		}

		#region helper functions
		/// <summary>
		/// The active queue is swapped out before draining, so anything scheduled during callbacks
		/// goes to the other queue and is merged back at the end. The loop stops at the snapshot
		/// count, an empty queue, more than MaxTimedEventCalls one-shot calls, 10 ms of real time,
		/// or the first entry due after GameTime, which relies on Peek returning the earliest key.
		/// </summary>
		private void UpdateTimedEvents()
		{
			float startTime = RealTimeSinceStartup;
			int processed = 0;
			
			PriorityQueue<float, TimedEvent> queue = timedEvents;
			int count = queue.Count;
			SwapTimedEventQueues();
			
			for(int i=0; i<count && queue.Count > 0 && processed <= MaxTimedEventCalls; i++)
			{
				KeyValuePair<float, TimedEvent> eventKvp = queue.Peek();
				
				// Don't let this loop take up too much CPU
				float timeTaken = RealTimeSinceStartup - startTime;
				if(timeTaken >= 10 * 0.001f)
				{
					break;
				}
				
				if(eventKvp.Key > GameTime)
				{
					break;
				}
				
				eventKvp = queue.Dequeue();
				TimedEvent evt = eventKvp.Value;
				if(evt == null || evt.Remove)
				{
					continue;
				}
				
				// The key differs from EndTime when the event was restarted after this entry was
				// queued; an event queued to end at 5 and then restarted to end at 8 leaves a
				// stale key-5 entry, which is dropped here.
				if(eventKvp.Key != evt.EndTime)
				{
					continue;
				}
				
				// Repeating callbacks run through CallRepeatingEvent and are not counted in
				// processed; one-shot callbacks run without setting currentlyProcessingEventId.
				if(evt.Repeat == true)
				{
					CallRepeatingEvent(evt);
				}
				else
				{
					processed++;
					if(evt.Callback != null) evt.Callback();
				}
			}
			
			// Swapping back first makes the original queue, still holding entries not yet due, the
			// merge target.
			SwapTimedEventQueues();
			MergeTimedEventQueues();
		}
		
		/// <summary>
		/// Runs the callback once for each whole Duration elapsed since StartTime, then requeues
		/// the event with the leftover fraction; a callback that stops the event ends the catch-up
		/// loop and prevents requeuing.
		/// </summary>
		private void CallRepeatingEvent(TimedEvent action)
		{
			// NOTE: This code will call back the amount of times it "should"
			//    have during time loss.  If your callback needs 30 seconds to run, 
			//    but the timer only has 10 seconds more to go, and after 2 minutes
			//    you get context again, the event will eventually be called 
			//    a total of 180/30 = 6 times.  The offset will eventually even out.
			
			float timeSinceStart = GameTime - action.StartTime;
			
			// Case: simple call back
			if(timeSinceStart < action.Duration)
			{
				// Less than one period since StartTime: requeue with the same StartTime and run no
				// callback.
				RestartTimedEvent(action, -timeSinceStart);
				return;
			}
			
			// Case: TimeLoss + complex call back
			while(timeSinceStart >= action.Duration)
			{
				if(action.Callback != null)
				{
					// Set only for the callback's duration, so RestartTimedEvent on this event
					// from inside it throws.
					currentlyProcessingEventId = action.id;
					action.Callback.Invoke();
					currentlyProcessingEventId = 0;
					
					if(action.Remove)
					{
						// Early out because event MAY have been destroyed
						break;
					}
				}
				
				timeSinceStart -= action.Duration;
			}
			// Do this in case event was stopped
			if(timeSinceStart < 0)
			{
				timeSinceStart = 0;
			}
			
			// Don't repeat if we've been stopped
			if(action.Remove)
			{
				return;
			}
			
			// With Duration 30, StartTime 0 and GameTime 75: two callbacks run, 15 is left over,
			// and the restart sets StartTime 60 and EndTime 90, keeping the event on its 30-second
			// grid.
			RestartTimedEvent(action, -timeSinceStart);
		}
		#endregion

		/// <summary>
		/// GameTime follows real time unless forceTime is given; -1 is the no-override sentinel, so
		/// exactly -1 cannot be forced. Timed events are then processed against the new GameTime.
		/// </summary>
		public void UpdateGameTime(float forceTime = -1)
		{
			GameTime = RealTimeSinceStartup;
			if(forceTime != -1)
			{
				GameTime = forceTime;
			}
			
			UpdateTimedEvents();
		}
		
		#endregion

		#region EntityFinishableActions
		public void StartFinishableActionEvent(EntityFinishableAction finishableAction, Action action)
		{
			StartCoroutine(FinishableActionRoutine(finishableAction, action));
		}
		
		/// <summary>
		/// Waits Duration seconds through WaitForSeconds, then runs action only if the finishable
		/// action has not finished meanwhile; with Duration 0 or less nothing is yielded, so the
		/// check runs during the StartCoroutine call.
		/// </summary>
		private IEnumerator FinishableActionRoutine(EntityFinishableAction finishableAction, Action action)
		{
			if(finishableAction.Duration > 0)
			{
				yield return new WaitForSeconds(finishableAction.Duration);
			}
			
			if(!finishableAction.isFinished && action != null)
			{
				action.Invoke();
			}
		}
		#endregion


		/// <summary>
		/// Returns -1 when no events are queued; otherwise the time until the earliest entry, which
		/// is negative when overdue and may belong to a stopped or stale entry.
		/// </summary>
		public float TimeToNextEvent
		{
			get
			{
				if(timedEvents.Count <= 0)
				{
					return -1;
				}
				else 
				{
					return timedEvents.Peek().Key - GameTime;
				}
			}
		}

		/// <summary>
		/// Splits dt into 1/30-second slices plus a shorter remainder: dt 0.05 gives one slice of
		/// about 0.0333 and then one of about 0.0167. A zero or negative dt raises nothing.
		/// </summary>
		private void UpdatePhysicsTime(float dt)
		{
			float simTime = dt;
			
			while(simTime > 0)
			{
				float deltaTime = 1f / 30f;
				
				if(simTime < 1f / 30f)
				{
					deltaTime = simTime;
				}

				simTime -= deltaTime;

				if(PhysicsUpdate != null)
					PhysicsUpdate(deltaTime);
			}
		}

		/// <summary>
		/// Physics slices run first, then FrameUpdate, then GameTime and timed events, so frame
		/// listeners still see the previous frame's GameTime.
		/// </summary>
		public void UpdateFrame(float dt)
		{
			UpdatePhysicsTime(dt);

			if(FrameUpdate != null)
				FrameUpdate(dt);

			UpdateGameTime();
		}
	}

}
