using System;
using Princess.Game.UX.Screens;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Utils;

namespace Princess.Utils.Startup
{
	/// <summary>
	/// Task that's part of a startup sequencer
	/// </summary>
	public class StartupTask
	{
		/// <summary>
		/// Network actions, which network-based failures are
		/// linked to
		/// </summary>
		public enum NetworkFailures
		{
			/// <summary>
			/// Requests an asset manifest
			/// </summary>
			ManifestFetch = 9901,

			/// <summary>
			/// Requests a content bundle
			/// </summary>
			GetContent,

			/// <summary>
			/// Not actually used, but related to manifest downloading
			/// </summary>
			ManifestBundle = 9904,

			/// <summary>
			/// Patching Task, which downloads unlocked assets (AsyncPatchTask on android).
			/// These are the patching assets that are streamed by servers usually 
			/// hosted in Akamai. Game does not exactly need these assets to 
			/// progress.
			/// </summary>
			PatchBundles,

			/// <summary>
			/// Loads the startup screen
			/// </summary>
			LoadLoadingScreenBundle,

			LoginResponse = 9908,
		}

		public StartupTask()
		{
		    curDescription = string.Empty;
			StepsComplete = 0;
		}

		/// <summary>
		/// Starts this task. Sets the description field to be displayed on a
		/// loading bar.
		/// </summary>
		public virtual void Start() { }

		/// <summary>
		/// The description for what this startup task is doing to load the game.
		/// The description will appear as text on the loading screen and
		/// update per frame.
		/// </summary>
		public virtual string Description
		{
			get { return curDescription; }
			set 
			{ 
				curDescription = value; 
				Log.Info(curDescription);
			}
		}

		/// <summary>
		/// Marks this task complete. Normally called once the status reported to the sequencer
		/// has a value of Completed
		/// </summary>
		protected void Complete()
		{
			// Progress is forced to full before the controller is notified. The controller reads
			// this task's progress during OnTaskComplete.
			StepsComplete = TotalSteps;
			Startup.OnTaskComplete(this);
		}

		/// <summary>
		/// Marks this task failed.
		/// </summary>
		/// <param name="message">Failure message.</param>
		/// <param name="args">Arguments passed into the message.</param>
		protected void Failed(string message, params object[] args)
		{
			// The message is formatted and logged only when it is non-empty.
			if(!string.IsNullOrEmpty(message))
			{
				message = string.Format(message, args);
				Log.Critical(message);
			}

            // Plain failures are final: there is no retry action, and closing the screen quits the
            // application.
            ErrorScreen screen = new ErrorScreen(ErrorTitleUid, ErrorMessageUid, true, 0, message, null, false, string.Empty);
            screen.OnModalResult += (result, cookie) =>
            {
                UnityEngine.Application.Quit();
            };

            screen.Load();
			// Stops polling so that no further task starts behind the error screen.
			Startup.KillStartup();
		}

		/// <param name="statusCode">Error number from the code base associated with the failure.</param>
		/// <param name="message">Failure message.</param>
		/// <param name="args">Arguments passed into the message.</param>
		/// <summary>
		/// Marks this task failed, and prepares for an automatic
		/// retry upon user response to error message.
		/// </summary>
		protected void FailedNetwork(uint statusCode, string message, params object[] args)
		{
			if(!string.IsNullOrEmpty(message))
			{
				message = string.Format(message, args);
				Log.Warning(message);
			}

			Action retryAction = null;
			// A retry reruns this task's Start from the beginning. With NumberOfRetries 0 there is
			// no retry action, so startup is stopped and the handler quits on close.
			if(NumberOfRetries > 0)
			{
				retryAction = Start;
			}
			else
			{
				Startup.KillStartup();
			}

			NetworkConnectionRetryHandler handler = Service.Get<NetworkConnectionRetryHandler>();
			if(handler != null)
			{
				// NumberOfRetries becomes the handler's retry limit.
				handler.NetworkConnectionFailed(ErrorTitleUid, ErrorMessageUid, true,
					statusCode, retryAction, BiRetryType, message, NumberOfRetries, HideErrorScreenOnRetry);
			}
		}

		/// <summary>
		/// (Optional) number of retry network failures. 
		/// </summary>
		protected virtual int NumberOfRetries { get { return 0; } }

		/// <summary>
		/// (Optional) If true, hides the error screen on a network retry.
		/// </summary>
		protected virtual bool HideErrorScreenOnRetry { get { return false; } }

		/// <summary>
		/// (Optional) Title of the error message screen on failure.
		/// </summary>
		protected virtual string ErrorTitleUid { get { return "su_str_error_generic_title"; } }

		/// <summary>
		/// (Optional) UID of the error message screen on failure
		/// </summary>
		protected virtual string ErrorMessageUid { get { return "su_str_error_load_message"; } }

		/// <summary>
		/// (Optional) type of the error message retry (which action/task failed)
		/// </summary>
		protected virtual string BiRetryType { get { return string.Empty; } }

	    /// <summary>
		/// The total number of "steps" within this task. Used to incrementally
		/// increase progress, so as to allow the percentage to be reported.
		/// Example: If you're loading five terrain files and three textures, and using this
		/// so you can attain two steps as you load each terrain file, and attain one step
		/// per texture, you would have 5 * 2 + 3 * 1 = 13 total steps. Hence, you would return
		/// 13; providing a value of 1 is easiest, but providing a better calibrated value will
		/// help. @see Complete
		/// </summary>
		public virtual int TotalSteps
		{
			get { return 1; }
		}
		
		protected void ShowErrorScreen(string message)
		{
		}
		
		public StartupTaskController Startup { get; set;}

		public int StepsComplete {get; protected set;}

		public float Progress
		{
			get
			{
				// Share of steps done. For example, 3 of 5 steps gives 0.6.
				return (float)((float)StepsComplete/(float)TotalSteps);
			}
		}

		private string curDescription;
	}
}
