/*
 * Checks reachability by sending a primary request to a target URL and a parallel secondary
 * request to a fixed URL, then completes or fails the startup task. Start clears the flags and
 * calls ValidateNetworkConnection, which arms a timeout and fires both requests. OnRequestDone and
 * OnTimeout retry or settle the primary check, and OnSecondaryRequestDone settles the secondary
 * one. Both paths end in LogAndShowErrorsIfComplete, which reports a failure only after both
 * checks are finished.
 */
using Princess.Game.Events;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Utils;
using Princess.Game.UX;
using Princess.Utils;
using Princess.Utils.Dispatcher;
using Princess.Utils.Diagnostics;
using Princess.Utils.Startup;

namespace Princess.Utils.Startup.Tasks
{

	/// <summary>
	/// Validate the network connection.
	/// </summary>
	public class ValidateNetworkConnectionTask : StartupTask
	{
		/// <summary>
		/// Chooses what counts as a good primary response: a non-null result with no error, or an
		/// error whose lowercased text contains "unauthorized".
		/// </summary>
		public enum ExpectedResult
		{
			CONNECTION_SUCCESS,
			CONNECTION_UNAUTHORIZED
		};

		public const bool doSecondaryConnectionTest = true;
		public const string secondaryTargetUrl = "http://www.google.com";
		/// <summary>
		/// Set true only when the secondary request returns a result with no error while
		/// CONNECTION_SUCCESS is expected; it only adds a log line when the primary check fails.
		/// </summary>
		public bool DidSecondaryVerificationSucceed
		{
			get;
			private set;
		}

		public const float TimeoutDuration = 10.0f; // 10 seconds
		/// <summary>
		/// Compared against failureRetryCount, so timeouts and bad responses share one counter.
		/// From zero, with no bad responses in between, timeouts at about 10 and 20 seconds restart
		/// the request, and the third, near 30 seconds, fails the check.
		/// </summary>
		public const int TIMEOUT_RETRIES = 2;

		private WebRequest webRequest;
		private string targetUrl;
		private ExpectedResult expectedResult;

		private float validationStartTime;
		/// <summary>
		/// Shared by response retries (limit 5) and timeout retries (limit TIMEOUT_RETRIES), and
		/// reported in the error message.
		/// </summary>
		private int failureRetryCount;
		private int timeoutRetryCount;
		/// <summary>
		/// Handle of the current timeout, kept so it can be stopped when the primary check settles.
		/// </summary>
		private TimedEvent timeoutEvent;
		/// <summary>
		/// Once set, late primary responses are dropped, because the timeout path has already
		/// reported the failure.
		/// </summary>
		private bool didTimeOut;
		private string validationErrorMessage;

		/// <summary>
		/// Both completion flags must be true before LogAndShowErrorsIfComplete acts;
		/// didVerificationFail then decides whether it reports anything.
		/// </summary>
		private bool isVerificationComplete;
		private bool isSecondaryVerificationComplete;
		private bool didVerificationFail;
		private float secondaryVerificationElapsedtime;

		/// <param name="targetUrl">
		/// The url to request.  The url response determines success or failure.
		/// </param>
		/// <param name="expectedResult">
		/// The expected result which may be success or unauthorized.
		/// Unauthorized is used when the service is intended for 2-legged authentication that is not initially available.
		/// </param>
		public ValidateNetworkConnectionTask(string targetUrl = "", ExpectedResult expectedResult = ExpectedResult.CONNECTION_SUCCESS) : base()
		{
			this.targetUrl = targetUrl;
			this.expectedResult = expectedResult;
		}

		protected override int NumberOfRetries
		{
			get
			{
				return 3;
			}
		}

		protected override string ErrorMessageUid
		{
			get
			{
				return "su_str_error_no_internet_message";
			}
		}
		
		/// <summary>
		/// Matches the key passed to NetworkConnectionSucceeded when the check succeeds.
		/// </summary>
		protected override string BiRetryType
		{
			get
			{
				return "no_connection";
			}
		}

		public override void Start()
		{
			this.Description = "Starting network connection validation";
			// ResetValues runs first so counters and flags from an earlier run on this instance
			// don't carry over.
			this.ResetValues();
			this.ValidateNetworkConnection();
		}

