/*
 * Runs a small HTTP/1.1 server on TcpServer. Each accepted connection becomes an
 * HttpRequestContext, run through a RequestDispatcher, which reads and parses the request and
 * hands it back to ProcessRequest together with a Response. Routes are tried in registration order
 * against "METHOD url"; the first whose pattern matches fills Request.Params from its {name}
 * placeholders and runs its handler, on the calling thread or on the thread pool. Each Response
 * writes a header and optional body, closes the connection and raises Sent, unless
 * ShouldDropResponse drops it at random with probability ReponseDropChance.
 */
namespace Princess.Utils.Web {
	using Boomlagoon.JSON;
	using Princess.Game;
	using Princess.Utils;
	using Princess.Utils.Diagnostics;
	using Princess.Utils.Dispatcher;
	using Princess.Utils.GUI;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using UnityEngine;

    public class HttpServer : ModuleContainer<HttpServer>, IDisposable {
		const string NEWLINE = "\r\n";

		public abstract class Module : Princess.Utils.Module<HttpServer> {
			protected Module() { }
		}

        /// <summary>
        /// One registered route: its pattern is built from "METHOD path" and matched against
        /// "METHOD url", with each {name} placeholder captured as a named parameter.
        /// </summary>
        public class Route {
            public string Path;
            public string Method;
            public Regex PathMatch;
			public System.Action<Request, Response> Handler;
			public List<string> ParamGroups = new List<string>();

            static Regex paramsMatch = new Regex("\\{(.*?)\\}");
            /// <summary>
            /// Example: "GET /u/{id}" ends in a placeholder, so the loop copies "GET /u/", adds
            /// "(.*?)", moves the mark past "}" to the end and appends "$", giving "GET /u/(.*?)$".
            /// "GET /u/{id}/x" keeps the trailing "/x" instead and gives "GET /u/(.*?)/x". A path
            /// with no placeholder is copied whole with no "$", so "GET /a" also matches "GET /ab".
            /// </summary>
            public void BuildPathMatch(string path) {
                Path = path;
                string p = string.Empty;
                var matches = paramsMatch.Matches(path);
                int indexMark = 0;
                for (int i = 0; i < matches.Count; ++i) {
                    var m = matches[i];
                    var group = m.Groups[1];
                    var paramName = group.Value;
					ParamGroups.Add(paramName);
                    p += path.Substring(indexMark, group.Index - 1 - indexMark);
                    p += "(.*?)";
                    indexMark = group.Index + group.Length + 1;
                }
                if (indexMark < path.Length - 1) {
                    p += path.Substring(indexMark);
                }
                else {
                    p += "$";
                }
                PathMatch = new Regex(p);
            }

			/// <summary>
			/// The query string is cut off first, so "GET /u/42?x=1" is matched as "GET /u/42".
			/// Groups are read in placeholder order, and a name already present keeps its earlier
			/// value. Nothing is added when the match fails, so routes that don't match leave
			/// Params untouched.
			/// </summary>
			public bool PathMatches(string input, Dictionary<string, string> parameters) {
				string path = null;
				var queryIndex = input.IndexOf('?');
				if (queryIndex > -1) {
					path = input.Substring(0, queryIndex);
				}
				else {
					path = input;
				}
				var match = PathMatch.Match(path);
				if (!match.Success) return false;
				for (int i = 0; i < ParamGroups.Count; ++i) {
					var groupIndex = i + 1;
					var paramName = ParamGroups[i];
					var paramValue = match.Groups[groupIndex].Value;
					if (!parameters.ContainsKey(paramName))
						parameters.Add(paramName, paramValue);
				}
				return true;
			}
        }

		TcpServer tcpServer = new TcpServer();

		List<Route> routes = new List<Route>();

		/// <summary>
		/// The dispatcher's clock counts seconds since this process started; the dispatcher runs
		/// each HttpRequestContext created in AcceptTcpClient.
		/// </summary>
		RequestDispatcher requests = new RequestDispatcher(
			() => ((float)(DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime).TotalMilliseconds) / 1000f,
			24, 1, 0f);

		/// <summary>
		/// AddDefaultLocalAndRemoteEndpoints and AddLoopbackEndpoint read this value, so set it
		/// before calling them; AddEndpoint takes its own port.
		/// </summary>
		public int Port = -1;

