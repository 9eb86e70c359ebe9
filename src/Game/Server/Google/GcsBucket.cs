/*
 * Reads from a cloud storage bucket over HTTP, asking GoogleOAuthHelper for a token before each
 * request and adding it to the URL as access_token. ReadBucket lists the bucket and fills
 * fileContents with name to mediaLink pairs. ReadJsonFile and the asset bundle readers use a
 * listed link when there is one and otherwise build a download link, so calling ReadBucket first
 * is optional. Each read reports through a callback whose error string is empty on success.
 */
using System.Collections.Generic;
using System.Text;
using Boomlagoon.JSON;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Dispatcher;
using static Princess.Utils.RequestDispatcher;

namespace Princess.Game.Server.Google
{
	/// <summary>
	/// Represents a Google Cloud Storage Bucket. All of these calls are read-only.
	/// </summary>
	public class GcsBucket
	{
		/// <summary>
		/// Source of every access token; each request below asks it for one before sending.
		/// </summary>
		private GoogleOAuthHelper		auth;
		private string					bucketName;
		
		/// <summary>
		/// Maps object name to its listed mediaLink; it stays empty until ReadBucket parses a
		/// listing.
		/// </summary>
		private Dictionary<string, string> fileContents;
		
		public GcsBucket(GoogleOAuthHelper auth, string bucketName)
		{
			this.auth = auth;
			this.bucketName = bucketName;
			
			this.fileContents = new Dictionary<string, string>();
		}
		
		public void ReadBucket(System.Action<string> callback)
		{			
			// The token must come first because the listing URL carries it as a query parameter.
			auth.GetAuthToken( (string token) =>
			{
				string url = "https://www.googleapis.com/storage/v1/b/" + bucketName + "/o?access_token=" + token;
				
				Service.Get<ICore>().NetDispatcher.Start(new WebRequest(url, (IRequest request) =>
				{
					string err = string.Empty;

					if (!string.IsNullOrEmpty(request.Error))
					{
						err = string.Format("Error reading bucket {0}: {1}, tries: {2}", bucketName, request.Error, request.StartAttempts);
					}
					else
					{
						string result = (string)request.Result;
						
						JSONObject json;
						
						// A thrown parse error is folded into null so the single null check below
						// covers it.
						try
						{
							json = JSONObject.Parse(result);
						}
						catch
						{
							json = null;
						}
						
						if (json == null)
						{							
							err = string.Format("Unable to parse bucket info {0}: {1}", bucketName, result);
						}
						else
						{
							ParseResult(json);
						}
					}
					
					// The callback runs on every outcome; err is empty on success and otherwise
					// holds the message built above.
					if (callback != null)
					{
						callback(err);
					}
				}));
			}, 3600);
		}
		
		private void ParseResult(JSONObject result)
		{
			JSONArray items = result.GetArray("items");
			// A listing without an items array leaves fileContents unchanged.
			if (items == null)
			{
				return;
			}

			foreach (JSONValue json in items)
			{
				fileContents.Add((string)json.Obj["name"], (string)json.Obj["mediaLink"]);
			}
		}
		
		/// <summary>
		/// Escapes only slashes, so "ui/menu.json" becomes "ui%2Fmenu.json" and the name stays one
		/// path segment.
		/// </summary>
		public static string UrlEncode(string str)
		{
			return str.Replace("/", "%2F");
		}

		public static string GetDownloadLink(string bucket, string filename)
		{
			string fn = UrlEncode(filename);
			// The link ends with the alt=media query, which is why the readers append the token
			// with an ampersand.
			StringBuilder sb = new StringBuilder("https://www.googleapis.com/download/storage/v1/b/");
			sb.Append(bucket);
			sb.Append("/o/");
			sb.Append(fn);
			sb.Append("?alt=media");

			return sb.ToString();
		}
		
		public string GetDownloadLink(string filename)
		{
			return GetDownloadLink(bucketName, filename);
		}
		
