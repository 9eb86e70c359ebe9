// Stand-in for the Unity engine's AssetBundleManifest and Hash128: the bundle list, dependencies and hashes of a manifest bundle.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>
	/// The list of bundles of a build, read from the "AssetBundleManifest" asset of the manifest bundle.
	/// Text: one bundle per line, `&lt;name&gt; [hash=&lt;32 hex digits&gt;] [deps=a,b]` (see AssetBundle.cs).
	/// </summary>
	public class AssetBundleManifest : Object
	{
		readonly List<string> bundles = new List<string>();
		readonly Dictionary<string, Hash128> hashes = new Dictionary<string, Hash128>();
		readonly Dictionary<string, string[]> dependencies = new Dictionary<string, string[]>();

		AssetBundleManifest()
		{
		}

		internal static AssetBundleManifest Parse(string text, string name)
		{
			AssetBundleManifest manifest = new AssetBundleManifest();
			manifest.name = name;
			foreach (string raw in (text ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("//"))
				{
					continue;
				}
				string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				string bundle = parts[0];
				if (manifest.hashes.ContainsKey(bundle))
				{
					continue;
				}
				Hash128 hash = default(Hash128);
				string[] deps = new string[0];
				for (int i = 1; i < parts.Length; i++)
				{
					if (parts[i].StartsWith("hash="))
					{
						hash = Hash128.Parse(parts[i].Substring(5));
					}
					else if (parts[i].StartsWith("deps="))
					{
						deps = parts[i].Substring(5).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					}
				}
				manifest.bundles.Add(bundle);
				manifest.hashes[bundle] = hash;
				manifest.dependencies[bundle] = deps;
			}
			return manifest;
		}

		/// <summary>All bundle names, in file order.</summary>
		public string[] GetAllAssetBundles()
		{
			return bundles.ToArray();
		}

		/// <summary>All dependencies of a bundle, direct and indirect (each once, nearest first).</summary>
		public string[] GetAllDependencies(string assetBundleName)
		{
			List<string> result = new List<string>();
			Queue<string> queue = new Queue<string>();
			queue.Enqueue(assetBundleName ?? string.Empty);
			while (queue.Count > 0)
			{
				string[] deps;
				if (!dependencies.TryGetValue(queue.Dequeue(), out deps))
				{
					continue;
				}
				foreach (string d in deps)
				{
					if (d != assetBundleName && !result.Contains(d))
					{
						result.Add(d);
						queue.Enqueue(d);
					}
				}
			}
			return result.ToArray();
		}

		/// <summary>The hash of a bundle; an invalid (zero) hash when unknown or not given.</summary>
		public Hash128 GetAssetBundleHash(string assetBundleName)
		{
			Hash128 hash;
			return hashes.TryGetValue(assetBundleName ?? string.Empty, out hash) ? hash : default(Hash128);
		}
	}

	/// <summary>
	/// A 128-bit hash written as 32 hex digits.
	/// </summary>
	public struct Hash128 : IEquatable<Hash128>, IComparable<Hash128>
	{
		readonly uint u0;
		readonly uint u1;
		readonly uint u2;
		readonly uint u3;

		/// <summary>A hash from four 32-bit parts (most significant first in the text form).</summary>
		public Hash128(uint u32_0, uint u32_1, uint u32_2, uint u32_3)
		{
			u0 = u32_0;
			u1 = u32_1;
			u2 = u32_2;
			u3 = u32_3;
		}

		/// <summary>Reads up to 32 hex digits (missing digits are zero; invalid text gives the zero hash).</summary>
		public static Hash128 Parse(string hashString)
		{
			string s = (hashString ?? string.Empty).Trim();
			if (s.Length > 32)
			{
				s = s.Substring(0, 32);
			}
			s = s.PadRight(32, '0');
			uint[] parts = new uint[4];
			for (int i = 0; i < 4; i++)
			{
				if (!uint.TryParse(s.Substring(i * 8, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parts[i]))
				{
					return default(Hash128);
				}
			}
			return new Hash128(parts[0], parts[1], parts[2], parts[3]);
		}

		/// <summary>The 32 lower-case hex digits.</summary>
		public override string ToString()
		{
			return u0.ToString("x8") + u1.ToString("x8") + u2.ToString("x8") + u3.ToString("x8");
		}

		/// <inheritdoc/>
		public bool Equals(Hash128 other)
		{
			return u0 == other.u0 && u1 == other.u1 && u2 == other.u2 && u3 == other.u3;
		}

		/// <inheritdoc/>
		public override bool Equals(object obj)
		{
			return obj is Hash128 && Equals((Hash128)obj);
		}

		/// <inheritdoc/>
		public override int GetHashCode()
		{
			return (int)(u0 ^ (u1 * 31) ^ (u2 * 961) ^ (u3 * 29791));
		}

		/// <inheritdoc/>
		public int CompareTo(Hash128 other)
		{
			return u0 != other.u0 ? u0.CompareTo(other.u0)
				: u1 != other.u1 ? u1.CompareTo(other.u1)
				: u2 != other.u2 ? u2.CompareTo(other.u2)
				: u3.CompareTo(other.u3);
		}
	}
}
