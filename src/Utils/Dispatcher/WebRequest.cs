/*
 * Wraps a Unity WWW download as a polled dispatcher request and exposes its text, bytes, asset
 * bundle, progress and error. Outside production and stage it adds testing hooks: completion is
 * held back by a configured delay, an injected error overrides the real one, and disposal after
 * stopping is put off by the same delay. The WWW is created in Start and disposed by Stop and
 * ResetForRetry, so with no WWW the accessors fall back to null, empty or zero.
 */
using System;
using Princess.Game.Events;
using Princess.Game.Config;
using Princess.Utils.Diagnostics;

namespace Princess.Utils.Dispatcher
{
	public class WebRequest : PollingRequest
	{
		// Member Vars
		protected UnityEngine.WWW Download = null; 
		public string Url = null;

		public WebRequest(string url, RequestDispatcher.RequestCallback handler)
		{
			this.Url = url;
			// The caller's handler is added to OnRequestComplete and does not replace other
			// handlers.
			this.OnRequestComplete += handler;
		}

        public virtual UnityEngine.AssetBundle DownloadBundle { get { return this.Download != null ? this.Download.assetBundle : null; } }

		public byte[] Bytes { get { return this.Download != null ? this.Download.bytes : null; } }

		public virtual Boomlagoon.JSON.JSONObject ResultJson
		{
			get
			{
				// Parsed JSON that holds an error key is logged but still returned; null is
				// returned only on a non-string result or a parse failure.
				string resultString = Result as string;
				if (resultString == null)
				{
					Log.Error("Failed to get valid result from: {0}", this.Url);
					return null;
				}

				try
				{
					Boomlagoon.JSON.JSONObject j = Boomlagoon.JSON.JSONObject.Parse(resultString);
					if (j == null)
					{
						Log.Error("Failed to load valid json object: {0}: {1}", this.Name, resultString);
					}
					else if (j.ContainsKey("error"))
					{
						Log.Error("Unable to parse json object: {0}: {1}", this.Name, j["error"].Str);
					}
					return j;
				}
				catch (Boomlagoon.JSON.ParseException)
				{
					Log.Error("Failed to parse json from: {0}", this.Url);
					return null;
				}
			}
		}

		// IRequest Implementation
		public override string Name { get { return this.Url; } }

		float isDoneCountdown = 0;
		public override bool IsDone
		{
			get
			{
				// A WWW error also counts as done, so failed requests reach the dispatcher too.
				bool isDone = Download != null && (Download.isDone || !string.IsNullOrEmpty(Download.error));
				if(GameConfig.IsDevEnvironment == false) return isDone;
				if(isDone == false)
				{
					// While the download runs, the countdown is held at the full delay; once it is
					// done, each read lowers it by the frame time. With a delay of 2 and frames of
					// 0.5, the fourth read after completion returns true. The field starts at 0,
					// so a download that is already done on the first read reports done at once.
					isDoneCountdown = Cheats.BundleCompletionDelay;
					return false;
				}
				else
				{
					if(isDoneCountdown >= 0)
					{
						isDoneCountdown -= Service.Get<GameEvents>().DeltaTime;
					}
					return isDoneCountdown <= 0;
				}
			}
		}

		private string injectedError = string.Empty;
		public void InjectError(string errorString)
		{
			if(Game.Config.GameConfig.IsProductionEnvironment || Game.Config.GameConfig.IsStageEnvironment)
			{
				return;
			}
			
			this.injectedError = errorString;
			this.Stop();
		}

		public override string Error
        {
            get 
			{
				if((GameConfig.IsProductionEnvironment ||GameConfig.IsStageEnvironment) == false &&
				   string.IsNullOrEmpty(this.injectedError) == false)
				{
					return this.injectedError;
				}
					
				return this.Download != null ? this.Download.error : string.Empty; 
			}
        }

		public override object Result { get { return this.Download != null ? this.Download.text : string.Empty; } }

		// % complete
		public override float Progress { get { return this.Download != null ? this.Download.progress : 0; } }
		
		// Handlers
		public override void Start()
		{
			base.Start ();
			this.Download = new UnityEngine.WWW(this.Url);
			this.Download.threadPriority = UnityEngine.ThreadPriority.Low;
		}

		public override void Stop()
		{
			base.Stop ();
			if(GameConfig.IsProductionEnvironment == false &&
			   GameConfig.IsStageEnvironment == false )
			{
				// Outside production and stage, disposal waits for the completion delay, so the
				// WWW's data stays readable for that time after stopping.
				Service.Get<GameEvents>().StartTimedEvent(Cheats.BundleCompletionDelay, delegate
				{
					if(Download != null)
					{
						Download.Dispose();
						Download = null;
					}
				});
			}
			else
			{
				if(Download != null)
				{
					Download.Dispose();
					Download = null;
				}
			}
		}

		public override void ResetForRetry()
		{
			if(Download != null)
			{
				Download.Dispose();
				Download = null;
			}
		}
	}
}
