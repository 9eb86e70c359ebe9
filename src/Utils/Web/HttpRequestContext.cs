/*
 * Carries one HTTP exchange on an accepted TCP connection as a dispatcher request. Start begins
 * asynchronous reads, appending the bytes as ASCII text until the headers and any Content-Length
 * body have arrived or the peer stops sending. The text is parsed into an HttpServer.Request and
 * passed to the owning server with a new Response. That response's Sent event finishes the
 * context: it is marked complete, OnRequestDone is raised and the connection is closed. Error,
 * Result, Progress and StartTime always return fixed values.
 */
namespace Princess.Utils.Web {
	using Boomlagoon.JSON;
	using Princess.Utils;
	using Princess.Utils.Diagnostics;
	using Princess.Utils.Dispatcher;
	using System;
	using System.Net.Sockets;
	using System.Text;

    public class HttpRequestContext : RequestDispatcher.IRequest, IPooledItem {

        /// <summary>
        /// Read and Process are entry states: SetState moves at once to Reading or Processing and
        /// starts the matching work; the other states only record where the exchange is.
        /// </summary>
        enum State {
            Read,
            Reading,
            Process,
            Processing,
            Complete,
        }

        public event RequestDispatcher.RequestCallback OnRequestDone;
        public event RequestDispatcher.RequestCallback OnRequestComplete;

        State state;
        public string IPAddress { get; private set; }
        public HttpServer Server;
        TcpClient client;

        StringBuilder builder = new StringBuilder();

        byte[] readBuffer;
        IAsyncResult readResult;
        string requestInfo;

        public HttpRequestContext() { }
        public HttpRequestContext(TcpClient client, HttpServer server) {
            Client = client;
            Server = server;
        }

        /// <summary>
        /// Setting a non-null client also records its remote endpoint as IPAddress, which the log
        /// lines use.
        /// </summary>
        public TcpClient Client {
            get { return client; }
            set {
                client = value;
                if (client != null) {
                    IPAddress = client.Client.RemoteEndPoint.ToString();
                }
            }
        }

        /// <summary>
        /// Prefers the local endpoint followed by the parsed request line, then the endpoint alone,
        /// then a hash-code label when no socket is attached.
        /// </summary>
        public string Name {
            get {
                var ip = client != null && client.Client != null && client.Client.LocalEndPoint != null ?
                    client.Client.LocalEndPoint.ToString() : string.Empty;

                if (!string.IsNullOrEmpty(ip)) {
                    if (!string.IsNullOrEmpty(requestInfo)) {
                        return string.Format("{0}: {1}", ip, requestInfo);
                    }
                    return ip;
                }

                return string.Format("HttpRequest: {0}", GetHashCode());
            }
        }

        public int StartAttempts { get; set; }
        public bool ShouldRestart { get; set; }

        public bool IsDone {
            get { return state == State.Complete; }
        }

        public string Error {
            get { return string.Empty; }
        }

        public object Result {
            get { return null; }
        }

        public float Progress {
            get { return 0f; }
        }

        public float StartTime {
            get { return 0f; }
        }

        public void Start() {
            SetState(State.Read);
        }

        void SetState(State nextState) {
            state = nextState;
            switch(state) {
                case State.Read: {
                    state = State.Reading;
                    readBuffer = new byte[1024];
                    BeginRead();
                    break;
                }
                case State.Reading: break;
                case State.Process: {
                    state = State.Processing;
                    ProcessRequest();
                    break;
                }
                case State.Processing: break;
                case State.Complete: break;
            }
        }

        /// <summary>
        /// OnRequestDone handlers run while Client is still set; only after them is the connection
        /// closed and the field cleared.
        /// </summary>
        public void Stop() {
            if (OnRequestDone != null) {
                OnRequestDone(this);
            }
            client.Close();
            client = null;
        }

        /// <summary>
        /// Raises OnRequestComplete only; it changes no state and leaves the connection alone.
        /// </summary>
        public void Complete() {
            if (OnRequestComplete != null) {
                OnRequestComplete(this);
            }
        }

        public void ResetForRetry() { }

        /// <summary>
        /// Each call starts one asynchronous read that fills the buffer from offset zero;
        /// ReadCallback copies the received bytes out before the next call reuses the buffer.
        /// </summary>
        void BeginRead() {
            Log.Info("BeginRead, from client: {0}", IPAddress);
            var stream = client.GetStream();
            stream.ReadTimeout = 100;
            readResult = stream.BeginRead(readBuffer, 0, readBuffer.Length, ReadCallback, this);
        }

        /// <summary>
        /// Runs on whatever thread completes the socket read. A zero-byte read means the peer
        /// closed its side; it ends reading, and whatever text has arrived is processed.
        /// </summary>
        void ReadCallback(IAsyncResult result) {
            var stream = client.GetStream();
            var bytesRead = stream.EndRead(result);
            Log.Info("{1}: Read, {0} bytes from client: {2}", bytesRead, IPAddress, readResult);
            if (bytesRead > 0) {
                // ASCII decoding yields one character per byte, so the text lengths compared in
                // IsRequestComplete equal byte counts.
                builder.Append(Encoding.ASCII.GetString(readBuffer, 0, bytesRead));
                // Reading continues while bytes are buffered or until the headers and the
                // Content-Length body have arrived.
                if (stream.DataAvailable || !IsRequestComplete()) {
                    BeginRead();
                    return;
                }
            }
            SetState(State.Process);
        }

        /// <summary>
        /// Example: the headers end at index 40, so the body starts at 44; with Content-Length: 10
        /// and 50 characters buffered, 6 &lt; 10 and reading goes on. Without a blank line the
        /// result is false; without a parsable Content-Length it is true.
        /// </summary>
        bool IsRequestComplete() {
            var text = builder.ToString();
            var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (headerEnd < 0) {
                return false;
            }
            var bodyStart = headerEnd + 4;
            foreach (var line in text.Substring(0, headerEnd).Split(new[] { "\r\n" }, StringSplitOptions.None)) {
                var colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase)) {
                    int length;
                    if (int.TryParse(line.Substring(colon + 1).Trim(), out length)) {
                        return text.Length - bodyStart >= length;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Parse fills Method, Url, FirstLine, Headers and Data, and FirstLine then becomes part of
        /// Name. The context stays in Processing until this response raises Sent, however long the
        /// handler takes and whichever thread it runs on.
        /// </summary>
        void ProcessRequest() {
            var request = builder.ToString();
            UnityEngine.Debug.LogFormat("{1} Recv: {0}", request, IPAddress);
            var httpRequest = new HttpServer.Request();
            httpRequest.Client = client;
            httpRequest.Parse(request);

            requestInfo = httpRequest.FirstLine;

            var httpResponse = new HttpServer.Response();
            httpResponse.Client = client;
            httpResponse.Sent += ResponseSent;
            httpResponse.ShouldDropResponse = Server.ShouldDropResponse;

            Server.ProcessRequest(httpRequest, httpResponse);
        }

        /// <summary>
        /// Runs on whichever thread the route handler called Send on; the handler is detached
        /// before Stop closes the connection.
        /// </summary>
        void ResponseSent(HttpServer.Response res) {
            SetState(State.Complete);
            res.Sent -= ResponseSent;
            Stop();
        }

        #region IPooledItem implementation
        /// <summary>
        /// Clears the server and client references for pooling.
        /// </summary>
        public void Reset() {
            Server = null;
            client = null;
        }
        #endregion
    }
}
