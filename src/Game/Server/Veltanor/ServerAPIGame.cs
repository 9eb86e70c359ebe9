using System;
using System.Collections;
using System.Collections.Generic;

using Boomlagoon.JSON;
using UnityEngine;
using Princess.Game.Player;
using Princess.Game.Server.Utils;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Events;
using Princess.Game.Server.Commands;
using Princess.Game.Player.Module;
using Princess.Game.Server.Commands.Player;
using Princess.Game.World;
using Princess.Plugin.MoPub;

namespace Princess.Game.Server.Veltanor
{
    public class ServerAPIGame : ServerAPI, Princess.Utils.IDebugGUI
    {
        private const bool PICKUP_MESSAGES = true;

        private const float QUEUE_DISPATCH_DELAY = 0.1f;
        private const float QUEUE_DISPATCH_QUICK_DELAY = 0.5f;
        
        private static string scalarXp = "scalars" + ScalarSeparators[0] + "xp";

        public string SERVER_BASE_URL;
        private ulong serverTime;
        Dispatcher dispatcher;
        ulong lastDispatchTime;
        bool sessionStarted = false;
        Queue queue;
        bool keepAliveQueued;
		static readonly string dispatchUrl = "{0}/batch/json";

        public ServerAPIGame(string serverUrl)
        {
			CreateDispatcher(serverUrl);
            sessionStarted = false;
            serverTime = 0;
            RequestId.Reset();

            queue = new Queue();
            KeepAliveWaitTime = 180;
            AddMetrics();
        }

        private bool showKeepAlive = true;

        #region IDebugGUI implementation

#if DEBUG || OTW_SIDEKICK
        string Princess.Utils.IDebugGUI.DisplayName
        {
            get
            {
                return "Server";
            }
        }

        void Princess.Utils.IDebugGUI.DrawGUI()
        {
            GUILayout.Space(10);
            GUILayout.BeginVertical();
            Princess.Utils.GUI.DebugGUI.Field("State", State.ToString());
            Princess.Utils.GUI.DebugGUI.Field("Last Login Time", LastLoginTime.ToString());
            Princess.Utils.GUI.DebugGUI.Field("Url", ServerURLMessage);
            Princess.Utils.GUI.DebugGUI.Field("Protocol", protocolVersion.ToString());
            Princess.Utils.GUI.DebugGUI.Field("Queue size", queue.Count.ToString());
            Princess.Utils.GUI.DebugGUI.ToggleField("Queue Ready", queue.MarkedAsReady);
            Princess.Utils.GUI.DebugGUI.Field("Server Time", ServerTime.ToString());
            if (Princess.Utils.GUI.DebugGUI.Section("KeepAlive", ref showKeepAlive))
            {
                Princess.Utils.GUI.DebugGUI.Field("Keep Alive Wait", KeepAliveWaitTime);
                Princess.Utils.GUI.DebugGUI.ToggleField("Keep Alive Queueed", keepAliveQueued);
                Princess.Utils.GUI.DebugGUI.Field("Next Keep Alive(s)", KeepAliveWaitTime - (int)(serverTime - lastDispatchTime));
            }
            Princess.Utils.GUI.DebugGUI.Field("PlayerId", PlayerId);
            GUILayout.EndVertical();
        }
#endif

        #endregion

        public bool AllowCommandSimulation { get; set; }

        private void AddMetrics()
        {
        }

		#region IServerAPI implementation

		public override event AuthenticationFinishedHandler FinishedAuthentication;
		
		public void CreateDispatcher(string serverUrl)
		{
			SERVER_BASE_URL = serverUrl;
			dispatcher = new Dispatcher(string.Format(dispatchUrl, SERVER_BASE_URL), true, this);
		}

		public override Dispatcher Dispatcher
		{
			get
			{
				return dispatcher;
			}
		}

		public override string AuthToken
		{
			get
			{
				return dispatcher.AuthKey;
			}
			set
			{
				dispatcher.AuthKey = value;
			}
		}

		public override ulong LastLoginTime
		{
			get
			{
				return dispatcher.LastLoginTime;
			}
			set
			{
				dispatcher.LastLoginTime = value;
			}
		}

		public override void StartSession()
		{
			Service.Get<GameEvents>().StartTimedEvent(1.0f, true, UpdateServerTime);
			sessionStarted = true;
			
			// start queue and keep alive
			Service.Get<GameEvents>().StartTimedEvent(QUEUE_DISPATCH_DELAY, true, TryDispatchQueue);
		}

		private void TryEnqueueKeepAlive()
		{
            if (keepAliveQueued) { return; }

            if (serverTime - lastDispatchTime < (ulong)KeepAliveWaitTime) { return; }

            keepAliveQueued = true;
			Enqueue(new PlayerKeepAliveCommand(PlayerId, KeepAliveResponse));
        }

