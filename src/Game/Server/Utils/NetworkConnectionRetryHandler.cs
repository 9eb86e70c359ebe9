/*
 * Shows one error screen for a run of network failures and counts retries against it. The first
 * failure creates and loads the screen; later failures that arrive after it has loaded add to the
 * count and report failure to BI. A success resets the count, notifies the screen, releases it and
 * reports success to BI.
 */
using System;
using Princess.Game.BILogging;
using Princess.Game.UX.Screens;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Utils
{
	public class NetworkConnectionRetryHandler
	{
		private ErrorScreen screen = null;
		private int maxRetries = 3;
		private int retries = 0;

		public bool IsRetrying
		{
			get { return screen != null; }
		}

		public void NetworkConnectionFailed(
			string popupTitleUid, string popupMsgUid, bool reloadGameOnClose, uint errorCode, Action retryAction, string biType,
			string debugText = "", int maxRetries = 0, bool hideOnRetry = false)
		{
			if (!IsRetrying)
			{
				// The limit is taken only from the failure that opens the screen; limits passed by
				// later failures are ignored until a success releases it.
				this.maxRetries = maxRetries;

				// Exit on failure if no retry action supplied
				screen = new ErrorScreen(popupTitleUid, popupMsgUid, true, errorCode, debugText, retryAction, hideOnRetry, biType);
				if (retryAction == null)
				{
					screen.OnModalResult += (result, cookie) =>
					{
						UnityEngine.Application.Quit();
					};
				}

				screen.Load();
				return;
			}

			// Not currently supporting queueing up errors; it's assumed that the retry action will
			// ultimately include a retry "somewhere" on success
			if (!screen.IsLoaded)
			{
				// A failure that arrives before the screen finishes loading is dropped, with no
				// count increase and no BI report.
				Log.Warning("NetworkConnectionFailed has not finished loading error screen but another retry error has arrived.");
				return;
			}

			++retries;
			// With maxRetries 3, the third counted failure passes true; with the default of 0, the
			// first counted failure already does.
			screen.RetryFailed(retries >= this.maxRetries);

			Princess.Utils.Service.Get<BI>().SendRetryConnectionAction(biType, "failure");
		}

		public void NetworkConnectionSucceeded(string biType)
		{
			if (!IsRetrying)
			{
				return;
			}

			retries = 0;
			screen.RetrySucceeded();
			screen = null;

			Princess.Utils.Service.Get<BI>().SendRetryConnectionAction(biType, "success");
		}
	}
}
