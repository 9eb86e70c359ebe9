/*
 * Contract for the server connection. It covers starting login and a session, running commands in
 * three ways (Sync, Async, Enqueue), handling desyncs, server messages and deltas, and comparing
 * protocol versions. State, auth token, server time and keep-alive wait are settable, so callers
 * can update them. It extends IDebugGUI, so every implementation also supplies DisplayName and
 * DrawGUI.
 */
using Princess.Game.Server.Commands.Player;
using Princess.Game.Server.Veltanor.TransferObjects.Request;
using Princess.Game.Server.Veltanor.TransferObjects.Response;
using Princess.Utils;
using System;

namespace Princess.Game.Server.Veltanor
{
    public interface IServerAPI : IDebugGUI
    {
        event AuthenticationFinishedHandler FinishedAuthentication;
        event DeltaProcessedEvent OnDeltaProcessedEvent;

        Dispatcher Dispatcher { get; }
        string PlayerId { get; }
        string ServerURLMessage { get; }
        string Version { get; }
        LoginResponse LoginResult { get; }
        ulong ServerTime { get; set; }
        ServerAPIState State { get; set; }
        string AuthToken { get; set; }
        ulong LastLoginTime { get; set; }
        int KeepAliveWaitTime { get; set; }
        
        void StartLoginProcess();
        void StartSession();
        /// <summary>
        /// Sync, Async and Enqueue each take one ICommand; they differ only in how the command is
        /// dispatched.
        /// </summary>
        void Sync( ICommand command );
        void Async( ICommand command );
        void Enqueue( ICommand command );
        /// <summary>
        /// Details defaults to an empty string and retryAction to null, so callers with nothing to
        /// retry can leave both out.
        /// </summary>
        bool HandleDesync( DesyncType type, uint statusCode, string details = "", Action retryAction = null );
        void HandleMessages( Messages messages );
        void HandlePendingMessages();
        bool MatchProtocolVersion( uint protocolVersion );
        /// <summary>
        /// Takes the ProtocolResult of a version comparison together with the message and status,
        /// plus the same optional retry action.
        /// </summary>
        void OnDesync( string message, uint status, ProtocolResult result, Action retryAction = null );
        void ProcessDelta( Delta delta );
        void ServerError( string msg, uint status );
    }
}
