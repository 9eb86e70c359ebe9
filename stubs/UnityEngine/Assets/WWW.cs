// Stand-in for the Unity engine's WWW: real HTTP(S) downloads and posts on a background task, file:// reads, and the bundle cache.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
	/// <summary>
	/// A web request a coroutine can yield (it waits until isDone). http:// and https:// go over the network
	/// on a background task and finish asynchronously; file:// URLs (percent-escapes decoded) are read at once.
	/// </summary>
	public class WWW : CustomYieldInstruction, IDisposable
	{
		static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = true });
		static int pendingCount;

		readonly string requestUrl;
		readonly CancellationTokenSource cancel = new CancellationTokenSource();
		byte[] data = new byte[0];
		string errorText;
		Dictionary<string, string> headersReceived = new Dictionary<string, string>();
		volatile bool done;
		volatile float progressValue;
		volatile int received;
		string textCache;
		AssetBundle bundle;
		bool bundleRead;
		string cacheVersion;

		/// <summary>Starts a GET request.</summary>
		public WWW(string url) : this(url, null, null)
		{
		}

		/// <summary>Starts a POST request with a body (a GET when postData is null).</summary>
		public WWW(string url, byte[] postData) : this(url, postData, null)
		{
		}

		/// <summary>Posts a form with its headers.</summary>
		public WWW(string url, WWWForm form) : this(url, form == null ? null : form.data, form == null ? null : form.headers)
		{
		}

		/// <summary>Starts a request with optional body and headers (POST when postData is not null).</summary>
		public WWW(string url, byte[] postData, Dictionary<string, string> headers)
		{
			requestUrl = url;
			Begin(postData, headers);
		}

		WWW(string url, string version)
		{
			requestUrl = url;
			cacheVersion = version;
			byte[] cached = Caching.Read(url, version);
			if (cached != null && AssetBundle.IsBundleData(cached))
			{
				Finish(cached, null, new Dictionary<string, string>());
				return;
			}
			Begin(null, null);
		}

		/// <summary>Loads a bundle from the cache when that version is there, else downloads and caches it.</summary>
		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			return new WWW(url, version.ToString());
		}

		void Begin(byte[] postData, Dictionary<string, string> headers)
		{
			string url = requestUrl ?? string.Empty;
			if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				string path = UnEscapeURL(url.Substring("file://".Length).Replace("+", "%2B"));
				try
				{
					Complete(File.ReadAllBytes(path), null, new Dictionary<string, string>());
				}
				catch (Exception e)
				{
					Complete(new byte[0], "Couldn't open file " + path + ": " + e.Message, new Dictionary<string, string>());
				}
				return;
			}
			if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
			{
				Finish(new byte[0], "Unsupported URL: " + url, new Dictionary<string, string>());
				return;
			}
			Dictionary<string, string> requestHeaders = headers == null ? null : new Dictionary<string, string>(headers);
			CancellationToken token = cancel.Token;
			Interlocked.Increment(ref pendingCount);
			Task.Run(async () =>
			{
				try
				{
					await Send(url, postData, requestHeaders, token).ConfigureAwait(false);
				}
				finally
				{
					Interlocked.Decrement(ref pendingCount);
				}
			});
		}

		/// <summary>Network requests started and not yet finished (stand-in helper for the frame loop).</summary>
		internal static int PendingCount
		{
			get { return Volatile.Read(ref pendingCount); }
		}

		/// <summary>Blocks (real time, at most maxMilliseconds) until no network request is running; true when none is (stand-in helper).</summary>
		internal static bool WaitForPending(int maxMilliseconds)
		{
			System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
			while (PendingCount > 0)
			{
				if (watch.ElapsedMilliseconds >= maxMilliseconds)
				{
					return false;
				}
				Thread.Sleep(1);
			}
			return true;
		}

		async Task Send(string url, byte[] postData, Dictionary<string, string> headers, CancellationToken token)
		{
			Dictionary<string, string> responseHeadersRead = new Dictionary<string, string>();
			MemoryStream body = new MemoryStream();
			string err = null;
			try
			{
				using (HttpRequestMessage request = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url))
				{
					bool hasContentType = false;
					if (postData != null)
					{
						request.Content = new ByteArrayContent(postData);
					}
					if (headers != null)
					{
						foreach (KeyValuePair<string, string> h in headers)
						{
							bool contentHeader = h.Key.StartsWith("Content-", StringComparison.OrdinalIgnoreCase);
							if (contentHeader && request.Content != null)
							{
								if (string.Equals(h.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								hasContentType |= string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase);
								request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
							}
							else if (!contentHeader)
							{
								request.Headers.TryAddWithoutValidation(h.Key, h.Value);
							}
						}
					}
					if (request.Content != null && !hasContentType)
					{
						request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/x-www-form-urlencoded");
					}
					using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
					{
						responseHeadersRead["STATUS"] = "HTTP/" + response.Version + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
						foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
						{
							responseHeadersRead[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						}
						foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
						{
							responseHeadersRead[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
						}
						long? length = response.Content.Headers.ContentLength;
						using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
						{
							byte[] buffer = new byte[16384];
							int n;
							while ((n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
							{
								body.Write(buffer, 0, n);
								received = (int)body.Length;
								if (length.HasValue && length.Value > 0)
								{
									progressValue = Math.Min(0.99f, (float)body.Length / length.Value);
								}
							}
						}
						if (!response.IsSuccessStatusCode)
						{
							err = (int)response.StatusCode + " " + response.ReasonPhrase;
						}
					}
				}
			}
			catch (OperationCanceledException)
			{
				err = token.IsCancellationRequested ? "Request aborted" : "Request timeout";
			}
			catch (HttpRequestException e)
			{
				err = "Cannot connect to destination host (" + (e.InnerException != null ? e.InnerException.Message : e.Message) + ")";
			}
			catch (Exception e)
			{
				err = e.Message;
			}
			Complete(body.ToArray(), err, responseHeadersRead);
		}

		void Complete(byte[] bytes, string err, Dictionary<string, string> headers)
		{
			if (cacheVersion != null && err == null)
			{
				if (AssetBundle.IsBundleData(bytes))
				{
					try
					{
						Caching.Write(requestUrl, cacheVersion, bytes);
					}
					catch (Exception e)
					{
						Debug.LogWarning("Caching " + requestUrl + " failed: " + e.Message);
					}
				}
				else
				{
					err = "The data downloaded from " + requestUrl + " is not a valid AssetBundle";
				}
			}
			Finish(bytes, err, headers);
		}

		void Finish(byte[] bytes, string err, Dictionary<string, string> headers)
		{
			data = bytes ?? new byte[0];
			errorText = err;
			headersReceived = headers;
			received = data.Length;
			progressValue = 1f;
			done = true;
		}

		/// <summary>True while the request is running.</summary>
		public override bool keepWaiting
		{
			get { return !done; }
		}

		/// <summary>True once the request has finished (with or without an error).</summary>
		public bool isDone
		{
			get { return done; }
		}

		/// <summary>Download progress between 0 and 1.</summary>
		public float progress
		{
			get { return done ? 1f : progressValue; }
		}

		/// <summary>Null when the request succeeded; otherwise the error (for HTTP errors "&lt;code&gt; &lt;reason&gt;").</summary>
		public string error
		{
			get { return done ? errorText : null; }
		}

		/// <summary>The received body (empty until done).</summary>
		public byte[] bytes
		{
			get { return done ? data : new byte[0]; }
		}

		/// <summary>The received body as UTF-8 text (empty until done).</summary>
		public string text
		{
			get
			{
				if (!done)
				{
					return string.Empty;
				}
				if (textCache == null)
				{
					int skip = (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) ? 3 : 0;
					textCache = Encoding.UTF8.GetString(data, skip, data.Length - skip);
				}
				return textCache;
			}
		}

		/// <summary>The body read as an asset bundle (the same object on every read); null until done, on error, or when not a bundle.</summary>
		public AssetBundle assetBundle
		{
			get
			{
				if (!done || !string.IsNullOrEmpty(errorText))
				{
					return null;
				}
				if (!bundleRead)
				{
					bundleRead = true;
					bundle = AssetBundle.LoadFromMemory(data);
					if (bundle != null && string.IsNullOrEmpty(bundle.name))
					{
						bundle.name = requestUrl;
					}
				}
				return bundle;
			}
		}

		/// <summary>Thread priority of the download (plain state).</summary>
		public ThreadPriority threadPriority { get; set; } = ThreadPriority.Normal;

		/// <summary>Aborts a running request.</summary>
		public void Dispose()
		{
			if (!done)
			{
				cancel.Cancel();
			}
		}

		/// <summary>URL-escapes a string as UTF-8 (space becomes '+').</summary>
		public static string EscapeURL(string s)
		{
			return EscapeURL(s, Encoding.UTF8);
		}

		/// <summary>URL-escapes a string in an encoding (space becomes '+').</summary>
		public static string EscapeURL(string s, Encoding e)
		{
			if (s == null)
			{
				return null;
			}
			StringBuilder sb = new StringBuilder();
			foreach (byte b in (e ?? Encoding.UTF8).GetBytes(s))
			{
				char c = (char)b;
				if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~')
				{
					sb.Append(c);
				}
				else if (c == ' ')
				{
					sb.Append('+');
				}
				else
				{
					sb.Append('%').Append(b.ToString("X2"));
				}
			}
			return sb.ToString();
		}

		/// <summary>Decodes %XX escapes and '+' (as UTF-8).</summary>
		public static string UnEscapeURL(string s)
		{
			return UnEscapeURL(s, Encoding.UTF8);
		}

		/// <summary>Decodes %XX escapes and '+' in an encoding; malformed escapes are kept as written.</summary>
		public static string UnEscapeURL(string s, Encoding e)
		{
			if (s == null)
			{
				return null;
			}
			if (s.IndexOf('%') < 0 && s.IndexOf('+') < 0)
			{
				return s;
			}
			List<byte> bytesOut = new List<byte>();
			byte[] raw = Encoding.UTF8.GetBytes(s);
			for (int i = 0; i < raw.Length; i++)
			{
				int hi, lo;
				if (raw[i] == '%' && i + 2 < raw.Length && (hi = HexValue(raw[i + 1])) >= 0 && (lo = HexValue(raw[i + 2])) >= 0)
				{
					bytesOut.Add((byte)(hi * 16 + lo));
					i += 2;
				}
				else
				{
					bytesOut.Add(raw[i] == '+' ? (byte)' ' : raw[i]);
				}
			}
			return (e ?? Encoding.UTF8).GetString(bytesOut.ToArray());
		}

		static int HexValue(byte b)
		{
			if (b >= '0' && b <= '9')
			{
				return b - '0';
			}
			if (b >= 'a' && b <= 'f')
			{
				return b - 'a' + 10;
			}
			if (b >= 'A' && b <= 'F')
			{
				return b - 'A' + 10;
			}
			return -1;
		}
	}
}
