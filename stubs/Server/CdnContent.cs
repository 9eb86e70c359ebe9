// Stand-in for the game's CDN content build: packs plain files under Assets/ into the engine stand-in's text bundles and writes the content manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Princess.Server
{
	/// <summary>
	/// The content the CDN replacement serves, read from an Assets folder on every request (so edits show at once).
	/// <list type="bullet">
	/// <item><c>Cdn/bundles.txt</c>: one bundle a line, <c>&lt;bundle name&gt;: &lt;glob&gt; &lt;glob&gt; ...</c>; globs are paths
	/// relative to Assets/ with <c>*</c> (within a folder) and <c>**</c> (any folders); <c>#</c> starts a comment.</item>
	/// <item>A bundle is the bundle text format of the engine stand-in (stubs/UnityEngine/Assets/AssetBundle.cs): each matched
	/// file becomes <c>#asset assets/&lt;path&gt;</c> (lower-cased) with the file's text as body.</item>
	/// <item>The manifest bundle <c>android</c> holds the asset <c>AssetBundleManifest</c>: one line per bundle,
	/// <c>&lt;name&gt; hash=&lt;md5 of the bundle&gt;</c>.</item>
	/// <item>The content manifest (CpipeManifest JSON) is <c>Cdn/manifest.json</c> with <c>cdnRoot</c> set to the served root
	/// and <c>paths</c> filled in: <c>"android/&lt;bundle&gt;": {"v": version, "s": "size"}</c> for the manifest bundle and every
	/// listed bundle; the version is taken from the bundle's contents, so a changed bundle gets a new cache version.</item>
	/// </list>
	/// </summary>
	public class CdnContent
	{
		/// <summary>The platform folder of the manifest keys (the game always asks for android).</summary>
		public const string Platform = "android";

		/// <summary>Name of the manifest bundle (holds the AssetBundleManifest asset).</summary>
		public const string ManifestBundleName = "android";

		readonly string assetsPath;

		/// <summary>Content read from an Assets folder (the one holding Cdn/ and Resources/).</summary>
		public CdnContent(string assetsPath)
		{
			this.assetsPath = Path.GetFullPath(assetsPath);
		}

		/// <summary>The Cdn folder (Assets/Cdn).</summary>
		public string CdnPath
		{
			get { return Path.Combine(assetsPath, "Cdn"); }
		}

		/// <summary>Bundle names and their globs from Cdn/bundles.txt, in file order (empty when the file is missing).</summary>
		public List<KeyValuePair<string, string[]>> ReadBundleList()
		{
			List<KeyValuePair<string, string[]>> result = new List<KeyValuePair<string, string[]>>();
			string file = Path.Combine(CdnPath, "bundles.txt");
			if (!File.Exists(file))
			{
				return result;
			}
			foreach (string raw in File.ReadAllLines(file))
			{
				string line = raw;
				int hash = line.IndexOf('#');
				if (hash >= 0)
				{
					line = line.Substring(0, hash);
				}
				line = line.Trim();
				int colon = line.IndexOf(':');
				if (colon <= 0)
				{
					continue;
				}
				string name = line.Substring(0, colon).Trim();
				string[] globs = line.Substring(colon + 1).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				result.Add(new KeyValuePair<string, string[]>(name, globs));
			}
			return result;
		}

		/// <summary>The text of a bundle, or null when no such bundle is listed.</summary>
		public byte[] PackBundle(string name)
		{
			if (name == ManifestBundleName)
			{
				return PackManifestBundle();
			}
			foreach (KeyValuePair<string, string[]> bundle in ReadBundleList())
			{
				if (bundle.Key == name)
				{
					return Pack(name, bundle.Value);
				}
			}
			return null;
		}

		byte[] Pack(string name, string[] globs)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("#bundle ").Append(name).Append('\n');
			foreach (string relative in MatchFiles(globs))
			{
				string text = File.ReadAllText(Path.Combine(assetsPath, relative)).Replace("\r\n", "\n");
				sb.Append("#asset assets/").Append(relative.ToLowerInvariant()).Append('\n');
				sb.Append(text);
				if (!text.EndsWith("\n"))
				{
					sb.Append('\n');
				}
			}
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		byte[] PackManifestBundle()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("#bundle ").Append(ManifestBundleName).Append('\n');
			sb.Append("#asset AssetBundleManifest AssetBundleManifest\n");
			foreach (KeyValuePair<string, string[]> bundle in ReadBundleList())
			{
				sb.Append(bundle.Key).Append(" hash=").Append(Md5Hex(Pack(bundle.Key, bundle.Value))).Append('\n');
			}
			return Encoding.UTF8.GetBytes(sb.ToString());
		}

		/// <summary>Files under Assets/ matching any glob: paths relative to Assets/ with '/' separators, sorted, each once.</summary>
		public List<string> MatchFiles(string[] globs)
		{
			List<Regex> patterns = new List<Regex>();
			foreach (string glob in globs)
			{
				patterns.Add(GlobToRegex(glob));
			}
			List<string> result = new List<string>();
			if (!Directory.Exists(assetsPath))
			{
				return result;
			}
			foreach (string file in Directory.GetFiles(assetsPath, "*", SearchOption.AllDirectories))
			{
				string relative = Path.GetRelativePath(assetsPath, file).Replace('\\', '/');
				if (relative.EndsWith(".meta", StringComparison.OrdinalIgnoreCase))
				{
					continue;
				}
				foreach (Regex r in patterns)
				{
					if (r.IsMatch(relative))
					{
						result.Add(relative);
						break;
					}
				}
			}
			result.Sort(StringComparer.Ordinal);
			return result;
		}

		static Regex GlobToRegex(string glob)
		{
			StringBuilder sb = new StringBuilder("^");
			string g = glob.Replace('\\', '/').TrimStart('/');
			for (int i = 0; i < g.Length; i++)
			{
				char c = g[i];
				if (c == '*' && i + 1 < g.Length && g[i + 1] == '*')
				{
					i++;
					if (i + 1 < g.Length && g[i + 1] == '/')
					{
						i++;
						sb.Append("(?:.*/)?");
					}
					else
					{
						sb.Append(".*");
					}
				}
				else if (c == '*')
				{
					sb.Append("[^/]*");
				}
				else if (c == '?')
				{
					sb.Append("[^/]");
				}
				else
				{
					sb.Append(Regex.Escape(c.ToString()));
				}
			}
			sb.Append('$');
			return new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// The content manifest JSON: Cdn/manifest.json with cdnRoot and paths filled in; null when Cdn/manifest.json is missing.
		/// </summary>
		public string BuildManifest(string cdnRoot)
		{
			string template = Path.Combine(CdnPath, "manifest.json");
			if (!File.Exists(template))
			{
				return null;
			}
			string text = File.ReadAllText(template).Trim();
			int close = text.LastIndexOf('}');
			if (!text.StartsWith("{") || close < 0)
			{
				return null;
			}
			StringBuilder paths = new StringBuilder();
			List<string> names = new List<string>();
			names.Add(ManifestBundleName);
			foreach (KeyValuePair<string, string[]> bundle in ReadBundleList())
			{
				names.Add(bundle.Key);
			}
			foreach (string name in names)
			{
				byte[] data = PackBundle(name);
				if (paths.Length > 0)
				{
					paths.Append(",\n");
				}
				paths.Append("    \"").Append(Platform).Append('/').Append(name).Append("\": { \"v\": ")
					.Append(VersionOf(data)).Append(", \"s\": \"").Append(data.Length).Append("\" }");
			}
			string body = text.Substring(1, close - 1).Trim();
			StringBuilder sb = new StringBuilder("{\n");
			if (body.Length > 0)
			{
				sb.Append("  ").Append(body).Append(",\n");
			}
			sb.Append("  \"cdnRoot\": \"").Append(cdnRoot).Append("\",\n");
			sb.Append("  \"paths\": {\n").Append(paths).Append("\n  }\n}\n");
			return sb.ToString();
		}

		/// <summary>A positive version number taken from the contents.</summary>
		public static int VersionOf(byte[] data)
		{
			byte[] md5 = MD5.HashData(data);
			int v = (int)(BitConverter.ToUInt32(md5, 0) & 0x7FFFFFFF);
			return v == 0 ? 1 : v;
		}

		static string Md5Hex(byte[] data)
		{
			return Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant();
		}
	}
}
