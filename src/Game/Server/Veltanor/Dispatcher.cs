using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using Boomlagoon.JSON;
using UnityEngine;

using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;
using Princess.Utils.Diagnostics;

namespace Princess.Game.Server.Veltanor
{
	/// <summary>
	/// Sends command batches to the game server and hands each command its response.
	/// </summary>
	/// <remarks>
	/// A batch goes out as one HTTP POST of the batch JSON (auth key, last login time,
	/// pickupMessages and the commands) to the batch URL. The reply is a ServerResponse:
	/// protocolVersion, serverTime, serverTimestamp and "data", one command response per command,
	/// matched to its command by requestId. For each answered command the response is parsed, its
	/// messages go to IServerAPI.HandleMessages, and OnComplete runs with success meaning status 0;
	/// a Desync answer desyncs the session, a Retry answer resends the command. Commands the reply
	/// leaves out are resent. A failed request (no connection, HTTP error, unreadable reply) is
	/// resent after the batch's retry delay until MAX_BATCH_TRIES; then the session is desynced with
	/// a retry action that sends the batch again. Sync batches go out one at a time (IsFree);
	/// async batches are sent at once. The requests run in a coroutine on ICore (or, without one,
	/// on a hidden host object), so they advance with the frames.
	/// </remarks>
	public class Dispatcher
	{
		#region Constants
		// Sends of one batch before the session desyncs (1 + 3 retries: 0.25, 0.5 and 1 s apart).
		private const uint MAX_BATCH_TRIES = 4;

		// Sends of one command before the session desyncs.
		private const uint MAX_COMMAND_TRIES = 3;

		private const string CONTENT_TYPE = "application/json";
		#endregion

		#region Fields
		private readonly string url;
		private readonly bool pickupMessages;
		private readonly IServerAPI serverApi;
		private int syncBatchesInFlight;
		private MonoBehaviour coroutineHost;
		#endregion

		#region Ctor
		/// <summary>
		/// url is the full batch URL ("{server}/batch/json"); pickupMessages is sent with every
		/// batch; serverApi receives messages, desyncs and the server time.
		/// </summary>
		public Dispatcher(string url, bool pickupMessages, IServerAPI serverApi)
		{
			this.url = url;
			this.pickupMessages = pickupMessages;
			this.serverApi = serverApi;
		}
		#endregion

		#region Properties
		/// <summary>
		/// Sent as "authKey" with every batch; null until the server hands one out.
		/// </summary>
		public string AuthKey { get; set; }

		/// <summary>
		/// Sent as "lastLoginTime" with every batch; set from the login response.
		/// </summary>
		public ulong LastLoginTime { get; set; }
		#endregion

		#region Public methods
		/// <summary>
		/// True when no sync batch is being sent or retried.
		/// </summary>
		public bool IsFree()
		{
			return syncBatchesInFlight == 0;
		}

		/// <summary>
		/// Sends the batch (a sync batch holds the dispatcher until its commands are answered).
		/// An empty batch is ignored.
		/// </summary>
		public void Exec(Batch batch)
		{
			if (batch == null || batch.Commands == null || batch.Commands.Count == 0)
			{
				return;
			}

			bool sync = batch.Sync;
			if (sync)
			{
				syncBatchesInFlight++;
			}
			StartCoroutine(Send(batch, sync));
		}
		#endregion

		#region Sending
		private IEnumerator Send(Batch batch, bool holdsSyncSlot)
		{
			try
			{
				while (batch != null)
				{
					ServerResponse response = null;
					JSONObject responseJson = null;
					string error = null;
					uint status = ServerStatusCode.NO_NETWORK_CONNECTION;

					batch.Prepare(AuthKey, LastLoginTime, pickupMessages);
					byte[] body = Encoding.UTF8.GetBytes(batch.ToJson().ToString());
					var headers = new Dictionary<string, string>();
					headers["Content-Type"] = CONTENT_TYPE;

					WWW www = new WWW(url, body, headers);
					yield return www;

					error = www.error;
					string text = www.text;
					www.Dispose();

					if (string.IsNullOrEmpty(error))
					{
						error = ReadResponse(text, out response, out responseJson);
					}
					else
					{
						status = HttpStatus(error);
					}

					if (!string.IsNullOrEmpty(error))
					{
						batch.AddError(error);
						if (batch.Tries < MAX_BATCH_TRIES)
						{
							Log.Warning("Dispatcher - batch try {0} failed: {1}", batch.Tries, error);
							yield return new WaitForSeconds(batch.RetryDelayTime);
							batch.Tries++;
							continue;
						}

						Log.Error("Dispatcher - batch failed after {0} tries: {1}", batch.Tries, error);
						Batch failed = batch;
						serverApi.HandleDesync(DesyncType.BatchMaxRetry, status, error, () =>
						{
							failed.Tries = 1;
							Exec(failed);
						});
						yield break;
					}

					Batch retry = HandleResponse(batch, response);
					if (retry != null)
					{
						yield return new WaitForSeconds(retry.RetryDelayTime);
					}
					batch = retry;
				}
			}
			finally
			{
				if (holdsSyncSlot && syncBatchesInFlight > 0)
				{
					syncBatchesInFlight--;
				}
			}
		}

