// Stand-in for the Unity engine's Resources and ResourceRequest: loads assets from the repo's Assets/Resources folder.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	/// <summary>
	/// Loads assets by path (no extension, case-insensitive) from EngineHost.AssetsPath + "/Resources/".
	/// A "&lt;path&gt;.prefab" file is a GameObject template in the plain-text prefab format; any other file
	/// "&lt;path&gt;" or "&lt;path&gt;.*" is a TextAsset; art types (Sprite, Texture2D, Material, AudioClip …) are
	/// blank placeholders named after the path, whether or not a file exists. Missing text or prefabs are null.
	/// Loading the same path again returns the same object.
	/// </summary>
	public static class Resources
	{
		static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

		static Resources()
		{
			// Loaded assets belong to one run: EngineHost.Reset (between tests, possibly with another AssetsPath) forgets them.
			EngineHost.Resetting += () => loaded.Clear();
		}

		/// <summary>Loads the asset at a path (a prefab first, else a text asset, else an art file as a placeholder), or null.</summary>
		public static Object Load(string path)
		{
			return Load(path, typeof(Object));
		}

		/// <summary>Loads the asset at a path as a type, or null.</summary>
		public static T Load<T>(string path) where T : Object
		{
			return Load(path, typeof(T)) as T;
		}

		/// <summary>Loads the asset at a path as a type, or null.</summary>
		public static Object Load(string path, Type systemTypeInstance)
		{
			if (string.IsNullOrEmpty(path))
			{
				return null;
			}
			Type type = systemTypeInstance ?? typeof(Object);
			path = path.Replace('\\', '/').Trim('/');
			if (typeof(Component).IsAssignableFrom(type))
			{
				GameObject prefab = Load(path, typeof(GameObject)) as GameObject;
				return prefab == null ? null : prefab.GetComponent(type);
			}
			string key = type.FullName + "|" + path;
			Object cached;
			if (loaded.TryGetValue(key, out cached) && cached != null)
			{
				return cached;
			}
			Object result = LoadUncached(path, type);
			if (result != null)
			{
				loaded[key] = result;
			}
			return result;
		}

		static Object LoadUncached(string path, Type type)
		{
			List<string> files = FindFiles(path);
			string prefabFile = files.Find(f => f.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase));
			if (AssetFactory.IsArtType(type))
			{
				return AssetFactory.CreatePlaceholder(type, AssetFactory.AssetName(path));
			}
			if ((type == typeof(GameObject) || type == typeof(Object)) && prefabFile != null)
			{
				return PrefabText.Parse(File.ReadAllText(prefabFile), prefabFile);
			}
			if (type == typeof(GameObject))
			{
				return null;
			}
			foreach (string file in files)
			{
				if (file == prefabFile)
				{
					continue;
				}
				Type art = AssetFactory.ArtTypeForExtension(file);
				if (art != null)
				{
					if (type == typeof(Object))
					{
						return AssetFactory.CreatePlaceholder(art, AssetFactory.AssetName(path));
					}
					continue;
				}
				if (type.IsAssignableFrom(typeof(TextAsset)))
				{
					return new TextAsset(AssetFactory.AssetName(path), File.ReadAllBytes(file));
				}
			}
			return null;
		}

		/// <summary>Files under Resources named "path" or "path.*", matched case-insensitively (.meta files ignored).</summary>
		static List<string> FindFiles(string path)
		{
			List<string> result = new List<string>();
			string dir = Path.Combine(EngineHost.AssetsPath ?? string.Empty, "Resources");
			string[] parts = path.Split('/');
			for (int i = 0; i < parts.Length - 1; i++)
			{
				if (!Directory.Exists(dir))
				{
					return result;
				}
				string next = null;
				string exact = Path.Combine(dir, parts[i]);
				if (Directory.Exists(exact))
				{
					next = exact;
				}
				else
				{
					foreach (string d in Directory.GetDirectories(dir))
					{
						if (string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase))
						{
							next = d;
							break;
						}
					}
				}
				if (next == null)
				{
					return result;
				}
				dir = next;
			}
			if (!Directory.Exists(dir))
			{
				return result;
			}
			string last = parts[parts.Length - 1];
			string[] entries = Directory.GetFiles(dir);
			Array.Sort(entries, StringComparer.Ordinal);
			foreach (string f in entries)
			{
				string fileName = Path.GetFileName(f);
				if (fileName.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				if (string.Equals(fileName, last, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(Path.GetFileNameWithoutExtension(fileName), last, StringComparison.OrdinalIgnoreCase))
				{
					result.Add(f);
				}
			}
			return result;
		}

		/// <summary>Loads an asset; the request is already done when returned.</summary>
		public static ResourceRequest LoadAsync(string path)
		{
			return LoadAsync(path, typeof(Object));
		}

		/// <summary>Loads an asset as a type; the request is already done when returned.</summary>
		public static ResourceRequest LoadAsync(string path, Type type)
		{
			ResourceRequest request = new ResourceRequest(Load(path, type));
			request.SetDone();
			return request;
		}

		/// <summary>Forgets a loaded asset, so the next Load of its path reads it again.</summary>
		public static void UnloadAsset(Object assetToUnload)
		{
			if (ReferenceEquals(assetToUnload, null))
			{
				return;
			}
			List<string> keys = new List<string>();
			foreach (KeyValuePair<string, Object> kv in loaded)
			{
				if (ReferenceEquals(kv.Value, assetToUnload))
				{
					keys.Add(kv.Key);
				}
			}
			foreach (string k in keys)
			{
				loaded.Remove(k);
			}
		}

		/// <summary>Nothing to free in the stand-in; returns a finished operation.</summary>
		public static AsyncOperation UnloadUnusedAssets()
		{
			AsyncOperation op = new AsyncOperation();
			op.SetDone();
			return op;
		}
	}

	/// <summary>
	/// The result of Resources.LoadAsync.
	/// </summary>
	public class ResourceRequest : AsyncOperation
	{
		readonly Object loadedAsset;

		internal ResourceRequest(Object asset)
		{
			loadedAsset = asset;
		}

		/// <summary>The loaded asset, or null when the path holds none.</summary>
		public Object asset
		{
			get { return loadedAsset; }
		}
	}
}
