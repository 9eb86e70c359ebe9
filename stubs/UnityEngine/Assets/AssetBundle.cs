// Stand-in for the Unity engine's AssetBundle and AssetBundleRequest: a plain-text bundle of named text, prefab and art assets.
//
// Bundle text format (the files the CDN replacement serves from Assets/Cdn/; read by WWW.assetBundle,
// AssetBundle.LoadFromMemory and AssetBundle.LoadFromFile):
//   * Line 1 is the header `#bundle [name]`; data without it is not a bundle (null).
//   * `#asset <path> [TypeName]` starts an asset; the lines up to the next `#asset` line are its body
//     (lines joined with "\n"). Asset names are lower-cased, e.g. `#asset assets/data/design/data/patches/base.json`.
//   * The kind is TypeName when given (TextAsset, GameObject, AssetBundleManifest, or an art type such as
//     Sprite/Texture2D/Material/AnimationClip = a blank placeholder), else GameObject for a `.prefab` path
//     (body in the prefab text format, see PrefabText.cs), else TextAsset.
//   * An AssetBundleManifest body lists one bundle per line: `<bundle name> [hash=<32 hex digits>] [deps=a,b]`.
// Example:
//   #bundle data
//   #asset assets/data/ui/data_sprites.json
//   {}
//   #asset assets/data/ui/prefab/hud/ui_hud.prefab
//   ui_hud: Canvas
//       xp_text: Text
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// A loaded bundle of assets. Loading an asset twice returns the same object until Unload.
	/// </summary>
	public class AssetBundle : Object
	{
		sealed class Entry
		{
			internal string Path;
			internal string Body;
			internal Type DeclaredType;
		}

		readonly List<Entry> entries = new List<Entry>();
		readonly Dictionary<string, Object> loadedAssets = new Dictionary<string, Object>();
		bool unloaded;

		AssetBundle()
		{
		}

		/// <summary>Reads a bundle from its text; null when the data is not a bundle.</summary>
		public static AssetBundle LoadFromMemory(byte[] binary)
		{
			return LoadFromMemory(binary, 0);
		}

		/// <summary>Reads a bundle from its text; null when the data is not a bundle.</summary>
		public static AssetBundle LoadFromMemory(byte[] binary, uint crc)
		{
			if (binary == null)
			{
				return null;
			}
			int skip = (binary.Length >= 3 && binary[0] == 0xEF && binary[1] == 0xBB && binary[2] == 0xBF) ? 3 : 0;
			return Parse(Encoding.UTF8.GetString(binary, skip, binary.Length - skip));
		}

		/// <summary>True when data starts with the bundle header (stand-in helper).</summary>
		internal static bool IsBundleData(byte[] data)
		{
			if (data == null)
			{
				return false;
			}
			int skip = (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF) ? 3 : 0;
			byte[] header = Encoding.ASCII.GetBytes("#bundle");
			if (data.Length - skip < header.Length)
			{
				return false;
			}
			for (int i = 0; i < header.Length; i++)
			{
				if (data[skip + i] != header[i])
				{
					return false;
				}
			}
			return true;
		}

		static AssetBundle Parse(string text)
		{
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			if (lines.Length == 0 || !(lines[0].Trim() == "#bundle" || lines[0].StartsWith("#bundle ")))
			{
				Debug.LogError("AssetBundle: data is not a bundle");
				return null;
			}
			AssetBundle bundle = new AssetBundle();
			bundle.name = lines[0].Substring("#bundle".Length).Trim();
			Entry current = null;
			StringBuilder body = new StringBuilder();
			int lineCount = 0;
			for (int i = 1; i <= lines.Length; i++)
			{
				bool end = i == lines.Length;
				string line = end ? null : lines[i];
				if (end || line.StartsWith("#asset ") || line.TrimEnd() == "#asset")
				{
					if (current != null)
					{
						current.Body = body.ToString();
						bundle.entries.Add(current);
					}
					if (end)
					{
						break;
					}
					string[] parts = line.Substring("#asset".Length).Trim().Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
					if (parts.Length == 0)
					{
						Debug.LogError("AssetBundle " + bundle.name + ": #asset without a name on line " + (i + 1));
						current = null;
						continue;
					}
					current = new Entry();
					current.Path = parts[0].ToLowerInvariant();
					if (parts.Length > 1)
					{
						current.DeclaredType = parts[1] == "GameObject" ? typeof(GameObject) : AssetFactory.FindType(parts[1], typeof(Object));
						if (current.DeclaredType == null)
						{
							Debug.LogError("AssetBundle " + bundle.name + ": unknown asset type " + parts[1]);
						}
					}
					body.Length = 0;
					lineCount = 0;
					continue;
				}
				if (current == null)
				{
					continue;
				}
				// The final empty line of a file ending in a newline is not part of the last body.
				if (i == lines.Length - 1 && line.Length == 0)
				{
					continue;
				}
				if (lineCount++ > 0)
				{
					body.Append('\n');
				}
				body.Append(line);
			}
			return bundle;
		}

		/// <summary>The lower-case paths of all assets in the bundle.</summary>
		public string[] GetAllAssetNames()
		{
			string[] names = new string[entries.Count];
			for (int i = 0; i < entries.Count; i++)
			{
				names[i] = entries[i].Path;
			}
			return names;
		}

		Entry Find(string name)
		{
			if (unloaded || string.IsNullOrEmpty(name))
			{
				return null;
			}
			string n = name.ToLowerInvariant();
			foreach (Entry e in entries)
			{
				if (e.Path == n)
				{
					return e;
				}
			}
			foreach (Entry e in entries)
			{
				string noExt = StripExtension(e.Path);
				if (noExt == n || AssetFactory.AssetName(e.Path) == n)
				{
					return e;
				}
			}
			return null;
		}

		static string StripExtension(string path)
		{
			int slash = path.LastIndexOf('/');
			int dot = path.LastIndexOf('.');
			return dot > slash + 1 ? path.Substring(0, dot) : path;
		}

		static Type KindOf(Entry e)
		{
			if (e.DeclaredType != null)
			{
				return e.DeclaredType;
			}
			if (e.Path.EndsWith(".prefab"))
			{
				return typeof(GameObject);
			}
			Type art = AssetFactory.ArtTypeForExtension(e.Path);
			return art ?? typeof(TextAsset);
		}

		/// <summary>Loads an asset by name, or null.</summary>
		public Object LoadAsset(string name)
		{
			return LoadAsset(name, typeof(Object));
		}

		/// <summary>Loads an asset by name as a type, or null (a prefab's component for a component type; a placeholder for an art type).</summary>
		public Object LoadAsset(string name, Type type)
		{
			Entry e = Find(name);
			if (e == null)
			{
				return null;
			}
			type = type ?? typeof(Object);
			Type kind = KindOf(e);
			if (typeof(Component).IsAssignableFrom(type))
			{
				GameObject prefab = kind == typeof(GameObject) ? LoadAsset(e.Path, typeof(GameObject)) as GameObject : null;
				return prefab == null ? null : prefab.GetComponent(type);
			}
			Type made;
			if (type == typeof(Object) || type.IsAssignableFrom(kind))
			{
				made = kind;
			}
			else if (AssetFactory.IsArtType(type) && kind != typeof(GameObject) && kind != typeof(AssetBundleManifest))
			{
				made = type;
			}
			else
			{
				return null;
			}
			string key = made.FullName + "|" + e.Path;
			Object cached;
			if (loadedAssets.TryGetValue(key, out cached) && cached != null)
			{
				return cached;
			}
			Object result;
			if (made == typeof(GameObject))
			{
				result = PrefabText.Parse(e.Body, e.Path);
			}
			else if (made == typeof(AssetBundleManifest))
			{
				result = AssetBundleManifest.Parse(e.Body, AssetFactory.AssetName(e.Path));
			}
			else if (typeof(TextAsset).IsAssignableFrom(made))
			{
				result = new TextAsset(AssetFactory.AssetName(e.Path), Encoding.UTF8.GetBytes(e.Body));
			}
			else
			{
				result = AssetFactory.CreatePlaceholder(made, AssetFactory.AssetName(e.Path));
			}
			if (result != null)
			{
				loadedAssets[key] = result;
			}
			return result;
		}

		/// <summary>Loads an asset as a type; the request is already done when returned.</summary>
		public AssetBundleRequest LoadAssetAsync(string name, Type type)
		{
			AssetBundleRequest request = new AssetBundleRequest(LoadAsset(name, type));
			request.SetDone();
			return request;
		}

		/// <summary>Frees the bundle; with true the assets loaded from it are destroyed as well.</summary>
		public void Unload(bool unloadAllLoadedObjects)
		{
			if (unloadAllLoadedObjects)
			{
				foreach (Object o in loadedAssets.Values)
				{
					if (o != null)
					{
						DestroyImmediate(o);
					}
				}
			}
			loadedAssets.Clear();
			unloaded = true;
		}
	}

	/// <summary>
	/// The result of AssetBundle.LoadAssetAsync.
	/// </summary>
	public class AssetBundleRequest : AsyncOperation
	{
		readonly Object loadedAsset;

		internal AssetBundleRequest(Object asset)
		{
			loadedAsset = asset;
		}

		/// <summary>The loaded asset, or null.</summary>
		public Object asset
		{
			get { return loadedAsset; }
		}
	}
}