		private void KeepAliveResponse(PlayerKeepAliveResponse response)
		{
			keepAliveQueued = false;

			bool success = response.Status == 0;
			if (!success)
			{
				Log.Error("Server API - keepAlive failure result:{0}", response.Status);
			}
		}

		private void TryDispatchQueue()
		{
			TryEnqueueKeepAlive();
			
			bool isReady = queue.IsReady(serverTime);
			if (isReady && dispatcher.IsFree())
			{
				Batch batch = queue.ToBatch();
				queue.Reset();
				Dispatcher.Exec(batch);
				lastDispatchTime = serverTime;
			}
			else if(isReady)
			{
				Service.Get<GameEvents>().StartTimedEvent(QUEUE_DISPATCH_QUICK_DELAY, TryDispatchQueue);
			}
		}
		
		private void UpdateServerTime()
		{
			serverTime++;
		}

		public override void Async(ICommand command)
		{
			DoCommand(command, RunCommandType.Async);
		}
		
		public override void Enqueue(ICommand command)
		{
			DoCommand(command, RunCommandType.Queue);
		}

		private void Queue(ICommand command)
		{
			command.SetTime(serverTime);
			queue.Add(command,serverTime);
			queue.MarkedAsReady = true;
		}

		public override void Sync(ICommand command)
		{
			DoCommand(command, RunCommandType.Sync);
		}
		
		public void Sync()
		{
			queue.MarkedAsReady = true;
			TryDispatchQueue();
		}
		
		private void DoCommand(ICommand command, RunCommandType runType)
		{
			// actually queue it up now.
			if(AllowCommandSimulation && command.SimulationType != CommandSimulationType.No)
				runType = RunCommandType.Simulate;
			
			switch(runType)
			{
				case RunCommandType.Async:
				{
					command.SetTime(serverTime);
					Batch batch = new Batch();
					batch.Sync = false;
					batch.Commands.Add(command);
					Dispatcher.Exec(batch);
				}
				break;
				case RunCommandType.Queue:
				{
					this.Queue(command);
				}
				break;
				case RunCommandType.Sync:
				{
					this.Queue(command);
					Sync();
				}
				break;
				case RunCommandType.Simulate:
				{
					// Key off the Simulation Type
					CommandSimulationType type = command.SimulationType;
					
					switch(type) 
					{
						case CommandSimulationType.Normal:
						{
							CommandResponse resp = command.SimulateResponse();
							Service.Get<GameEvents>().RunNextFrame(
							delegate 
							{
								SimulateCall(command, resp);
							});
							break;
						}	
						default:
						{
							//This case is 'No', and 'Deferred', which fire deferred method elswhere
							break;
						}
					}				
				}break;
				default: break;
				
			}
		}
		
		static void UpdateGlobalScalarChanges(Delta deltas)
		{
		}
		
		protected void SimulateCall(ICommand command, CommandResponse response)
		{
			command.Response = response;
			UpdateGlobalScalarChanges(response.Messages.Delta);
			
			// Messages can cause side effects.
			HandleMessages(response.Messages);
			
			// Invoke the completion callback.
			OnCompleteAction action = command.OnComplete(response.Status == ServerStatusCode.SUCCESS);
			if(action == OnCompleteAction.Desync)
			{
				// The command failed to process correctly. At this point desync the game.
				HandleDesync(DesyncType.CriticalCommandFail,response.Status);
			}
		}

		public override ulong ServerTime
		{
			get
			{
				return serverTime;
			}
			set
			{
				if (sessionStarted)
				{
					return;
				}
				else
				{
					serverTime = value;
					lastDispatchTime = value;
				}
			}
		}

		public override void StartLoginProcess()
		{
			State = ServerAPIState.AUTHENTICATING;
			pendingAppData = new ANDIHelper.ANDIAppData();
			bool data = ANDIHelper.GetAppData(pendingAppData);
			
			if(data && !pendingAppData.NeedToSendPlayerIdRegistration)
				GetAuthToken(pendingAppData);
			else
				RegisterPlayer(pendingAppData);
		}
		
		
		private ANDIHelper.ANDIAppData pendingAppData;
		
		private void GetAuthToken(ANDIHelper.ANDIAppData data)
		{
			string authToken = CryptographyUtils.GenerateRequestToken(data.PlayerId, data.Secret);
			this.PlayerId = data.PlayerId;
			var request = new GetAuthTokenCommand(new GetAuthTokenRequest
                                                      {
                                                        PlayerId = data.PlayerId,
                                                        RequestToken = authToken

                                                        
			});


			request.AddCompleteCallback(OnGetAuthTokenComplete);
            Async(request);
		}

		// What do we want to care about at this point?
		// 	(relates to both the auth token request, and the login request).
		private void CompleteGetAuthTask()
		{
			CallLoginCommand();
		}

