/*
 * A server command serializes to JSON and carries its time, id, token, try count and response.
 * OnComplete maps success to an OnCompleteAction: accept, skip, retry or desync.
 */
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils.Json;
using System;

namespace Princess.Game.Server.Veltanor.TransferObjects.Request
{
	public enum OnCompleteAction
	{
		Ok,
		Skip,
		Retry,
		Desync
	}

	public interface ICommand : IJsonSerializable
	{
		ulong Time { get; }
		uint Id { get; }
		uint Tries { get; set; }
		string Description { get; }
		CommandResponse Response { get; set; }
		string Token { get; }
		CommandSimulationType SimulationType { get; }

		void ParseResponse( Boomlagoon.JSON.JSONObject data );
		OnCompleteAction OnComplete( bool success );
		/// <summary>
		/// SetTime returns an ICommand, so it can be chained when a command is built.
		/// </summary>
		ICommand SetTime( ulong time );
		CommandResponse SimulateResponse();
		/// <summary>
		/// The deferred form hands its response to a callback instead of returning it.
		/// </summary>
		void DeferredSimulateResponse( Action<CommandResponse> callback );

		Type GetCommandType();
	}
}
