// Stand-in for the Unity engine's Caching: the versioned disk cache of downloaded asset bundles, kept in PersistentDataPath/Caching.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// The cache WWW.LoadFromCacheOrDownload uses: one folder per URL (without its query string), one file per version.
	/// </summary>
	public static class Caching
	{
		static readonly object fileLock = new object();

		/// <summary>Seconds an unused bundle may stay cached (plain state).</summary>
		public static int expirationDelay { get; set; } = 150 * 24 * 60 * 60;

		/// <summary>Bytes the cache may use (plain state; nothing is evicted).</summary>
		public static long maximumAvailableDiskSpace { get; set; } = long.MaxValue;

		/// <summary>Whether caching is enabled.</summary>
		public static bool enabled { get; set; } = true;

		/// <summary>The cache folder.</summary>
		internal static string CacheFolder
		{
			get { return Path.Combine(EngineHost.PersistentDataPath ?? ".", "Caching"); }
		}

		/// <summary>True when that version of the URL is in the cache.</summary>
		public static bool IsVersionCached(string url, int version)
		{
			lock (fileLock)
			{
				return enabled && File.Exists(FileFor(url, version.ToString()));
			}
		}

		/// <summary>Deletes every cached bundle; true on success.</summary>
		public static bool CleanCache()
		{
			lock (fileLock)
			{
				try
				{
					if (Directory.Exists(CacheFolder))
					{
						Directory.Delete(CacheFolder, true);
					}
					return true;
				}
				catch (IOException)
				{
					return false;
				}
				catch (UnauthorizedAccessException)
				{
					return false;
				}
			}
		}

		/// <summary>The cache file of a URL and version (the query string is not part of the key).</summary>
		internal static string FileFor(string url, string version)
		{
			string key = url ?? string.Empty;
			int query = key.IndexOf('?');
			if (query >= 0)
			{
				key = key.Substring(0, query);
			}
			key = WWW.UnEscapeURL(key);
			StringBuilder hex = new StringBuilder();
			using (SHA1 sha = SHA1.Create())
			{
				foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(key)))
				{
					hex.Append(b.ToString("x2"));
				}
			}
			return Path.Combine(Path.Combine(CacheFolder, hex.ToString()), version);
		}

		/// <summary>Reads a cached version, or null.</summary>
		internal static byte[] Read(string url, string version)
		{
			lock (fileLock)
			{
				string file = FileFor(url, version);
				return enabled && File.Exists(file) ? File.ReadAllBytes(file) : null;
			}
		}

		/// <summary>Stores a version, replacing the other versions of the URL.</summary>
		internal static void Write(string url, string version, byte[] data)
		{
			if (!enabled)
			{
				return;
			}
			lock (fileLock)
			{
				string file = FileFor(url, version);
				string dir = Path.GetDirectoryName(file);
				if (Directory.Exists(dir))
				{
					foreach (string old in Directory.GetFiles(dir))
					{
						File.Delete(old);
					}
				}
				Directory.CreateDirectory(dir);
				File.WriteAllBytes(file, data);
			}
		}
	}
}