		public void GetAuthToken(System.Action<string> callback)
		{
			auth.GetAuthToken( (token) =>
			{
				callback(token);
			}, 3600);
		}
		
		public void ReadJsonFile(string filename, System.Action<JSONObject, string> callback)
		{
			string url = string.Empty;
			// A name from the last listing wins; otherwise the link is built from the bucket name.
			if (fileContents != null)
			{
				fileContents.TryGetValue(filename, out url);
			}
			
			if (string.IsNullOrEmpty(url))
			{
				url = GetDownloadLink(filename);
			}
			
			auth.GetAuthToken( (token) =>
			{
				string authedUrl = string.Format("{0}&access_token={1}", url, token);
				
				Service.Get<ICore>().NetDispatcher.Start(new WebRequest(authedUrl, (IRequest request) =>
				{
					string err = string.Empty;
					JSONObject json = null;
					if (!string.IsNullOrEmpty(request.Error))
					{
						err = string.Format("Error reading file {0} from bucket {1}: {2}, tries: {3}", filename, bucketName, request.Error, request.StartAttempts);
					}
					else
					{
						string result = (string)request.Result;

						// A parse failure is only logged: json stays null and err stays empty, so
						// callers need to check both.
						try
						{
							json = JSONObject.Parse(result);
						}
						catch
						{
							Log.Error("Parse failure for: {0}",result);
						}
					}
					
					if (callback != null)
					{
						callback(json, err);
					}
				}));
			}, 3600);
		}
		
		/// <summary>
		/// Passes version 0, taking the plain download path.
		/// </summary>
		public void ReadAssetBundleFile(string filename, System.Action<UnityEngine.AssetBundle, string> callback)
		{
			ReadCachedAssetBundleFile(filename, 0, callback);
		}		

		/// <summary>
		/// Version 0 uses a plain web request; any other version goes through the versioned cached
		/// download request.
		/// </summary>
		public void ReadCachedAssetBundleFile(string filename, int version, System.Action<UnityEngine.AssetBundle, string> callback)
		{
			string url = string.Empty;
			if (fileContents != null)
			{
				fileContents.TryGetValue(filename, out url);
			}
			
			if (string.IsNullOrEmpty(url))
			{
				url = GetDownloadLink(filename);
			}
			
			auth.GetAuthToken( (token) =>
			{
				string authedUrl = string.Format("{0}&access_token={1}", url, token);

				if (version == 0)
				{
					Service.Get<ICore>().NetDispatcher.Start(new WebRequest(authedUrl, (IRequest request) =>
					{
						ReadAssetBundleComplete(request, callback);
					}));
				}
				else
				{
					Service.Get<ICore>().NetDispatcher.Start(new Princess.Game.Asset.Loader.BundledAssetLoader.DownloadCachedVersionedRequest(authedUrl, version, (IRequest request) =>
					{
						ReadAssetBundleComplete(request, callback);
					}));
				}
			}, 3600);
		}

		/// <summary>
		/// Shared by both bundle paths. On error the bundle is null and err reads like "message,
		/// tries: 2". On success the request must be a WebRequest, or an InvalidOperationException
		/// is thrown before the callback runs.
		/// </summary>
		private void ReadAssetBundleComplete(IRequest request, System.Action<UnityEngine.AssetBundle, string> callback)
		{
			string err = string.Empty;
			UnityEngine.AssetBundle asset = null;
			if (!string.IsNullOrEmpty(request.Error))
			{
				err = string.Format("{0}, tries: {1}", request.Error, request.StartAttempts);
			}
			else
			{
				WebRequest webRequest = request as WebRequest;
				if (webRequest == null)
				{
					throw new System.InvalidOperationException("Not a download request");
				}
				
				asset = webRequest.DownloadBundle;
			}
			
			if (callback != null)
			{
				callback(asset, err);
			}
		}
	}
}