		/// <summary>
		/// Parses the reply text; returns an error text, or null when it is a server response.
		/// </summary>
		private static string ReadResponse(string text, out ServerResponse response, out JSONObject json)
		{
			response = null;
			json = null;
			try
			{
				json = JSONObject.Parse(text);
				response = new ServerResponse();
				response.FromJson(json);
				return null;
			}
			catch (Exception e)
			{
				response = null;
				return "Unreadable server response: " + e.Message;
			}
		}

		/// <summary>
		/// Applies the server response to the batch's commands; returns the batch of commands to
		/// send again, or null.
		/// </summary>
		private Batch HandleResponse(Batch batch, ServerResponse response)
		{
			if (!serverApi.MatchProtocolVersion(response.ProtocolVersion))
			{
				return null;
			}

			// Only taken before the session starts; afterwards the client keeps its own clock.
			serverApi.ServerTime = response.ServerTimestamp;

			var pending = new Dictionary<uint, ICommand>();
			foreach (ICommand command in batch.Commands)
			{
				pending[command.Id] = command;
			}

			var resend = new List<ICommand>();
			foreach (JSONValue value in response.DataList)
			{
				JSONObject data = value != null ? value.Obj : null;
				if (data == null || !data.ContainsKey("requestId"))
				{
					Log.Warning("Dispatcher - response entry without requestId skipped");
					continue;
				}

				uint requestId = (uint)data["requestId"];
				ICommand command;
				if (!pending.TryGetValue(requestId, out command))
				{
					Log.Warning("Dispatcher - response for unknown request {0} skipped", requestId);
					continue;
				}
				pending.Remove(requestId);

				if (CompleteCommand(command, data))
				{
					resend.Add(command);
				}
			}

			// Commands the server did not answer were not run; they go out again.
			foreach (ICommand command in batch.Commands)
			{
				if (pending.ContainsKey(command.Id))
				{
					Log.Warning("Dispatcher - no response for {0} ({1})", command.Description, command.Id);
					resend.Add(command);
				}
			}

			var retry = new List<ICommand>();
			foreach (ICommand command in resend)
			{
				if (command.Tries >= MAX_COMMAND_TRIES)
				{
					uint status = command.Response != null ? command.Response.Status : ServerStatusCode.COMMAND_NOT_RUN;
					serverApi.HandleDesync(DesyncType.CommandMaxRetry, status, command.Description);
					continue;
				}
				command.Tries++;
				retry.Add(command);
			}

			if (retry.Count == 0)
			{
				return null;
			}
			var retryBatch = new Batch();
			retryBatch.Sync = batch.Sync;
			retryBatch.Commands = retry;
			return retryBatch;
		}

		/// <summary>
		/// Parses one command's response, applies its messages and completes it. Returns true when
		/// the command asks to be sent again.
		/// </summary>
		private bool CompleteCommand(ICommand command, JSONObject data)
		{
			try
			{
				command.ParseResponse(data);
			}
			catch (Exception e)
			{
				Log.Error("Dispatcher - unreadable response for {0}: {1}", command.Description, e.Message);
				serverApi.HandleDesync(DesyncType.CriticalCommandFail, ServerStatusCode.BAD_INPUT, command.Description);
				return false;
			}

			CommandResponse response = command.Response;
			uint status = response != null ? response.Status : ServerStatusCode.COMMAND_NOT_RUN;
			try
			{
				if (response != null && response.Messages != null)
				{
					serverApi.HandleMessages(response.Messages);
				}

				OnCompleteAction action = command.OnComplete(status == ServerStatusCode.SUCCESS);
				switch (action)
				{
					case OnCompleteAction.Retry:
						return true;
					case OnCompleteAction.Desync:
						serverApi.HandleDesync(DesyncType.CriticalCommandFail, status, command.Description);
						break;
				}
			}
			catch (Exception e)
			{
				Log.Error("Dispatcher - completing {0} threw: {1}", command.Description, e);
			}
			return false;
		}

		/// <summary>
		/// The HTTP status from a WWW error text ("500 Internal Server Error"), or
		/// NO_NETWORK_CONNECTION when the request did not get an answer.
		/// </summary>
		private static uint HttpStatus(string error)
		{
			int end = 0;
			while (end < error.Length && char.IsDigit(error[end]))
			{
				end++;
			}
			uint code;
			if (end > 0 && uint.TryParse(error.Substring(0, end), out code))
			{
				return code;
			}
			return ServerStatusCode.NO_NETWORK_CONNECTION;
		}
		#endregion

		#region Coroutine host
		private void StartCoroutine(IEnumerator routine)
		{
			ICore core = Service.Get<ICore>();
			if (core != null)
			{
				core.StartCoroutine(routine);
				return;
			}

			if (coroutineHost == null)
			{
				GameObject hostObject = new GameObject("Server Dispatcher");
				UnityEngine.Object.DontDestroyOnLoad(hostObject);
				coroutineHost = hostObject.AddComponent<DispatcherCoroutineHost>();
			}
			coroutineHost.StartCoroutine(routine);
		}

		/// <summary>
		/// Runs the request coroutines when no ICore is registered.
		/// </summary>
		private class DispatcherCoroutineHost : MonoBehaviour
		{
		}
		#endregion
	}
}
