using System;
using System.Collections.Generic;
using Princess.Game;
using Princess.Game.BILogging;
using Princess.Game.Events;
using Princess.Utils.Diagnostics;

namespace Princess.Utils.Startup
{
	/// <param name="progress">The progress of the startup as a value of 0 to 1. 
	/// 	If less than zero the value should be ignored.</param>
	/// <param name="description">The description typed within the code of what's currently loading.</param>
	/// <summary>
	/// This callback is executed on each poll while StartupTaskController needs to process a 
	/// a task.
	/// 
	/// @see StartupTaskController
	/// </summary>
	public delegate void StartupTaskProgress(float progress, string description);

	/// <summary>
	/// This callback is executed once all tasks have completed.
	/// 
	/// @see StartupTaskController
	/// </summary>
	public delegate void StartupTaskComplete();

	/// <summary>
	/// StartupTaskController is able to sequence a number of StartupTask tasks, and
	/// indicate progress and when everything is complete.
	/// 
	/// Example:
	/// 
	/// StartupTaskController startup = new StartupTaskController(sp => { loadingBar.value = sp; }, () => { Application.LoadLevel("scene"); }, false);
	/// startup.AddTask(new LoadTerrain());
	/// startup.AddTask(new LoadTextures());
	/// startup.AddTask(new PrepareSky());
	/// 
	/// The above code example (within a MonoBehaviour) would update the 'loadingBar' visual
	/// as it progresses, and Unity would eventually jump to the new level.
	/// </summary>
	public class StartupTaskController
	{
		/// <summary>
		/// Either callback may be null; both are checked before use.
		/// </summary>
		public StartupTaskController(StartupTaskProgress progressCallback, StartupTaskComplete completeCallback, bool enableBiTaskLogging)
		{
			this.progressCallback = progressCallback;
			this.completeCallback = completeCallback;

			tasks = new LinkedList<StartupTask>();
			currentTask = null;
			allStartsMustComplete = false;
			currentTaskCompleted = false;
			biTaskCounter = 0;
			
			this.enableBiTaskLogging = enableBiTaskLogging;
		}

		/// <summary>
		/// Adds a task to this sequencer. The 'Start' method of the task
		/// will be called when any required preceding tasks are completed.
		/// The task can use 'Complete' to indicate it's time to move to the next
		/// task in sequence.
		/// </summary>
		/// <param name="task">
		/// The task to be executed
		/// </param>
		public void AddTask(StartupTask task)
		{
			InsertTask(task, false);
		}

		/// <param name='task'>
		/// The startup task
		/// </param>
		/// <summary>
		/// adds the task first.
		/// </summary>
		public void AddTaskFirst(StartupTask task)
		{
			InsertTask (task, true);
		}

		/// <param name='task'>
		/// The startup task
		/// </param>
		/// <param name='addFirst'>
		/// Inserts the task into the beginning of the startup list.
		/// </param>
		/// <summary>
		/// Inserts the task.
		/// </summary>
		private void InsertTask(StartupTask task, bool addFirst)
		{
			task.Startup = this;

			// The total starts at 1, so it always holds one step more than the tasks add. For
			// example, tasks of 1 and 5 steps give 7, and the last reported progress is 6/7.
			TotalStartupSteps += task.TotalSteps;

			// Polling starts with the first task added; StartPolling ignores repeat calls.
			if(tasks.Count == 0)
			{ StartPolling(); }

			if(task != null)
			{
				if(addFirst) tasks.AddFirst(task);
				else tasks.AddLast(task);
			}
		}

		/// <summary>
		/// Schedule a repeat event to run the startup tasks.
		/// </summary>
		private void StartPolling()
		{
			if(PollingEvent != null)
			{ return; }

			PollingEvent = Service.Get<GameEvents>().StartTimedEvent(GetPollingInterval(), OnViewFrameTime);
		}

		/// <summary>
		/// Kills the startup.
		/// </summary>
		public void KillStartup()
		{
			if(PollingEvent == null)
			{ return; }

			Service.Get<GameEvents>().StopTimedEvent(PollingEvent);
			PollingEvent = null;
		}

