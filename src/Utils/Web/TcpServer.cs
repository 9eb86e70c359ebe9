/*
 * Accepts TCP connections on a set of address and port endpoints and reports each client through
 * ConnectionAccept. Each TcpEndpoint owns one TcpListener and keeps at most one asynchronous
 * accept outstanding, beginning the next one after the accepted client has been handed on.
 * Endpoints are keyed by "address:port", and one added while the server is listening starts at
 * once. An endpoint's Stop, AcceptConnections and accept callback are synchronized on the endpoint
 * instance, so on one endpoint they never overlap.
 */
namespace Princess.Utils.Web {
	using Princess.Utils;
	using Princess.Utils.Diagnostics;
	using Princess.Utils.GUI;
	using System;
	using System.Collections.Generic;
	using System.Net;
	using System.Net.Sockets;
	using System.Runtime.CompilerServices;

    public class TcpServer : IDebugGUI {

        public delegate void ConnectionAcceptHandler(TcpEndpoint endpoint, TcpClient client);
        public event ConnectionAcceptHandler ConnectionAccept;

        public class TcpEndpoint : IDisposable {
            public string Address;
            TcpListener listener;
            public int Port;
            IAsyncResult pendingAccept;

            public TcpServer Server;

            public TcpEndpoint(string address, int port) {
                Address = address;
                Port = port;
            }

            /// <summary>
            /// True while an accept is outstanding, not while a request is being handled.
            /// </summary>
            public bool IsProcessingRequest { get { return pendingAccept != null; } }

            public bool Listening { get; private set; }

            /// <summary>
            /// The listener is created on the first Start and again after Stop, which discards it;
            /// a second Start while listening does nothing.
            /// </summary>
            public void Start() {
                if (listener == null) {
                    listener = new TcpListener(IPAddress.Parse(Address), Port);
                }
                if (Listening) { return; }

                Listening = true;
                listener.Start();
                AcceptConnections();
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            public void Stop() {
                if (listener == null) { return; }
                if (!Listening) { return; }
                Listening = false;
                pendingAccept = null;
                listener.Stop();
                listener = null;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            public void AcceptConnections() {
                if (listener == null) { return; }
                // Only one accept runs at a time per endpoint; a call made while one is pending
                // returns.
                if (IsProcessingRequest) { return; }
                pendingAccept = listener.BeginAcceptTcpClient(AcceptTcpClient, listener);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            void AcceptTcpClient(IAsyncResult result) {
                // Stop holds the same lock, so a callback it completes runs after it, with listener null.
                if (listener == null) { return; }
                var client = listener.EndAcceptTcpClient(result);
                if (client != null) {
                    Log.Info("Accept Client Connection: {0}", client.Client.RemoteEndPoint.ToString());
                }
                // Cleared before the client is handed on, so that the AcceptConnections call below
                // can begin the next accept.
                pendingAccept = null;
                // The handler runs inside the lock, so a slow ConnectionAccept handler delays the
                // next accept and blocks Stop until it returns.
                Server.AcceptTcpClient(this, client);
                AcceptConnections();
            }

            public void Dispose() {
                Stop();
            }
        }
        
        Dictionary<string, TcpEndpoint> endpoints = new Dictionary<string, TcpEndpoint>();        

        public bool Listening { get; private set; }

        /// <summary>
        /// A second endpoint with the same address and port gets the same key and is logged and
        /// ignored.
        /// </summary>
        public void AddEndpoint(string address, int port) {
            var key = string.Format("{0}:{1}", address, port);
            if (endpoints.ContainsKey(key)) {
                Log.Error("Atempt to add duplicate endpoint: {0}", key);
                return;
            }
            var endpoint = new TcpEndpoint(address, port);
            endpoint.Server = this;
            endpoints.Add(key, endpoint);
            if (Listening) { endpoint.Start(); }
        }

        /// <summary>
        /// Each endpoint's Start already begins an accept, so the AcceptConnections pass after
        /// Listening is set normally finds each one pending and starts nothing more.
        /// </summary>
        public void Start() {
            foreach (var pair in endpoints) {
                var ep = pair.Value;
                ep.Start();
            }
            Listening = true;
            AcceptConnections();
        }

        /// <summary>
        /// Endpoints stay registered, so a later Start listens on them again.
        /// </summary>
        public void Stop() {
            foreach (var pair in endpoints) {
                var ep = pair.Value;
                ep.Stop();
            }
            Listening = false;
        }

        void AcceptConnections() {
            if (!Listening) { return; }
            foreach (var pair in endpoints) {
                var ep = pair.Value;
                ep.AcceptConnections();
            }
        }

        /// <summary>
        /// Clients accepted after Stop are not passed to ConnectionAccept.
        /// </summary>
        protected virtual void AcceptTcpClient(TcpEndpoint endpoint, TcpClient client) {
            if (!Listening) { return; }
            if (ConnectionAccept != null) {
                ConnectionAccept(endpoint, client);
            }
        }

        bool showEndpoints;
        Princess.Utils.GUI.DebugGUI.Table endpointsTable;
        /// <summary>
        /// Debug table of endpoints: whether each is listening, whether an accept is pending, and
        /// its address:port key.
        /// </summary>
        public void DrawGUI() {
            if (DebugGUI.Section("Endpoints", ref showEndpoints)) {
                if (endpointsTable == null) {
                    endpointsTable = new DebugGUI.Table();
					endpointsTable.AddColumn("Active", 100);
					endpointsTable.AddColumn("Proc Req", 100);
					endpointsTable.AddColumn("Address", 300);					
                }
                endpointsTable.DrawHeader();
                foreach (var pair in endpoints) {
                    var ep = pair.Value;
                    endpointsTable.BeginRow();
                    endpointsTable.DrawToggleColumn(0, ep.Listening);
					endpointsTable.DrawToggleColumn(1, ep.IsProcessingRequest);
                    endpointsTable.DrawColumn(2, pair.Key);
                    endpointsTable.EndRow();
                }
            }
        }

        string IDebugGUI.DisplayName { get { return "TCP Server"; } }
    }
}
