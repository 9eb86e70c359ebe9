using System;
using System.Collections.Generic;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Events 
{
    /// <summary>
    /// Runs actions at given offsets from its start, one timed event at a time, then calls an
    /// optional completion callback.
    /// </summary>
    public class TimedSequence
    {
        #region Inner Classes
        private class TimedAction : IComparable<TimedAction>
        {
            public float time;
            public Action action;

            /// <summary>
            /// Orders actions by time so Start can sort them ascending.
            /// </summary>
            public int CompareTo(TimedAction other)
            {
                return time.CompareTo(other.time);
            }
        }
        #endregion

        #region Fields
        // The list of scheduled timed actions
        private List<TimedAction> actionList;
        // The current time elapsed in the sequence
        private float currentTime;

        // Callback to run when the sequence completes
        private Action completeCallback;

        // For aborting the sequence
        private TimedEvent currentTimedEvent;

        // Has this sequence been started?
        private bool started;
        #endregion

        #region Constructors
        public TimedSequence()
        {
            actionList = new List<TimedAction>();
            started = false;
        }
        #endregion

        #region Public Methods
        public void Start(Action completeCallback = null)
        {
            started = true;
            currentTimedEvent = null;
            currentTime = 0f;
            this.completeCallback = completeCallback;

            // Sort the list of actions
            actionList.Sort();

            StartNextEvent();
        }

        /// <summary>
        /// Abort this sequence, running the final callback if doCallback is true.
        /// </summary>
        /// <param name="doCallback"></param>
        public void Abort(bool doCallback)
        {
            // Only the pending step is stopped; actions already run are not undone.
            if(currentTimedEvent != null)
            {
                // Stop the running event
                Service.Get<GameEvents>().StopTimedEvent(currentTimedEvent);
            }

            actionList.Clear();

            if(doCallback)
            {
                Done();
            }
            completeCallback = null;
        }

        public void AddAction(float time, Action action)
        {
            // Actions can only be added before Start; later ones are ignored with a warning.
            if(started)
            {
                Log.Warning("Cannot add action to a TimedSequence that has already started!");
                return;
        	}

            actionList.Add(new TimedAction{ time = time, action = action});
        }
        #endregion

        #region Private Methods
        // StartNextEvent starts a timed event that calls this action and then StartNextEvent
        // again when done.  This should only be called on start and then from a different
        // created timed event.
        private void StartNextEvent()
        {
            if(actionList.Count == 0)
            {
                // Done with sequence!
                Done();
                return;
            }

            GameEvents events = Service.Get<GameEvents>();
            if(events == null)
            {
                // Without a GameEvents service the sequence stalls and never completes.
                return;
            }
        	
            TimedAction nextAction = actionList[0];
            actionList.RemoveAt(0);

            // Times are absolute from the start, so each step waits only the gap since the
            // previous one; e.g. actions at 1 and 3 wait 1 then 2.
            float offset = nextAction.time - currentTime;
            currentTime += offset;

            currentTimedEvent = Service.Get<GameEvents>().StartTimedEvent(offset, delegate 
				{
	                nextAction.action();
	                // The next step is scheduled from inside this callback, so steps never
	                // overlap.
	                StartNextEvent();
	            });
        }

        private void Done()
        {
            Action callback = completeCallback;
            completeCallback = null;
            if(callback != null)
            {
                callback();
            }
        }
        #endregion
    }
}
