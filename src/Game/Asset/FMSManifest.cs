using Boomlagoon.JSON;
using System;
using System.Collections.Generic;
using System.IO;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;
using Princess.Game.Server;
using Princess.Game.Asset;

namespace Princess.Game.Asset
{
	/// <summary>
	/// This establishes a schema for the asset manifests.
	/// 
	/// {
	///   "cdn_roots": [
	///     "https://cdn.example/files/manifest-assets"
	///   ],
	///   "uri_format": "{root}/{environment}/{relativePath}/{filename}",
	///   "environment": "fms-prod",
	///   "version": 1,
	///   "hashes": {
	///     "android/assets_valid.txt": "6e7714f15875c55f92d7e2a4d5e2f46d48cf3aaf",
	///     "android/blah/blah/bundle1.unity3d": "829fb22228fe879586c68f9292f2beea801140c6",
	///     "android/blah/blah/bundle2.unity3d": "c19f6190b9e627756ccd162c58ae1da2a8b298bf",
	///     "android/blah/blah/bundle.unity3d": "c19f6190b9e627756ccd162c58ae1da2a8b298bf",
	///     "assets.txt": "f947e375d2ae619e2eafa0a7080f451b72aa36aa",
	///     "assets_test.txt": "44fe7fdf18ebc2fa11e53a8d93ddb5314d41a41c",
	///     "android/based.epub.real": "b6fd573ef3b481148c3547ae66c87ab24f18eb9d",
	///     "android/based.epub": "86f4b120bf9af0f2c7a34f9a90b7692d13686c12"
	///   }
	/// }
	/// </summary>
	public class FMSManifest : IAssetManifest, IJsonSerializable
	{
		public FMSManifest(string platform)
		{
		    Platform = platform;
			// An empty root is present until FromJson fills the lists, so GetAssetUrl can index
			// [0] before a manifest is loaded.
			CdnRoots.Add(string.Empty);
			SecureCdnRoots.Add(string.Empty);
		}

		public int Version {get;set;}
		public string Platform {get; private set;}

		public int EntryCount { get { return FileHashes.Count; } }

		public JSONObject ToJson()
		{
			JSONObject ret = new JSONObject();
			
			JSONArray cdnRootsArray = new JSONArray();
			foreach(string root in CdnRoots)
			{
				cdnRootsArray.Add (root);
			}

			JSONArray cdnSecureRootsArray = new JSONArray();
			foreach(string root in SecureCdnRoots)
			{
				cdnSecureRootsArray.Add (root);
			}
			
			ret["cdn_roots"] = cdnRootsArray;
			ret["secure_cdn_roots"] = cdnSecureRootsArray;
			
			ret["uri_format"] = uri_format;
			
			ret["environment"] = environment;
			
			ret["version"] = (double)Version;
			
			
			JSONObject hashesJson = new JSONObject();
			foreach(KeyValuePair<string, ManifestEntry> kv in FileHashes)
			{
				hashesJson[Platform + "/" + kv.Key] = kv.Value.Hash;
			}
			
			ret["hashes"] = hashesJson;
			
			return ret;
		}

		public void FromJson(JSONObject json)
		{
			// Only hashes whose key starts with the platform are kept, stored under the name with
			// the platform removed.
			FileHashes.Clear();
			JSONObject hashes = (JSONObject)json["hashes"];
			foreach (var item in hashes)
			{
				ManifestEntry entry = new ManifestEntry(item.Key, (string)item.Value);

				string filename = item.Key;
				
				// Does not match platform? Skip it.
				if( !filename.ToLower().FastStartsWith(Platform) )
				{
					continue;
				}
				
				string key = AssetNameFromFilename(filename);
				
				// Add throws if two keys reduce to the same asset name.
				FileHashes.Add(key, entry);
			}
			
			CdnRoots.Clear ();
			JSONArray rootArray = (JSONArray)json["cdn_roots"];
			foreach(JSONValue root in rootArray)
			{
				CdnRoots.Add ((string)root);
			}

			//make sure we have the parms for our secure CDN
			if (json.ContainsKey("secure_cdn_roots")) {
				SecureCdnRoots.Clear();
				JSONArray secureRootArray = (JSONArray)json["secure_cdn_roots"];
				foreach(JSONValue root in secureRootArray)	{
					SecureCdnRoots.Add ((string)root);
				}
			}

			uri_format = (string)json["uri_format"];
			
			environment = (string)json["environment"];			
			// Version is read as a number here, unlike the string form in the other manifest.
			Version = (int)json["version"];		
		}