		/// <summary>
		/// OnViewFrameTime is called by the polling timed event, so the tasks are processed
		/// within this method. 
		/// </summary>
		public void OnViewFrameTime()
		{
			// If we're not working on a task, start the next task in the queue.
			if(currentTask == null)
			{
				// With nothing running and nothing queued, polling is stopped before the
				// completion callback runs.
				if(tasks.Count == 0)
				{
					KillStartup();
					if(completeCallback != null) 
					{ completeCallback(); }
				}
				else
				{
					// The timed event is restarted on every poll with a fresh interval.
					Service.Get<GameEvents>().RestartTimedEvent(PollingEvent, GetPollingInterval());

					// A task leaves the queue when it starts. AddTaskFirst therefore puts a task
					// next in line, never before the running one.
					currentTask = tasks.First.Value;
					tasks.RemoveFirst();

					this.currentTaskCompleted = false;
					// Start may call Complete right away, which clears currentTask before the
					// lines below run.
					currentTask.Start();

					// After AllStartsMustNowComplete, a task that does not finish inside Start
					// only logs an error; it keeps running.
					if(allStartsMustComplete)
					{
						if(!currentTaskCompleted)
						{ Log.Error("{0} must call Complete() from its Start()", currentTask.GetType().Name); }
					}
				}
			}
			else
			{
				Service.Get<GameEvents>().RestartTimedEvent(PollingEvent, GetPollingInterval());
			}

			// If we still have a current task, we need to forward progress updates
			if(progressCallback != null && currentTask != null)
			{
				progressCallback(Progress, currentTask.Description);
			}
		}
		
		private float GetPollingInterval()
		{
			// Random.value lies in 0..1, so polls come every 0.1 to 0.2 seconds.
			return 0.1f + UnityEngine.Random.value * 0.1f;
		}

		/// <summary>
		/// Gets the progress for the entire set of tasks, where
		/// each StartupTask contributes to the overall progress optionally.
		/// </summary>
		/// <value>The progress, a value of 0 to 1.</value>
		public float Progress
		{
			get 
			{
				// Steps of finished tasks plus the running task's share, over the total. For
				// example, 3 done plus half of a 4-step task, over 10, gives 0.5.
				return (float)(StartupStepsComplete + (currentTask.Progress * currentTask.TotalSteps)) / (float)TotalStartupSteps; 
			}
		}

		/// <summary>
		/// Log server events for when in bootup time period.
		/// </summary>
		private void LogTaskCounter()
		{
			if (enableBiTaskLogging)
			{
				// The completion that empties the queue is logged as 1000. Earlier completions are
				// logged as 0, 10, 20 and so on.
				if (tasks.Count == 0)
				{
					biTaskCounter = 1000;
				}

				BI bi = Princess.Utils.Service.Get<BI>();
				if (bi != null)
				{
					bi.SendLoadGameAction(biTaskCounter);
				}
				biTaskCounter += 10;
			}
		}

		/// <param name="task">Startup Task that has completed initializing.</param>
		/// <summary>
		/// In each Startup Task's Start() method, this should be called on completion
		/// to move to the next startup task.
		/// </summary>
		public void OnTaskComplete(StartupTask task)
		{
			// Completions from any task other than the current one are ignored.
			if(task == currentTask)
			{
				LogTaskCounter();

				currentTaskCompleted = true;
				// Progress is reported before the task's steps are added to the total. Adding them
				// first would count the task twice.
				if(progressCallback != null)
				{ progressCallback(Progress, currentTask.Description); }

				// When the task becomes 'complete', make sure its step count is complete
				StartupStepsComplete += task.TotalSteps;

				task.Startup = null;
				currentTask = null;
			}
		}

		public void AllStartsMustNowComplete()
		{
			allStartsMustComplete = true;
		}

		private StartupTaskProgress progressCallback;
		private StartupTaskComplete completeCallback;
		private LinkedList<StartupTask> tasks;
		private StartupTask currentTask;
		private bool allStartsMustComplete;
		private bool currentTaskCompleted;

		private int StartupStepsComplete;
		private int TotalStartupSteps = 1;
		private int biTaskCounter; 
		private bool enableBiTaskLogging;

		private TimedEvent PollingEvent;
	}

}