		public void ValidateNetworkConnection()
		{
			// With no target URL, the server API must be a ServerAPIGame. If it isn't, both checks
			// are marked finished so the failure is reported at once, without waiting on requests
			// that were never sent.
			if (string.IsNullOrEmpty(this.targetUrl))
			{
				ServerAPIGame server = Service.Get<IServerAPI>() as ServerAPIGame;
				if (server == null)
				{
					Log.Error("ServerAPI was not found.");
					this.isVerificationComplete = true;
					this.isSecondaryVerificationComplete = true;
					this.NoValidNetworkConnection("ServerAPI was not found.");
					return;
				}

				// The primary target falls back to the secondary URL, so both requests go to the
				// same address.
				this.targetUrl = ValidateNetworkConnectionTask.secondaryTargetUrl;
			}

			Log.Info("Validating connection to: " + this.targetUrl);
			// Elapsed times in the logs and in the error message are measured from this start
			// time.
			this.validationStartTime = Service.Get<GameEvents>().RealTimeSinceStartup;
			this.timeoutRetryCount = 0;
			this.StartValidationWebRequest();

			this.DidSecondaryVerificationSucceed = false;
			this.isSecondaryVerificationComplete = false;
			Log.Info("Validating secondary connection to: " + ValidateNetworkConnectionTask.secondaryTargetUrl);
			this.SendValidationRequest(ValidateNetworkConnectionTask.secondaryTargetUrl, this.OnSecondaryRequestDone);
		}

		/// <summary>
		/// Arms a new timeout before sending, so the first attempt and each attempt restarted after
		/// a timeout get their own TimeoutDuration window. The new handle replaces the previous
		/// one.
		/// </summary>
		private void StartValidationWebRequest()
		{
			this.timeoutEvent = Service.Get<GameEvents>().StartTimedEvent(ValidateNetworkConnectionTask.TimeoutDuration, this.OnTimeout);

			if (this.webRequest != null)
			{
				this.webRequest.ResetForRetry();
			}

			this.webRequest = this.SendValidationRequest(this.targetUrl, this.OnRequestDone);
		}

		private void OnTimeout()
		{
			Log.Warning("Validate Network Timout.  Elapsed time = " + (Service.Get<GameEvents>().RealTimeSinceStartup - this.validationStartTime) + "  Retry count = " + this.timeoutRetryCount);

			// Marking the secondary check finished stops a reply that hasn't arrived from holding
			// up the failure report, and any later secondary reply is ignored.
			this.isSecondaryVerificationComplete = true;

			if (this.failureRetryCount < ValidateNetworkConnectionTask.TIMEOUT_RETRIES)
			{
				this.failureRetryCount++;
				this.StartValidationWebRequest();
			}
			else
			{
				this.didTimeOut = true;
				this.isVerificationComplete = true;
				this.NoValidNetworkConnection("Timeout attempting to reach server.");
			}
		}

		private WebRequest SendValidationRequest(string url, RequestDispatcher.RequestCallback completionCallback)
		{
			WebRequest request = new WebRequest(url, completionCallback);
			request.OnRequestDone += completionCallback;
			request.Start();
			return request;
		}

		private void OnRequestDone(RequestDispatcher.IRequest request)
		{
			// If the request timed out then it was already handled in OnTimeout
			if (this.didTimeOut)
			{
				return;
			}

			float elapsedTime = Service.Get<GameEvents>().RealTimeSinceStartup - this.validationStartTime;

			// On success the timeout is stopped so it can't fire after completion, and the retry
			// handler is told the connection worked. The task then completes without waiting for
			// the secondary request.
			if (this.expectedResult == ExpectedResult.CONNECTION_SUCCESS && request.Error == null && request.Result != null)
			{
				GameEvents gameEvents = Service.Get<GameEvents>();
				if (gameEvents != null)
				{
					gameEvents.StopTimedEvent(this.timeoutEvent);
				}

				NetworkConnectionRetryHandler handler = Service.Get<NetworkConnectionRetryHandler>();
				if (handler != null)
				{
					handler.NetworkConnectionSucceeded("no_connection");
				}

				this.isVerificationComplete = true;
				Log.Info("Validated connection to [" + this.targetUrl + "] returned appropriate result with elapsed time of: " + elapsedTime);
				this.Complete();
			}
			else if (this.expectedResult == ExpectedResult.CONNECTION_UNAUTHORIZED && request.Error != null && request.Error.ToLower().Contains("unauthorized"))
			{
				GameEvents gameEvents = Service.Get<GameEvents>();
				if (gameEvents != null)
				{
					gameEvents.StopTimedEvent(this.timeoutEvent);
				}

				NetworkConnectionRetryHandler handler = Service.Get<NetworkConnectionRetryHandler>();
				if (handler != null)
				{
					handler.NetworkConnectionSucceeded("no_connection");
				}

				this.isVerificationComplete = true;
				Log.Info("Validated connection to [" + this.targetUrl + "] returned appropriate 'unauthorized' response code with elapsed time of: " + elapsedTime);
				this.Complete();
			}
			else
			{
				// Other responses are retried without arming a new timeout, so the running timeout
				// can still end the check. From zero, the sixth bad response fails it.
				if (this.failureRetryCount < 5)
				{
					this.failureRetryCount++;
					Log.Info("Validating connection retry [" + this.failureRetryCount + "] to: " + this.targetUrl + " with elapsed time of: " + elapsedTime);
					this.SendValidationRequest(this.targetUrl, this.OnRequestDone);
				}
				else
				{
					this.isVerificationComplete = true;
					Service.Get<GameEvents>().StopTimedEvent(this.timeoutEvent);
					// The last response's error text becomes the failure message.
					this.NoValidNetworkConnection(request.Error);
				}
			}
		}
		