		public double ReponseDropChance = 0.0;
		internal System.Random sendFail = new System.Random();

		public HttpServer() {
			tcpServer.ConnectionAccept += AcceptTcpClient;
		}

		void IDisposable.Dispose() { Stop(); }

		bool showRoutes = false;
		bool showModules = false;
		Princess.Utils.GUI.DebugGUI.Table routesTable;
		
		public int ActiveRequests { get { return requests.ActiveRequestCount; } }
		public int QueuedRequests { get { return requests.QueuedRequestCount; } }
		public int MaxActiveRequest { get{ return requests.MaxActiveRequests; } set{ requests.MaxActiveRequests = value; } }

		/// <summary>
		/// The shared Random is used under a lock because responses may be sent from pool threads
		/// and System.Random is not thread-safe. NextDouble returns a value in [0, 1), so a chance
		/// of 0 never drops, 1 always drops, and 0.25 drops about one response in four.
		/// </summary>
		public bool ShouldDropResponse() {			
			lock(sendFail) {
				var r = sendFail.NextDouble();
				return r < ReponseDropChance;
			}
		}

		/// <summary>
		/// Listens at Port on the first address DNS returns for this host's name and on loopback.
		/// </summary>
		public void AddDefaultLocalAndRemoteEndpoints() {
			var hostName = Dns.GetHostName();
			var hostEntry = Dns.GetHostEntry(hostName);
			UnityEngine.Debug.LogFormat("Host Addresses: {0}", hostEntry.AddressList);
			AddEndpoint(hostEntry.AddressList[0].ToString(), Port);
			AddLoopbackEndpoint();
		}

		public void AddLoopbackEndpoint() {
			AddEndpoint(IPAddress.Loopback.ToString(), Port);
		}

		public void AddEndpoint(string address, int port) {
			tcpServer.AddEndpoint(address, port);
		}

        public void Start() {
			tcpServer.Start();
        }

        public void Stop() {
			tcpServer.Stop();
        }

		public bool Listening { get { return tcpServer != null ? tcpServer.Listening : false; } }

		public void Get(string path,
			Action<Request, Response> handler) {
			AddRoute("GET", path, handler);
		}

        /// <summary>
        /// Routes are kept in registration order, and DoProcessRequest runs the first that matches,
        /// so a broad pattern added earlier hides later ones.
        /// </summary>
        public void AddRoute(string httpMethod, string path,
            Action<Request, Response> handler) {
			var route = new Route();
			route.Method = httpMethod;
			route.BuildPathMatch(GetRouteId(httpMethod, path));
            route.Handler = handler;
			routes.Add(route);
        }

		static string GetRouteId(string method, string path) {
            return string.Format("{0} {1}", method, path);
		}

        /// <summary>
        /// Handler for TcpServer.ConnectionAccept, wired in the constructor. It runs on the accept
        /// callback's thread and passes each client, wrapped in a new HttpRequestContext, to the
        /// dispatcher.
        /// </summary>
        protected void AcceptTcpClient(TcpServer.TcpEndpoint endpoint, TcpClient client) {
			Log.Info("Accept Client Connection: {0}", client.Client.RemoteEndPoint.ToString());
			requests.Start(new HttpRequestContext(client, this));
        }

		public bool ThreadRequestProcessing { get; set; }

		/// <summary>
		/// HttpRequestContext calls this once the request is parsed. With ThreadRequestProcessing
		/// set, routing and the handler run on a thread-pool thread and this call returns at once;
		/// otherwise they run on the caller's thread.
		/// </summary>
		public void ProcessRequest(Request request, Response response) {

			if (ThreadRequestProcessing) {
				ThreadPool.QueueUserWorkItem((obj) => {
					var http = obj as HttpServer;
					if (http == null) { return; }
					http.DoProcessRequest(request, response);
				}, this);
			} else {
				DoProcessRequest(request, response);
			}

		}

