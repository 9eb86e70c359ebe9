// Stand-in for the Unity engine's PlayerPrefs: key/value preferences kept in PlayerPrefs.txt under the persistent data path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
	/// <summary>
	/// Preferences stored in a text file (one "type TAB key TAB value" line each, escaped), loaded lazily and written on every change and on Save.
	/// </summary>
	public static class PlayerPrefs
	{
		static readonly object sync = new object();
		static Dictionary<string, object> values;

		/// <summary>Path of the file (under Application.persistentDataPath).</summary>
		public static string FilePath
		{
			get { return Path.Combine(EngineHost.PersistentDataPath, "PlayerPrefs.txt"); }
		}

		static Dictionary<string, object> Values
		{
			get
			{
				if (values == null)
				{
					values = Load();
				}
				return values;
			}
		}

		/// <summary>Stores a string.</summary>
		public static void SetString(string key, string value)
		{
			Set(key, value ?? "");
		}

		/// <summary>Stores an integer.</summary>
		public static void SetInt(string key, int value)
		{
			Set(key, value);
		}

		/// <summary>The string stored under the key, or defaultValue.</summary>
		public static string GetString(string key, string defaultValue)
		{
			object v = Get(key);
			return v is string ? (string)v : defaultValue;
		}

		/// <summary>The string stored under the key, or "".</summary>
		public static string GetString(string key)
		{
			return GetString(key, "");
		}

		/// <summary>The integer stored under the key, or defaultValue.</summary>
		public static int GetInt(string key, int defaultValue)
		{
			object v = Get(key);
			return v is int ? (int)v : defaultValue;
		}

		/// <summary>The integer stored under the key, or 0.</summary>
		public static int GetInt(string key)
		{
			return GetInt(key, 0);
		}

		/// <summary>True when the key exists.</summary>
		public static bool HasKey(string key)
		{
			return Get(key) != null;
		}

		/// <summary>Removes a key.</summary>
		public static void DeleteKey(string key)
		{
			lock (sync)
			{
				if (Values.Remove(key))
				{
					Write();
				}
			}
		}

		/// <summary>Writes the preferences to the file.</summary>
		public static void Save()
		{
			lock (sync)
			{
				if (values != null)
				{
					Write();
				}
			}
		}

		/// <summary>Drops the in-memory copy; the next access reads the file again.</summary>
		internal static void ResetCache()
		{
			lock (sync)
			{
				values = null;
			}
		}

		static void Set(string key, object value)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			lock (sync)
			{
				Values[key] = value;
				Write();
			}
		}

		static object Get(string key)
		{
			if (key == null)
			{
				return null;
			}
			lock (sync)
			{
				object v;
				return Values.TryGetValue(key, out v) ? v : null;
			}
		}

		static Dictionary<string, object> Load()
		{
			Dictionary<string, object> result = new Dictionary<string, object>();
			string path = FilePath;
			if (!File.Exists(path))
			{
				return result;
			}
			foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
			{
				string[] parts = line.Split('\t');
				if (parts.Length != 3)
				{
					continue;
				}
				string key = Unescape(parts[1]);
				string raw = Unescape(parts[2]);
				switch (parts[0])
				{
					case "i":
						result[key] = int.Parse(raw, CultureInfo.InvariantCulture);
						break;
					case "f":
						result[key] = float.Parse(raw, CultureInfo.InvariantCulture);
						break;
					default:
						result[key] = raw;
						break;
				}
			}
			return result;
		}

		static void Write()
		{
			StringBuilder sb = new StringBuilder();
			foreach (KeyValuePair<string, object> pair in values)
			{
				string type = pair.Value is int ? "i" : pair.Value is float ? "f" : "s";
				string raw = pair.Value is float ? ((float)pair.Value).ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
				sb.Append(type).Append('\t').Append(Escape(pair.Key)).Append('\t').Append(Escape(raw)).Append('\n');
			}
			string path = FilePath;
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
		}

		static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		static string Unescape(string s)
		{
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					char n = s[++i];
					sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}
}