		/// <summary>
		/// Builds the error message with the target URL, retry count and elapsed time, then defers
		/// to LogAndShowErrorsIfComplete, which reports only once the secondary check is also
		/// finished. Derived classes may override this method.
		/// </summary>
		protected virtual void NoValidNetworkConnection(string message)
		{
			float elapsedTime = Service.Get<GameEvents>().RealTimeSinceStartup - this.validationStartTime;
			this.validationErrorMessage = "Network validation task failed.  Error message: [" + message + "]";
			this.validationErrorMessage += " - Target URL: [" + this.targetUrl + "]";
			this.validationErrorMessage += " - Retry count: [" + this.failureRetryCount + "]";
			this.validationErrorMessage += " - Elapsed time: [" + elapsedTime + "]";
			this.didVerificationFail = true;

			this.LogAndShowErrorsIfComplete();
		}

		private void OnSecondaryRequestDone(RequestDispatcher.IRequest request)
		{
			// If the secondary verification has already been marked complete then ignore this response
			if (this.isSecondaryVerificationComplete)
			{
				return;
			}

			this.isSecondaryVerificationComplete = true;
			// Uses the same start time as the primary check.
			this.secondaryVerificationElapsedtime = Service.Get<GameEvents>().RealTimeSinceStartup - this.validationStartTime;

			// When CONNECTION_UNAUTHORIZED is expected, the secondary result never counts as
			// success.
			if (this.expectedResult == ExpectedResult.CONNECTION_SUCCESS && request.Error == null && request.Result != null)
			{
				Log.Info("Secondary validation to [" + ValidateNetworkConnectionTask.secondaryTargetUrl + "] succeeded in [" + this.secondaryVerificationElapsedtime + "] seconds.");
				this.DidSecondaryVerificationSucceed = true;
			}

			this.LogAndShowErrorsIfComplete();
		}

		/// <summary>
		/// Called after either check settles; whichever of the two finishes second triggers the
		/// report.
		/// </summary>
		private void LogAndShowErrorsIfComplete()
		{
			// If we're not finished with both http requests the just return
			if (!this.isVerificationComplete || !this.isSecondaryVerificationComplete)
			{
				return;
			}

			// If the primary verification didn't fail then we're done.  We don't want to bother with secondary errors at this point
			if (!this.didVerificationFail)
			{
				return;
			}

			// If we're here it's because the primary verification failed.  We need to log info about the secondary verification and then show an error screen to the user
			if (this.didVerificationFail && this.DidSecondaryVerificationSucceed)
			{
				Log.Error("Secondary validation to [" + ValidateNetworkConnectionTask.secondaryTargetUrl + "] succeeded in [" + this.secondaryVerificationElapsedtime + "] seconds but primary failed!   Primary error message was: \n" + this.validationErrorMessage);
			}

			this.FailedNetwork(99999, this.validationErrorMessage, 99999u);
		}

		/// <summary>
		/// DidSecondaryVerificationSucceed isn't cleared here; ValidateNetworkConnection clears it
		/// just before sending the secondary request.
		/// </summary>
		private void ResetValues()
		{
			this.failureRetryCount = 0;
			this.timeoutRetryCount = 0;
			this.didTimeOut = false;

			this.isVerificationComplete = false;
			this.isSecondaryVerificationComplete = false;
			this.didVerificationFail = false;
		}
	}

}