		/// <summary>
		/// Every handler must end by calling one of Response's Send overloads, because the request
		/// context finishes only when Sent fires. An exception from matching or from a handler
		/// becomes a 500 whose body holds the message and stack trace; when no route matches, the
		/// reply is an empty 404.
		/// </summary>
		void DoProcessRequest(Request request, Response response) {
			try {
				// For example "GET /u/42?x=1". When the first line failed to parse, Method and Url
				// are null, string.Format writes them as empty text, and the id is a single space.
				var routeId = GetRouteId(request.Method, request.Url);
				foreach (var route in routes) {
					if (!route.PathMatches(routeId, request.Params)) {
						continue;
					}
					route.Handler(request, response);
					return;
				}
				response.Status = 404;
				response.Send();
			}
			catch (Exception e) {
				response.Status = 500;
				var error = string.Format("Error Processing request: {0}, Error: {1}, StackTrace: {2}", 
					request.FirstLine, e.Message, e.StackTrace);
				Log.Error(error);
				response.Send(error);
			}

		}

		/// <summary>
		/// Debug panel showing the endpoint table, the registered route patterns, the module GUIs
		/// and the dispatcher's request list; the routes table is built on first use.
		/// </summary>
		public void OnGUI() { 
            GUILayout.BeginVertical();
			if (tcpServer != null) {
				tcpServer.DrawGUI();
			}
			if(DebugGUI.Section("Routes", ref showRoutes)) {
				if (routesTable == null) {
					routesTable = new DebugGUI.Table();
					routesTable.AddColumn("Path", 300);
				}
				routesTable.DrawHeader();
				foreach(var route in routes) {
					routesTable.BeginRow();
					routesTable.DrawColumn(0, route.Path);
					routesTable.EndRow();
				}
			}
			if (DebugGUI.Section("Modules", ref showModules)) {
                DrawGUI();
			}
			Dispatcher.RequestDispatcherUtils.DrawRequestGUI("Requests", requests, null);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Writes one HTTP response to Client and then closes the connection; every Send overload
        /// ends by raising Sent, which the request context uses to finish.
        /// </summary>
        public class Response : IPooledItem {
            public delegate void SendHandler(Response res);
            public event SendHandler Sent;

            public Func<bool> ShouldDropResponse;

            public TcpClient Client;

            public bool SendingOrSent = false;

            public int Status = 200;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();

            public void Send() {
                byte[] data = null;
                Send(data);
            }

			void FireSent() {
				if (Sent != null) { Sent(this); }
			}

			public void Send(string data) {
				Send(Encoding.UTF8.GetBytes(data));
			}

			/// <summary>
			/// When ShouldDropResponse returns true, the connection is closed with nothing written,
			/// Sent still fires, and SendingOrSent stays false. Otherwise the header, with the data
			/// length, and then the body are written and flushed. An IOException is logged, and the
			/// connection is still closed and Sent raised. Null data sends a header with no
			/// Content-Length.
			/// </summary>
			public void Send(byte[] data) { 

				if (ShouldDropResponse != null && ShouldDropResponse()) {
					Client.Close();
					FireSent();
					return;
				}

				SendingOrSent = true;

				var stream = Client.GetStream();

				var header = BuildHeader(data != null ? data.Length : 0);
				var headerBytes = Encoding.ASCII.GetBytes(header);

				try {
					stream.Write(headerBytes, 0, headerBytes.Length);
	                if (data != null) {
						stream.Write(data, 0, data.Length);
	                }

					stream.Flush();
				}
				catch (IOException e) {
					Log.Error("Error sending response: {0}", e.Message);
				}
				Client.Close();
				UnityEngine.Debug.LogFormat("Sent:\n{0}", header);
				FireSent();
            }

            /// <summary>
            /// Sets or replaces Content-Type, then sends the JSON text as UTF-8 through
            /// Send(string).
            /// </summary>
            public void Send(JSONObject json) {
                if (Headers.ContainsKey("Content-Type")) {
					Headers["Content-Type"] = "application/json";
				}
				else {
					Headers.Add("Content-Type", "application/json");
				}
				Send(json.ToStringFormatted(0));
			}

			/// <summary>
			/// Content-Length comes from stream.Length, so the stream must report its length; the
			/// body is copied from the stream's current position in 4096-byte chunks.
			/// </summary>
			public void Send(Stream stream, bool closeStream = false) {
				if (ShouldDropResponse != null && ShouldDropResponse()) {
					Client.Close();
					FireSent();
					return;
				}
				SendingOrSent = true;
				var networkStream = Client.GetStream();

				var header = BuildHeader((int)stream.Length);
				var headerBytes = Encoding.ASCII.GetBytes(header);
				networkStream.Write(headerBytes, 0, headerBytes.Length);

				var buffer = new byte[4096];
				var readBytes = 0;
				while((readBytes = stream.Read(buffer, 0, buffer.Length)) > 0) {
					networkStream.Write(buffer, 0, readBytes);
				}

				stream.Flush();
				if (closeStream) {
					stream.Close();
				}
				Client.Close();
				FireSent();
			}

			/// <summary>
			/// The reason phrase is always "OK", whatever Status holds, for example "HTTP/1.1 404
			/// OK". A positive length is stored in Headers as Content-Length, so it stays on the
			/// Response; zero adds nothing. Example: Status 200, a 5-byte body and no other headers
			/// give "HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\n".
			/// </summary>
			public string BuildHeader(int contentLength = 0) {
                var builder = new System.Text.StringBuilder();

                builder.AppendFormat("{0} {1} {2}{3}", "HTTP/1.1", Status, "OK", NEWLINE);

				if (contentLength > 0) {
					if (Headers.ContainsKey("Content-Length")) {
						Headers["Content-Length"] = contentLength.ToString();
					}
					else {
						Headers.Add("Content-Length", contentLength.ToString());
					}
				}

				foreach(var pair in Headers) {
                    builder.AppendFormat("{0}{1}{2}{3}", pair.Key, ": ", pair.Value, NEWLINE);
                }

				builder.Append(NEWLINE);

				return builder.ToString();
			}

			#region IPooledItem implementation
			public void Reset() {
				ShouldDropResponse = null;
			}
			#endregion
		}

        /// <summary>
        /// Parsed form of one HTTP request; the matching route fills Params, Parse does not.
        /// </summary>
        public class Request : IPooledItem {
            public TcpClient Client;
            public string FirstLine;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
			public Dictionary<string, string> Params = new Dictionary<string, string>();
            public string Method;
            public string Url;
            public string Data;

            public void Parse(string request) {
                // Headers and body are split at the first blank line; the body keeps any blank
                // lines it contains.
                var parts = request.Split(new string[] { NEWLINE + NEWLINE }, 2,
                    StringSplitOptions.None);
                if (parts.Length <= 0) {
                    Log.Error("Unable to parse http header in request: {0}", request);
                    return;
                }

                var header = parts[0];
                if (parts.Length > 1) {
                    // Data stays null when no blank line was received.
                    Data = parts[1];
                }

                ParseHeader(header);
            }

            private void ParseHeader(string request) {
                var lines = request.Split(new string[] { NEWLINE },
                    StringSplitOptions.None);
                if (lines.Length <= 0) {
                    Log.Error("Unable to parse http header in request: {0}", request);
                    return;
                }

                ParseFirstLine(lines[0]);
                ParseHeaders(lines);
            }

            /// <summary>
            /// Needs exactly three space-separated parts and the version "HTTP/1.1". Anything else,
            /// for example "GET /a HTTP/1.0", leaves Method, Url and FirstLine unset, and no error
            /// is logged.
            /// </summary>
            private void ParseFirstLine(string line) {
                var parts = line.Split(' ');
                if (parts.Length != 3) {
                    return;
                }

                var httpVersion = parts[2];
				if (httpVersion != "HTTP/1.1") {
					return;
				}

                Method = parts[0];
                Url = parts[1];
                FirstLine = line;
            }

            /// <summary>
            /// Each line is split at ": ", so a line without it is skipped, and only the text
            /// before a second ": " is kept: "X: a: b" stores "a". Names keep the client's casing,
            /// and the dictionary compares them case-sensitively.
            /// </summary>
            private void ParseHeaders(string[] lines) {
                for (int i = 1; i < lines.Length; ++i) {
                    var line = lines[i];

                    var parts = line.Split(new string[] { ": " }, StringSplitOptions.None);
                    if (parts.Length < 2) {
                        continue;
                    }

                    // A repeated header name keeps the last value seen.
                    Headers[parts[0]] = parts[1];
                }
            }

			#region IPooledItem implementation
			public void Reset() {
			}
			#endregion
		}
    }
}