        public static string GetLocale()
        {
            AndroidJavaClass javaCls = new AndroidJavaClass("com.cytera.princess.PrincessApplication");
            return javaCls.CallStatic<string>("getRegion");
        }

		void CallLoginCommand()
		{
			
			var login = new LoginRequest();
			
			login.PlayerId = PlayerId;
			login.LocalePreference = "en";
			login.TimeZoneOffset = GetTimezoneOffset();
            login.Locale = GetLocale();

			login.DeviceType = string.Empty;
			login.DeviceJailBroken = false;
			login.DeviceModel = string.Empty;
			login.OS = string.Empty;
			login.OsVersion = string.Empty;
			login.Machine = string.Empty;
			login.DeviceJailBroken = false;
			login.Platform = string.Empty;
			login.SessionId = string.Empty;
			
			LoginCommand cmd = new LoginCommand(login);

            cmd.AddCompleteCallback(OnLoginComplete);
            Sync(cmd);
		}

		public double GetTimezoneOffset()
		{
			TimeZone timeZone = TimeZone.CurrentTimeZone;
			
			// Dates do not matter here since timezone changes accourding to DST
			
			return timeZone.GetUtcOffset(DateTime.Now).TotalHours;
		}

		private void OnLoginComplete(LoginResponse response)
		{
			if(response.Status == 0) // Success
			{
				// start the session (timers and time updates)
				IServerAPI api = Service.Get<IServerAPI>();
				api.LastLoginTime = response.LastLoginTime;
				api.StartSession();

				State = ServerAPIState.ONLINE;

				LoginResult = response;

				Service.Get<SaveDataManager>().InitializeWithLoginBlob(response.ResultJSON);
			}
			else if (response.Status == 1009)    // too old server error
			{
                Log.Warning("ServerAPI - Client version {0} too old!", "1.9.3.231979");
			}
			else
			{
				ServerError("Login failure Player couldn't login.",response.Status);
			}

			CallFinishedAuthentication (response.Status);
		}
		
		private void CallFinishedAuthentication(uint status)
		{
			if (FinishedAuthentication != null)
            {
                FinishedAuthentication(status);
			}
		}
		
		private void PrintScalars(Dictionary<string,object> dictionary)
        {
            foreach(var kv in dictionary)
            {
            }
        }

		#region GetAuthToken Callbacks
		
		private void OnGetAuthTokenComplete(GetAuthTokenResponse response)
		{
			if(response.Status!= 0)
			{
				OnGetAuthTokenFailure(response);
			}
			else
			{
				AuthToken = response.AuthToken;
				CompleteGetAuthTask();
			}
		}

		// Handle error cases
		private void OnGetAuthTokenFailure(GetAuthTokenResponse response)
		{
			// Looks like we have a badly instantiated player
			if(response.Status == 801 || response.Status == 800)
			{
                Log.Warning("Locally stored authentication is invalid");
                RegisterPlayer(pendingAppData);
			}
			else
			{
				CallFinishedAuthentication(response.Status);
			}
		}
		
		#endregion
		
		#region Register player callbacks
		private void RegisterPlayer(ANDIHelper.ANDIAppData data)
		{
			data.NeedToSendPlayerIdRegistration = false;
			ANDIHelper.SetAppData(data);
			
			string token = CryptographyUtils.GenerateRequestToken(data.PlayerId,data.Secret);
			var request = new RegisterPlayerCommand(data.PlayerId,data.Secret,token,OnRegisterPlayerComplete);
			
			Async(request);
		}
		
		private void OnRegisterPlayerComplete(RegisterPlayerResponse response)
		{
			if(response.Status != 0)
			{
				CallFinishedAuthentication(response.Status);

				pendingAppData = null;
				return;
			}
			else
			{
				AuthToken = response.AuthToken;
				PlayerId = pendingAppData.PlayerId;
				pendingAppData.NeedToReceivePlayerIdRegistration = false;
				
				ANDIHelper.SetAppData(pendingAppData);
				
				// Free the local memory
				pendingAppData = null;
				CompleteGetAuthTask();
				ReportMoPubConversionTracking();
			}
		}
		
		private void ReportMoPubConversionTracking()
		{
			AdManager ad = Service.Get<AdManager>();
			if (ad != null)
			{
				ad.ReportConversionTracking();
			}
		}
		
		#endregion
		public override string ServerURLMessage
		{
			get
			{
				if(string.IsNullOrEmpty(SERVER_BASE_URL))
					return "no_server";
				else if(State.Equals(ServerAPIState.ONLINE))
					return SERVER_BASE_URL;
				else
					return "offline";
			}
		}

		public override string Version
		{
			get
			{
				return string.Format(
					"[s:{0}, v:{1}, p:{2}]",
					State,
					"s",
					protocolVersion);
			}
		}
        #endregion

    }
}