		public string Entry(string name)
		{
			ManifestEntry entry =  null;
			FileHashes.TryGetValue(name, out entry);

			//return string.Empty if we didnt find the entry
			if (entry == null) {
				return string.Empty;
			}

			return entry.File;
		}

		public long EntryVersion(string name)
		{
			//the FMS server ignores versions
			return 1;
		}

		public long EntrySize(string name)
		{
			return 0;
		}

		private string Hash(string name)
		{
			ManifestEntry entry =  null;
			FileHashes.TryGetValue(name, out entry);
			// An unknown name leaves entry null and the Hash access throws.
			return entry.Hash;
		}

		public bool ContainsEntry(string name)
		{
			return FileHashes.ContainsKey(name);
		}

		public void AddEntry(string assetName, string fileName, string hash, long size)
		{
			ManifestEntry entry = new ManifestEntry(fileName, hash);
			FileHashes.Add(assetName, entry);
		}

		public string GetAssetUrl(string name)
		{
			string url = uri_format;
			string relativePath = name;
			string filename = Path.GetFileName(name);

			//we are going to use secure CDN from now on
			url = url.Replace("{root}", SecureCdnRoots[0]);
			url = url.Replace("{environment}", environment);
			url = url.Replace("{relativePath}", relativePath);
			// When the format has {hash}, the hash is looked up by asset name, so name must be a
			// platform-prefixed filename that is in the manifest.
			if (url.Contains("{hash}"))
			{
				url = url.Replace("{hash}", Hash(AssetNameFromFilename(name)));
			}
			url = url.Replace("{filename}", filename);
			// Placeholders missing from uri_format are left untouched; unknown placeholders stay
			// in the URL.
			url = url.Replace("{codename}", "princess");
			url = url.Replace("{platform}", Platform);

			return url;
		}

		public string AssetNameFromFilename(string filename)
		{
			if (string.IsNullOrEmpty(Platform))
			{
				throw new Exception("Manifest has not been fetched!");
			}

			string assetName = filename.Replace(Platform + "/", string.Empty);
			return assetName;
		}

		// In editor we load from our app bundle paths, but bundles we load the entirity of the path
		// of the built asset bundle path. This makes sure that it only includes those files.
		public void LoadFromFileSystem(string bundleDir)
		{
			string[] files = null;
			try
			{
				files = Directory.GetFiles(bundleDir, "*", SearchOption.AllDirectories);
			}
			catch (DirectoryNotFoundException)
			{
				return;
			}

			if (files == null)
			{
				Log.Error("No bundle files found at {0}", bundleDir);
				return;
			}

			foreach (string file in files)
			{
				// Skip if there is an file extension, likely a .manifest
				if (!string.IsNullOrEmpty(Path.GetExtension(file)))
				{
					continue;
				}

				Log.Info("Bundle file found: {0}", file);

				string fullPathFromDrive = System.IO.Path.GetFullPath(file);

				string formattedPath = fullPathFromDrive.Replace("\\", "/");

				// As above, bundleDir must not end in a separator or the first path character is
				// lost.
				string subPathName = file.Substring((bundleDir.Length + 1)).Replace("\\", "/");

				AddEntry(subPathName, formattedPath, "0", 0);
			}
		}

		private class ManifestEntry
		{
			public ManifestEntry(string file, string hash)
			{
				File = file;
				Hash = hash  ;
			}

			public string File;
			public string Hash;
		}

		//the actual assets
		private Dictionary<string, ManifestEntry> FileHashes = new Dictionary<string, ManifestEntry>();
		//possibile CDN roots for all of our products
		public List<string> CdnRoots = new List<string>();
		public List<string> SecureCdnRoots = new List<string>();

		//how the products craft the paths
		public string uri_format = string.Empty;
		public string environment = string.Empty;
	}
}
