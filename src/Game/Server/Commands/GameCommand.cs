using Princess.Game.Events;
using Princess.Game.Player;
using Princess.Game.Server.Veltanor;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Game.Config;
using Princess.Game.BILogging;
using Princess.Game.UX.Screens;
using Princess.Utils;
using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Commands
{
	/// <summary>
	/// Base for all game commands: a successful response marks save data dirty, and failures are
	/// reported to analytics at most once a minute per action.
	/// </summary>
	public abstract class GameCommand<TRequest, TResponse> : AbstractCommand<TRequest, TResponse> where TRequest : AbstractRequest where TResponse : CommandResponse
	{
		/// <summary>
		/// Measured in game time seconds from GameEvents, not wall clock.
		/// </summary>
		private const float MIN_SECONDS_BETWEEN_BI_EVENTS = 60f;
		private const uint OK_STATUS = 0;
		/// <summary>
		/// Static per closed generic type, so each request/response pairing keeps its own map,
		/// keyed by action.
		/// </summary>
		private static Dictionary<string, float> lastBiErrorTime;
		
		public GameCommand(string action, TRequest request, TResponse response) : base(action, request, response)
		{
			// Registered in the base constructor, so it is added before any callback a subclass
			// adds.
			AddCompleteCallback ((TResponse commandResponse) => 
			                     {
				if(commandResponse.Status == OK_STATUS)
				{
					SaveDataManager saveDataManager = Service.Get<SaveDataManager>();
					if (saveDataManager != null)
					{
						saveDataManager.MarkSaveDataAsDirty(aUploadToServer:false);
					}
				}
			});

		}

		#region AbstractCommand Overrides
		public override void OnSuccess()
		{}

		public override OnCompleteAction OnFailure(uint status)
		{
				SendBIEvent((int)status);
			// Any failure not handled by a subclass makes the client treat its state as out of
			// sync with the server.
			return OnCompleteAction.Desync;
		}

		private void SendBIEvent(int status)
		{
			// Returns when either service is missing, since the lines below use both.
			if (Service.Get<BI>() == null || Service.Get<GameEvents>() == null)
			{
				return;
			}

			if(GameCommand<TRequest, TResponse>.lastBiErrorTime == null)
			{
				GameCommand<TRequest, TResponse>.lastBiErrorTime = new Dictionary<string, float>();
			}

			float gameTime = Service.Get<GameEvents>().GameTime;

			// The first error for an action is always sent and starts its one-minute window.
			if(!GameCommand<TRequest, TResponse>.lastBiErrorTime.ContainsKey(this.Action))	//This is the first time we're recording a BI error for this command.
			{
				GameCommand<TRequest, TResponse>.lastBiErrorTime.Add(this.Action, gameTime);
			}
			else
			{
				float previousErrorTime = GameCommand<TRequest, TResponse>.lastBiErrorTime[this.Action];
				float deltaTime = gameTime - previousErrorTime;

				if(deltaTime < MIN_SECONDS_BETWEEN_BI_EVENTS)	//We've already sent a BI event for this command recently.
				{
					return;		//don't re-send this event.
				}

				GameCommand<TRequest, TResponse>.lastBiErrorTime[this.Action] = gameTime;		//Enough time has passed. Reset the timer so that we send the BI event again later.
			}

			
			Service.Get<BI>().SendServerError(this.Action, status);
		}

		public override CommandResponse SimulateResponse()
		{
			// this is used for commands which don't require local speculation,
			  // such as waiting for a response before updating the dataset,
				// so let's set the response as OK
			Response.Status = OK_STATUS;
			return Response;
		}
		
		public override void DeferredSimulateResponse(Action<CommandResponse> callback)
		{
			if (callback != null)
			{
				callback(SimulateResponse());
			}
		}

		#endregion

	}
	
	
}
