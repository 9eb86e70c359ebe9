using Boomlagoon.JSON;
using System;
using System.Collections.Generic;
using System.IO;

using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;
using Princess.Game.Server;
using Princess.Game.Asset;
using Princess.Game.Server.Google;

// The build pipeline will build Asset Bundles and store them either in Google
// from there they are pushed out to the Akamai CDN.

namespace Princess.Game.Asset
{
	/// <summary>
	/// Keys are asset names with the platform prefix removed, and each entry stores a versioned
	/// path, a version and a size.
	/// </summary>
	public class CpipeManifest : IAssetManifest, IJsonSerializable
	{
		public CpipeManifest(string platform)
		{
			Platform = platform;
		}

		public CpipeManifest(string platform,long unique, string cdnRoot)
		{
			Platform = platform;
			Unique = unique;
			CdnRoot = cdnRoot;
		}

		public int Version { get; set; }
		public string Platform { get; private set; }
		public long Unique { get; private set; }
		public string CdnRoot { get; private set; }
		public string ManifestUrl { get; private set; }

		public int EntryCount { get { return FileHashes.Count; } }

		public JSONObject ToJson()
		{
			JSONObject ret = new JSONObject();
			ret["version"] = Version.ToString();
			ret["unique"] = Unique.ToString();
			ret["cdnRoot"] = CdnRoot;
			ret["url"] = ManifestUrl;

			JSONObject paths = new JSONObject();
			ret["paths"] = paths;

			foreach (var kvp in FileHashes)
			{
				//to create the filename works as follow
				//subfolder/filenameversionnumber

				//the FileHashes key is the path within the subfolder without the version
				var entry = kvp.Value;
				var entryObj = new JSONObject();

				// Version and size are written as numbers, while version and unique at the top
				// level are written as strings; FromJson reads them back the same way.
				entryObj["v"] = (double)entry.Version;
				entryObj["s"] = (double)entry.Size;
				paths[FilenameFromAssetName(kvp.Key)] = entryObj;
			}

			return ret;
		}

		public void FromJson(JSONObject json)
		{
			// Version and unique must be numeric strings or Parse throws.
			Version = Int32.Parse((string)json["version"]);
			Unique = Int64.Parse((string)json["unique"]);
			CdnRoot = (string)json["cdnRoot"];
			ManifestUrl = (string)json["url"];

			// The table is cleared before paths are read, so a parse failure partway leaves only
			// the entries added so far.
			FileHashes.Clear();

			JSONObject paths = (JSONObject)json["paths"];
			foreach (var item in paths)
			{
				//to create the filename works as follow
				//subfolder/filenameversionnumber

				JSONObject entry = (JSONObject)item.Value;

				// The s field is read as a string and parsed; if parsing fails the size stays 0.
				long version = (long)entry["v"];
				long size = 0;
				Int64.TryParse((string)entry["s"], out size);

				// For example version 3 and key android/fx/a gives 3/android/fx/a.
				string subFolder = string.Format("{0}/{1}",version,item.Key);


				//we do need to know paths relative to its platform and asset path
				//these get used to load assets from our asset bundles
				//just trim off the platform path and we should be ok.
				string fullpath = item.Key;

				// The key is lower-cased but Platform is not, so Platform must be lower-case for
				// any entry to match.
				if ( !fullpath.ToLower().FastStartsWith(Platform) ) {
					continue;
				}


				string key = AssetNameFromFilename(fullpath);

				// Dictionary.Add throws if two paths reduce to the same asset name.
				FileHashes.Add(key, new ManifestEntry { File = subFolder,
					Version = version,
					Size = size
				});
			}
		}

		public string Entry(string name)
		{
			ManifestEntry entry = null;

			if( FileHashes.TryGetValue(name, out entry) )
			{
				return entry.File;
			}

			// A missing name logs an error and returns an empty string; EntryVersion and EntrySize
			// return 0 in that case.
			Log.Error("File not found in manifest: {0}", name );
			return string.Empty;
		}

		public long EntryVersion(string name)
		{
			ManifestEntry entry = null;

			if( FileHashes.TryGetValue(name, out entry) )
			{
				return entry.Version;
			}

			Log.Error("File not found in manifest: {0}", name );
			return 0;
		}
		
		public long EntrySize(string name)
		{
			ManifestEntry entry = null;

			if( FileHashes.TryGetValue(name, out entry) )
			{
				return entry.Size;
			}

			Log.Error("File not found in manifest: {0}", name );
			return 0;
		}

		public bool ContainsEntry(string name)
		{
			return FileHashes.ContainsKey(name);
		}

		public void AddEntry(string assetName, string fileName, string hash, long size)
		{
			FileHashes.Add(assetName, new ManifestEntry { File = fileName, Version = 0, Size = size });
		}

		//all we really need now is the name of the bucket from where we are pulling from the CDN
		public string GetAssetUrl(string filename)
		{
			// Only the last segment of CdnRoot is used as the bucket; a root ending in a slash
			// gives an empty bucket name.
			string[] root = CdnRoot.Split('/');
			string bucket = root[root.Length - 1];

			string url = GcsBucket.GetDownloadLink(bucket, filename);
			return url;
		}

		//given a manifest entry strip off the platform path
		//and return what the name of the asset would be ...
		//ie. it will give you a path that is relative to the platforms
		//subpath and is the full path to the filename that you would
		//use to for example Find the bundle where the true asset is
		//stored
		public string AssetNameFromFilename(string filename)
		{
			if (string.IsNullOrEmpty(Platform))
			{
				throw new Exception("Manifest has not been fetched!");
			}

			// Replace removes every occurrence of the platform followed by a slash, not just a
			// leading one.
			string assetName = filename.Replace(Platform + "/", string.Empty);
			return assetName;
		}

		//given an assest name for example
		//fx/blahblah
		//ie. this is the same as in the assetList.txt the bundler creates
		//this.FilenameFromAssetName returns
		//android/fx/blahblah
		//which is the key that we store these filenames in our manifest
		public string FilenameFromAssetName(string assetName)
		{
			if (string.IsNullOrEmpty(Platform))
			{
				throw new Exception("Manifest has not been fetched!");
			}

			//based on the platform the bundles where in a specific folder
			//now that we have full paths in the manifest we need to include these paths in the name
			string name = string.Format("{0}/{1}", Platform, assetName);
			return name;
		}

		private class ManifestEntry
		{
			public string File;
			public long Version;
			public long Size;
		}

		private Dictionary<string, ManifestEntry> FileHashes = new Dictionary<string, ManifestEntry>();

		public void LoadFromFileSystem(string bundleDir)
		{
			string[] files = null;
			try
			{
				// A missing directory returns quietly and leaves the manifest unchanged.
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

				// This assumes bundleDir has no trailing separator; the path is cut one character
				// past its length.
				string subPathName = file.Substring((bundleDir.Length + 1)).Replace("\\", "/");

				AddEntry(subPathName, formattedPath, "0", 0);
			}
		}
	}
}
