// Stand-in for the game's CDN (the Akamai content root): a loopback HTTP server for the content manifest and the asset bundles.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace Princess.Server
{
	/// <summary>
	/// Serves CdnContent under a root URL such as <c>http://127.0.0.1:8117/cdn</c> (the config's cdnRoot):
	/// <list type="bullet">
	/// <item><c>GET &lt;root&gt;/manifest.json</c>: the content manifest (CdnContent.BuildManifest);</item>
	/// <item><c>GET &lt;root&gt;/&lt;v&gt;/android/&lt;bundle&gt;</c> (the bundle name may be %2F-escaped): the packed bundle,
	/// whatever the version asked for;</item>
	/// <item>any other <c>GET &lt;root&gt;/&lt;path&gt;</c>: the file Assets/Cdn/&lt;path&gt; if it exists; else 404.</item>
	/// </list>
	/// Start it in-process with Start(...) (tests, the start) or run the Princess.Server program.
	/// </summary>
	public sealed class CdnServer : IDisposable
	{
		readonly HttpListener listener = new HttpListener();
		readonly CdnContent content;
		readonly string root;
		readonly string rootPath;
		Thread thread;
		volatile bool running;

		/// <summary>Number of requests answered (any status).</summary>
		public int RequestCount { get; private set; }

		/// <summary>Called with each request path and status (for logs); may be null.</summary>
		public Action<string, int> RequestLogged { get; set; }

		CdnServer(string assetsPath, string cdnRoot)
		{
			content = new CdnContent(assetsPath);
			root = cdnRoot.TrimEnd('/');
			Uri uri = new Uri(root + "/");
			if (uri.Scheme != "http")
			{
				throw new ArgumentException("The CDN replacement serves plain http only: " + cdnRoot);
			}
			rootPath = uri.AbsolutePath;
			listener.Prefixes.Add(uri.Scheme + "://" + uri.Host + ":" + uri.Port + rootPath);
		}

		/// <summary>The root URL served (no trailing slash).</summary>
		public string Root
		{
			get { return root; }
		}

		/// <summary>The content served.</summary>
		public CdnContent Content
		{
			get { return content; }
		}

		/// <summary>Starts serving assetsPath (the folder holding Cdn/) at cdnRoot; throws HttpListenerException when the port is taken.</summary>
		public static CdnServer Start(string assetsPath, string cdnRoot)
		{
			CdnServer server = new CdnServer(assetsPath, cdnRoot);
			server.listener.Start();
			server.running = true;
			server.thread = new Thread(server.Loop);
			server.thread.IsBackground = true;
			server.thread.Name = "CdnServer";
			server.thread.Start();
			return server;
		}

		/// <summary>True when something already answers the manifest at cdnRoot (e.g. a CDN replacement started by another program).</summary>
		public static bool IsServing(string cdnRoot, string manifestName = "manifest.json")
		{
			try
			{
				using (HttpClient client = new HttpClient())
				{
					client.Timeout = TimeSpan.FromSeconds(2);
					HttpResponseMessage response = client.GetAsync(cdnRoot.TrimEnd('/') + "/" + manifestName).GetAwaiter().GetResult();
					return response.IsSuccessStatusCode;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}

		void Loop()
		{
			Serve(listener, () => running, Handle, (context, message) => Reply(context, 500, Encoding.UTF8.GetBytes(message), "text/plain"));
		}

		/// <summary>
		/// Answers requests one at a time while running holds; a handler that throws is answered with
		/// fail and its message. The game-server stand-in serves the same way.
		/// </summary>
		internal static void Serve(HttpListener listener, Func<bool> running, Action<HttpListenerContext> handle, Action<HttpListenerContext, string> fail)
		{
			while (running())
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					break;
				}
				try
				{
					handle(context);
				}
				catch (Exception e)
				{
					try
					{
						fail(context, e.Message);
					}
					catch (Exception)
					{
					}
				}
			}
		}

		void Handle(HttpListenerContext context)
		{
			string raw = context.Request.RawUrl ?? "/";
			int query = raw.IndexOf('?');
			if (query >= 0)
			{
				raw = raw.Substring(0, query);
			}
			string path = Uri.UnescapeDataString(raw);
			if (!path.StartsWith(rootPath, StringComparison.Ordinal) || context.Request.HttpMethod != "GET")
			{
				Reply(context, 404, null, "text/plain");
				return;
			}
			string relative = path.Substring(rootPath.Length).TrimStart('/');
			if (relative == "manifest.json")
			{
				string manifest = content.BuildManifest(root);
				if (manifest == null)
				{
					Reply(context, 404, null, "text/plain");
				}
				else
				{
					Reply(context, 200, Encoding.UTF8.GetBytes(manifest), "application/json");
				}
				return;
			}
			string[] parts = relative.Split(new char[] { '/' }, 3);
			long version;
			if (parts.Length == 3 && long.TryParse(parts[0], out version) && parts[1] == CdnContent.Platform)
			{
				byte[] bundle = content.PackBundle(parts[2]);
				Reply(context, bundle == null ? 404 : 200, bundle, "application/octet-stream");
				return;
			}
			string file = Path.GetFullPath(Path.Combine(content.CdnPath, relative));
			if (file.StartsWith(content.CdnPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(file))
			{
				Reply(context, 200, File.ReadAllBytes(file), "application/octet-stream");
				return;
			}
			Reply(context, 404, null, "text/plain");
		}

		void Reply(HttpListenerContext context, int status, byte[] body, string contentType)
		{
			RequestCount++;
			Action<string, int> logged = RequestLogged;
			if (logged != null)
			{
				logged(context.Request.RawUrl, status);
			}
			context.Response.StatusCode = status;
			context.Response.ContentType = contentType;
			body = body ?? Encoding.UTF8.GetBytes(status == 404 ? "Not Found" : string.Empty);
			context.Response.ContentLength64 = body.Length;
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}

		/// <summary>Stops serving and frees the port.</summary>
		public void Dispose()
		{
			if (!running)
			{
				return;
			}
			running = false;
			Stop(listener, thread);
		}

		/// <summary>Closes the listener, which ends Serve's wait for a request, and lets the serving thread finish. The game-server stand-in stops the same way.</summary>
		internal static void Stop(HttpListener listener, Thread thread)
		{
			try
			{
				listener.Stop();
				listener.Close();
			}
			catch (Exception)
			{
			}
			if (thread != null)
			{
				thread.Join(2000);
			}
		}
	}
}
