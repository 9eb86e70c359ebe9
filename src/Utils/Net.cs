/*
 * Gathers small shared helpers: an integer 2D vector, JSON load and save routines, an MD5 hex
 * digest, a metadata catalog, a module container, a set-valued dictionary and a loop counter. JSON
 * comes from Unity resources, the asset manager or the file system, optionally AES-encrypted, and
 * is handed to an IJsonSerializable through FromJson or returned as a JSONObject. The catalog
 * holds named Sheets whose Rows each wrap one JSON object keyed by its "uid"; a repeated uid
 * patches the existing row rather than replacing it. ModuleContainer keeps at most one module per
 * type, sets each module's Owner before calling Attach, and forwards persistence and debug GUI
 * calls to every module that implements those interfaces.
 */
using Boomlagoon.JSON;
using Princess;
using Princess.Utils.Diagnostics;
using Princess.Game.Asset;
using Princess.Persistence;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using Cytera.MobileNetwork;

namespace Princess.Utils
{
	/// <summary>
	/// Integer 2D vector; every float input is truncated toward zero by an int cast, so (1.9, -1.9)
	/// becomes (1, -1).
	/// </summary>
	public struct IntVector2 : System.IEquatable<IntVector2>
	{
		public int x;

		public int y;

		public IntVector2(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		/// <summary>
		/// The int cast truncates rather than rounds, so 2.99 becomes 2 and -0.5 becomes 0.
		/// </summary>
		public IntVector2(float x, float y)
		{
			this.x = (int)x;
			this.y = (int)y;
		}

		public IntVector2(Vector2 a)
		{
			this.x = (int)a.x;
			this.y = (int)a.y;
		}

		public override string ToString()
		{
			return string.Format("IntVector2({0}, {1})", this.x, this.y);
		}

		public void Set(int x, int y)
		{
			this.x = x;
			this.y = y;
		}

		public override bool Equals(object other)
		{
			if (!(other is IntVector2))
			{
				return false;
			}
			IntVector2 otherVector = (IntVector2)other;
			return otherVector.x == this.x && otherVector.y == this.y;
		}

		/// <summary>
		/// The hash is the sum of the two components, so (1, 2) and (2, 1) share a hash; Equals
		/// still tells them apart.
		/// </summary>
		public override int GetHashCode()
		{
			return this.x.GetHashCode() + this.y.GetHashCode();
		}

		public bool Equals(IntVector2 other)
		{
			return other.x == this.x && other.y == this.y;
		}

		/// <summary>
		/// Because this conversion is implicit, a Vector2 passed where an IntVector2 is expected
		/// loses its fractional parts without any cast in the calling code.
		/// </summary>
		public static implicit operator IntVector2(Vector2 a)
		{
			return new IntVector2(a);
		}

		public static IntVector2 operator -(IntVector2 a)
		{
			return new IntVector2(-a.x, -a.y);
		}

		public static IntVector2 operator -(IntVector2 a, IntVector2 b)
		{
			return new IntVector2(a.x - b.x, a.y - b.y);
		}

		public static bool operator !=(IntVector2 lhs, IntVector2 rhs)
		{
			return lhs.x != rhs.x || lhs.y != rhs.y;
		}

		/// <summary>
		/// Multiplies in float and then truncates through the float constructor: (3, 5) * 0.5 gives
		/// (1.5, 2.5), which becomes (1, 2).
		/// </summary>
		public static IntVector2 operator *(float d, IntVector2 a)
		{
			return new IntVector2((float)a.x * d, (float)a.y * d);
		}

		public static IntVector2 operator *(IntVector2 a, float d)
		{
			return new IntVector2((float)a.x * d, (float)a.y * d);
		}

		/// <summary>
		/// Divides in float before truncating, so (7, -7) / 2 gives (3.5, -3.5), which becomes (3,
		/// -3).
		/// </summary>
		public static IntVector2 operator /(IntVector2 a, float d)
		{
			return new IntVector2((float)a.x / d, (float)a.y / d);
		}

		public static IntVector2 operator +(IntVector2 a, IntVector2 b)
		{
			return new IntVector2(a.x + b.x, a.y + b.y);
		}

		public static bool operator ==(IntVector2 lhs, IntVector2 rhs)
		{
			return lhs.x == rhs.x && lhs.y == rhs.y;
		}
	}
}

namespace Princess.Utils.Json
{
	/// <summary>
	/// Static helpers that move JSON between text sources and IJsonSerializable objects, plus
	/// converters for common Unity types.
	/// </summary>
	public class JsonUtils
	{
		public static void LoadFromString(IJsonSerializable data, string json)
		{
			JSONObject jsonObj = JSONObject.Parse(json);
			data.FromJson(jsonObj);
		}

		/// <summary>
		/// Loading goes through the AssetManager service and finishes in the delegate, not before
		/// this method returns. The callback is optional and receives null when no TextAsset was
		/// delivered.
		/// </summary>
		public static void LoadJsonAsset(string name, Action<JSONObject> callback)
		{
			Service.Get<AssetManager>().LoadAsset<TextAsset>(name, delegate(AssetEntry assetEntry, TextAsset asset)
			{
				JSONObject json = null;
				if (asset != null)
				{
					json = JSONObject.Parse(asset.text);
				}
				if (callback != null)
				{
					callback(json);
				}
			});
		}

		/// <summary>
		/// Returns null without logging both when the resource is missing and when it is not a
		/// TextAsset; the overload below logs a warning and returns false in those cases.
		/// </summary>
		public static JSONObject LoadResourceFile(string name)
		{
			UnityEngine.Object @object = Resources.Load(name);
			if (@object == null)
			{
				return null;
			}
			TextAsset textAsset = @object as TextAsset;
			if (textAsset == null)
			{
				return null;
			}
			return JSONObject.Parse(textAsset.text);
		}

		/// <summary>
		/// Fills data in place and returns true once FromJson has been called; on false, data is
		/// left untouched.
		/// </summary>
		public static bool LoadResourceFile(string name, IJsonSerializable data)
		{
			UnityEngine.Object @object = Resources.Load(name);
			if (@object == null)
			{
				Log.Warning("Resource " + name + " not found");
				return false;
			}
			TextAsset textAsset = @object as TextAsset;
			if (textAsset == null)
			{
				Log.Warning("Resource " + name + " is not a TextAsset");
				return false;
			}
			JSONObject jsonObj = JSONObject.Parse(textAsset.text);
			data.FromJson(jsonObj);
			return true;
		}

		/// <summary>
		/// A coroutine, so it must be driven by StartCoroutine or another enumerator runner. It
		/// reports through complete: null means success, and any other value is an error message.
		/// Yielding the request waits until the load finishes.
		/// </summary>
		public static IEnumerator LoadResourceFileEncrypted(string name, IJsonSerializable data, string key, Action<string> complete)
		{
			ResourceRequest res = Resources.LoadAsync(name);
			yield return res;
			if (res == null)
			{
				if (complete != null)
				{
					complete(string.Format("Resource {0} not found", name));
				}
			}
			else
			{
				// If the request finishes without an asset, the cast yields null, so the "not a
				// TextAsset" message is reported for that case as well.
				TextAsset textAsset = res.asset as TextAsset;
				if (textAsset == null)
				{
					if (complete != null)
					{
						complete(string.Format("Resource {0} is not a TextAsset", name));
					}
				}
				else
				{
					string clean = AesCipher.Decrypt(textAsset.text, key);
					// A null or empty decrypt result counts as a failure, so FromJson only ever
					// sees text that decrypted to something.
					if (string.IsNullOrEmpty(clean))
					{
						if (complete != null)
						{
							complete(string.Format("Unable to decrypt file: {0}", name));
						}
					}
					else
					{
						data.FromJson(JSONObject.Parse(clean));
						if (complete != null)
						{
							complete(null);
						}
					}
				}
			}
		}

		/// <summary>
		/// A missing file or empty contents return null rather than an empty object; what happens
		/// on malformed text is up to JSONObject.Parse.
		/// </summary>
		public static JSONObject LoadFromFileSystem(string file)
		{
			if (!File.Exists(file))
			{
				return null;
			}
			string text = File.ReadAllText(file);
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			return JSONObject.Parse(text);
		}

		public static bool LoadFromFileSystem(string file, IJsonSerializable data)
		{
			if (!File.Exists(file))
			{
				return false;
			}
			string text = File.ReadAllText(file);
			if (string.IsNullOrEmpty(text))
			{
				return false;
			}
			JSONObject jsonObj = JSONObject.Parse(text);
			data.FromJson(jsonObj);
			return true;
		}

		/// <summary>
		/// Applies the same checks as the plain overload plus an empty-decrypt check; whenever it
		/// returns false, data has not been modified.
		/// </summary>
		public static bool LoadFromFileSystemEncrypted(string file, IJsonSerializable data, string key)
		{
			if (!File.Exists(file))
			{
				return false;
			}
			string text = File.ReadAllText(file);
			if (string.IsNullOrEmpty(text))
			{
				return false;
			}
			string plaintext = AesCipher.Decrypt(text, key);
			if (string.IsNullOrEmpty(plaintext))
			{
				return false;
			}
			JSONObject jsonObj = JSONObject.Parse(plaintext);
			data.FromJson(jsonObj);
			return true;
		}

		/// <summary>
		/// The name is joined under Application.persistentDataPath, so callers pass a relative name
		/// such as "save.json".
		/// </summary>
		public static JSONObject LoadPersistentFile(string name)
		{
			string file = Application.persistentDataPath + "/" + name;
			return LoadFromFileSystem(file);
		}

		/// <summary>
		/// Passes 0 to ToStringFormatted when readable is true and -1 otherwise. This overload
		/// prepares the folder with EnsureAbsoluteFilePathExists, while the SaveToFileSystem
		/// overloads use EnsureFilePathExists.
		/// </summary>
		public static void SaveToFileSystemAbsolute(string absoluteFilePath, JSONObject json, bool readable = true)
		{
			Utilities.EnsureAbsoluteFilePathExists(absoluteFilePath);
			File.WriteAllText(absoluteFilePath, json.ToStringFormatted((!readable) ? (-1) : 0));
		}

		public static void SaveToFileSystem(string file, JSONObject json, bool readable = true)
		{
			Utilities.EnsureFilePathExists(file);
			File.WriteAllText(file, json.ToStringFormatted((!readable) ? (-1) : 0));
		}

		public static void SaveToFileSystem(string file, IJsonSerializable data, bool readable = true)
		{
			Utilities.EnsureFilePathExists(file);
			JSONObject json = data.ToJson();
			File.WriteAllText(file, json.ToStringFormatted((!readable) ? (-1) : 0));
		}

		/// <summary>
		/// Returns the plaintext JSON that was encrypted and written, so callers can use the saved
		/// content without reading the file back and decrypting it.
		/// </summary>
		public static string SaveToFileSystemEncrypted(string file, IJsonSerializable data, string key, bool readable = true)
		{
			Utilities.EnsureFilePathExists(file);
			JSONObject json = data.ToJson();
			string text = json.ToStringFormatted((!readable) ? (-1) : 0);
			File.WriteAllText(file, AesCipher.Encrypt(text, key));
			return text;
		}

		public static JSONArray ToJsonArray<T>(IEnumerable<T> items) where T : IJsonSerializable
		{
			JSONArray jsonArray = new JSONArray();
			foreach (T item in items)
			{
				jsonArray.Add(item.ToJson());
			}
			return jsonArray;
		}

		public static JSONArray Vector2ToJson(Vector2 vec)
		{
			return new JSONArray
			{
				(double)vec.x,
				(double)vec.y
			};
		}

		/// <summary>
		/// Expects at least two numeric entries in x, y order, matching the layout Vector2ToJson
		/// writes.
		/// </summary>
		public static void JsonToVector2(JSONArray json, out Vector2 vec)
		{
			vec.x = (float)json[0];
			vec.y = (float)json[1];
		}

		/// <summary>
		/// Truncates each component to an int before storing, so (2.7, -1.2) is written as [2, -1].
		/// </summary>
		public static JSONArray TileToJson(Vector2 vec)
		{
			return new JSONArray
			{
				(double)(int)vec.x,
				(double)(int)vec.y
			};
		}

		/// <summary>
		/// Reads each entry through an int cast, so a stored 2.7 comes back as 2.0 even though the
		/// output is a Vector2.
		/// </summary>
		public static void JsonToTile(JSONArray json, out Vector2 vec)
		{
			vec.x = (int)json[0];
			vec.y = (int)json[1];
		}

		/// <summary>
		/// Converting to Color32 stores byte channels from 0 to 255 instead of floats from 0 to 1,
		/// so Color(1, 0.2, 0, 1) is written as [255, 51, 0, 255].
		/// </summary>
		public static JSONArray ColorToJson(Color c)
		{
			JSONArray jsonArray = new JSONArray();
			Color32 color = c;
			jsonArray.Add((double)color.r);
			jsonArray.Add((double)color.g);
			jsonArray.Add((double)color.b);
			jsonArray.Add((double)color.a);
			return jsonArray;
		}

		/// <summary>
		/// Reverses ColorToJson: it reads four entries in r, g, b, a order as bytes, and the
		/// Color32 conversion scales them back to the 0 to 1 range.
		/// </summary>
		public static void JsonToColor(JSONArray json, out Color color)
		{
			Color32 color32 = default(Color32);
			color32.r = (byte)json[0];
			color32.g = (byte)json[1];
			color32.b = (byte)json[2];
			color32.a = (byte)json[3];
			color = color32;
		}

		public static JSONArray StringListToJson(IList<string> list)
		{
			JSONArray jsonArray = new JSONArray();
			foreach (string item in list)
			{
				jsonArray.Add(item);
			}
			return jsonArray;
		}

		/// <summary>
		/// Appends to list without clearing it first, so any entries already in the list remain
		/// ahead of the loaded ones.
		/// </summary>
		public static void JsonToStringList(JSONArray json, IList<string> list)
		{
			foreach (JSONValue item in json)
			{
				list.Add((string)item);
			}
		}

		/// <summary>
		/// The message is built from format and args, and the whole JSON is dumped in readable
		/// form, so json must be non-null.
		/// </summary>
		public static void LogLoadError(JSONObject json, string format, params object[] args)
		{
			Log.Error("Json Load Error: {0}. Raw Json: {1}", string.Format(format, args), json.ToStringFormatted(0));
		}
	}
}

namespace Princess.Utils
{
	/// <summary>
	/// Produces MD5 digests as lowercase hexadecimal strings.
	/// </summary>
	public class Md5
	{
		public static string hash(byte[] bytes)
		{
			// Null input returns an empty string instead of throwing.
			if (bytes == null)
			{
				return string.Empty;
			}
			MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
			byte[] digest = md5.ComputeHash(bytes);
			string text = string.Empty;
			for (int i = 0; i < digest.Length; i++)
			{
				// Convert.ToString with base 16 drops leading zeros, so byte 0x0a gives "a";
				// padding to two characters restores "0a" and keeps each byte at a fixed width.
				text += Convert.ToString(digest[i], 16).PadLeft(2, '0');
			}
			return text.PadLeft(32, '0');
		}

		public static string hashFile(string filename)
		{
			long size = 0L;
			return hashFile(filename, out size);
		}

		/// <summary>
		/// Reads the whole file into memory; size receives its length in bytes.
		/// </summary>
		public static string hashFile(string filename, out long size)
		{
			byte[] bytes = File.ReadAllBytes(filename);
			size = bytes.LongLength;
			return hash(bytes);
		}

		/// <summary>
		/// Compares file contents by digest; both files must exist, because File.ReadAllBytes
		/// throws otherwise.
		/// </summary>
		public static bool areFilesTheSame(string source, string destination)
		{
			string sourceHash = hashFile(source);
			string destinationHash = hashFile(destination);
			return destinationHash == sourceHash;
		}
	}
}

namespace Princess.Utils.MetaData
{
	/// <summary>
	/// Derives from KeyNotFoundException, so callers that catch that type also catch missing
	/// sheets; a null name appears as "null" in the message.
	/// </summary>
	public class SheetNotFoundException : KeyNotFoundException
	{
		public SheetNotFoundException(string sheetName) : base(string.Format("Sheet not found: {0}", sheetName ?? "null"))
		{
		}
	}

	public class InvalidCatalogException : Exception
	{
		public InvalidCatalogException() : base("Failed to parse CMS catalog")
		{
		}
	}

	public partial class Catalog
	{
		private const string CONTENTS_KEY = "content";

		private const string OBJECTS_KEY = "objects";

		/// <summary>
		/// Maps sheet name to Sheet. AddSheet uses Dictionary.Add, so adding a name that is already
		/// present throws ArgumentException.
		/// </summary>
		private Dictionary<string, Sheet> data;

		public bool ParseTags;

		public Catalog()
		{
			data = new Dictionary<string, Sheet>();
		}

		public void AddSheet(string key, Sheet sheet)
		{
			data.Add(key, sheet);
		}

		public bool TryGetSheet(string key, out Sheet result)
		{
			return data.TryGetValue(key, out result);
		}

		/// <summary>
		/// Unlike TryGetSheet, a missing name throws SheetNotFoundException instead of reporting
		/// false.
		/// </summary>
		public Sheet GetSheet(string key)
		{
			Sheet value;
			if (data.TryGetValue(key, out value))
			{
				return value;
			}
			throw new SheetNotFoundException(key);
		}

		/// <summary>
		/// Returns the live dictionary, not a copy, so any change a caller makes alters this
		/// catalog.
		/// </summary>
		public Dictionary<string, Sheet> GetSheets()
		{
			return data;
		}

		public void Reset()
		{
			data.Clear();
		}

		public void AssetSuccess(string json)
		{
			ProcessJson(json);
		}

		/// <summary>
		/// A failure is routed into the same ProcessJson path with null text; the cookie is not
		/// used.
		/// </summary>
		public void AssetFailure(object cookie)
		{
			ProcessJson(null);
		}

	}

	/// <summary>
	/// Wraps one JSON object. The Get methods cast the value directly, while the TryGet methods
	/// fall back to a default when the key is missing or has an unexpected type.
	/// </summary>
	public class Row
	{
		private readonly JSONObject json;

		public Row(JSONObject json)
		{
			this.json = json;
		}

		public string GetString(string key)
		{
			return (string)json[key];
		}

		public bool GetBool(string key)
		{
			return (bool)json[key];
		}

		public int GetInt(string key)
		{
			return (int)json[key];
		}

		/// <summary>
		/// Expects the value stored as a JSON string; for example, "42" parses to 42u.
		/// </summary>
		public uint GetUint(string key)
		{
			return uint.Parse(GetString(key));
		}

		public long GetLong(string key)
		{
			return (long)json[key];
		}

		public double GetDouble(string key)
		{
			return (double)json[key];
		}

		public float GetFloat(string key)
		{
			return (float)GetDouble(key);
		}

		public JSONArray GetArray(string key)
		{
			return json[key].Array;
		}

		public JSONObject GetAllFields()
		{
			return json;
		}

		public virtual string TryGetString(string key)
		{
			return TryGetString(key, string.Empty);
		}

		public string TryGetString(string key, string _default)
		{
			JSONValue value = json.GetValue(key);
			return (value != null) ? value.Str : _default;
		}

		/// <summary>
		/// The stored text must match an enum name exactly, since List.Contains is case-sensitive,
		/// so "red" does not match Red and returns the default. This check keeps Enum.Parse from
		/// throwing on unknown names.
		/// </summary>
		public T TryGetEnum<T>(string key, T _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			List<string> source = new List<string>(Enum.GetNames(typeof(T)));
			if (!source.Contains(value.Str))
			{
				return _default;
			}
			return (T)Enum.Parse(typeof(T), value.Str);
		}

		public int TryGetInt(string key)
		{
			return TryGetInt(key, 0);
		}

		public int TryGetInt(string key, int _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			// Numeric strings are parsed, so "12" gives 12, but a non-numeric string makes
			// int.Parse throw rather than return the default. Numbers are truncated, so 3.9 gives
			// 3, and other types such as booleans return the default.
			if (value.Type == JSONValueType.String)
			{
				return int.Parse(value.Str);
			}
			if (value.Type == JSONValueType.Number)
			{
				return (int)value.Number;
			}
			return _default;
		}

		public uint TryGetUint(string key)
		{
			return TryGetUint(key, 0u);
		}

		public uint TryGetUint(string key, uint _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			if (value.Type == JSONValueType.String)
			{
				return uint.Parse(value.Str);
			}
			if (value.Type == JSONValueType.Number)
			{
				return (uint)value.Number;
			}
			return _default;
		}

		public long TryGetLong(string key)
		{
			return TryGetLong(key, 0L);
		}

		public long TryGetLong(string key, long _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			if (value.Type == JSONValueType.String)
			{
				return long.Parse(value.Str);
			}
			if (value.Type == JSONValueType.Number)
			{
				return (long)value.Number;
			}
			return _default;
		}

		public double TryGetDouble(string key)
		{
			return TryGetDouble(key, 0.0);
		}

		public double TryGetDouble(string key, double _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			if (value.Type == JSONValueType.String)
			{
				// Uses the invariant culture so "1.5" parses the same way on devices whose locale
				// uses a comma as the decimal separator.
				return double.Parse(value.Str, System.Globalization.CultureInfo.InvariantCulture);
			}
			if (value.Type == JSONValueType.Number)
			{
				return value.Number;
			}
			return _default;
		}

		public float TryGetFloat(string key)
		{
			return TryGetFloat(key, 0f);
		}

		public float TryGetFloat(string key, float _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			if (value.Type == JSONValueType.String)
			{
				return float.Parse(value.Str, System.Globalization.CultureInfo.InvariantCulture);
			}
			if (value.Type == JSONValueType.Number)
			{
				return (float)value.Number;
			}
			return _default;
		}

		public bool TryGetBool(string key)
		{
			return TryGetBool(key, false);
		}

		public bool TryGetBool(string key, bool _default)
		{
			JSONValue value = json.GetValue(key);
			if (value == null)
			{
				return _default;
			}
			if (value.Type == JSONValueType.String)
			{
				// bool.Parse accepts "true" or "True" but throws on "1" or "yes"; a JSON boolean
				// is read directly.
				return bool.Parse(value.Str);
			}
			if (value.Type == JSONValueType.Boolean)
			{
				return value.Boolean;
			}
			return _default;
		}

		/// <summary>
		/// Never returns null: a missing key yields a new empty array.
		/// </summary>
		public JSONArray TryGetArray(string key)
		{
			JSONArray jsonArray = new JSONArray();
			if (json.ContainsKey(key))
			{
				jsonArray = json.GetArray(key);
			}
			return jsonArray;
		}

		public List<string> TryGetArrayOfStrings(string key)
		{
			JSONArray jsonArray = TryGetArray(key);
			if (jsonArray == null)
			{
				return null;
			}
			return jsonArray.Select((JSONValue x) => x.Str).ToList();
		}

		public List<int> TryGetArrayOfInts(string key)
		{
			JSONArray jsonArray = TryGetArray(key);
			if (jsonArray == null)
			{
				return null;
			}
			// Each element is cast to string before parsing, so the array must hold strings such
			// as "5".
			return jsonArray.Select((JSONValue x) => int.Parse((string)x)).ToList();
		}

		public List<float> TryGetArrayOfFloats(string key)
		{
			JSONArray jsonArray = TryGetArray(key);
			if (jsonArray == null)
			{
				return null;
			}
			return jsonArray.Select((JSONValue x) => float.Parse((string)x, System.Globalization.CultureInfo.InvariantCulture)).ToList();
		}

		/// <summary>
		/// A shallow overwrite: each top-level key in patch replaces the row's value, and keys that
		/// patch does not mention keep their old values.
		/// </summary>
		public void Patch(JSONObject patch)
		{
			foreach (KeyValuePair<string, JSONValue> item in patch)
			{
				json[item.Key] = item.Value;
			}
		}
	}
	/// <summary>
	/// A named table of Rows keyed by their "uid" field, plus optional tags per column.
	/// </summary>
	public class Sheet
	{
		private const string UID_KEY = "uid";

		private Dictionary<string, Row> rows = new Dictionary<string, Row>();

		public Dictionary<string, HashSet<string>> ColumnTags
		{
			get;
			private set;
		}

		public string Name
		{
			get;
			private set;
		}

		public Sheet(string name)
		{
			Name = name;
			ColumnTags = new Dictionary<string, HashSet<string>>();
		}

		/// <summary>
		/// Creates a column's tag set on first use; adding the same tag twice has no further
		/// effect.
		/// </summary>
		public void AddColumnTag(string column, string tag)
		{
			HashSet<string> tags = null;
			if (!ColumnTags.TryGetValue(column, out tags))
			{
				tags = new HashSet<string>();
				ColumnTags.Add(column, tags);
			}
			tags.Add(tag);
		}

		/// <summary>
		/// A new uid wraps this json object as the row. A repeated uid patches the existing row, so
		/// {uid:"a", hp:1} followed by {uid:"a", atk:2} leaves the row with both hp 1 and atk 2.
		/// </summary>
		public void AddRow(JSONObject json)
		{
			Row row = null;
			string key = (string)json["uid"];
			if (!rows.TryGetValue(key, out row) || row == null)
			{
				row = new Row(json);
				rows.Add(key, row);
			}
			else
			{
				row.Patch(json);
			}
		}

		/// <summary>
		/// Reports both the key and the sheet name when the row is missing, instead of the bare
		/// dictionary error.
		/// </summary>
		public Row GetRow(string key)
		{
			if (!rows.ContainsKey(key))
			{
				throw new KeyNotFoundException(string.Format("Missing row: {0} in sheet: {1}", key, Name));
			}
			return rows[key];
		}

		public Dictionary<string, Row> GetAllRows()
		{
			return rows;
		}

		/// <summary>
		/// Evaluated lazily, so predicate runs only when the result is enumerated, and it sees the
		/// live rows at that moment.
		/// </summary>
		public IEnumerable<Row> GetRowsWhere(Func<Row, bool> predicate)
		{
			return from element in rows.Where((KeyValuePair<string, Row> pair) => predicate(pair.Value))
				select element.Value;
		}
	}
}

namespace Princess.Utils
{
	/// <summary>
	/// A component attached to an owner of type T by ModuleContainer. Owner is set before Attach
	/// runs and cleared after Detach runs.
	/// </summary>
	public abstract class Module<T> where T : class
	{
		public T Owner
		{
			get;
			set;
		}

		/// <summary>
		/// By default this is the runtime class name, so a subclass gets its own name unless it
		/// overrides this property.
		/// </summary>
		public virtual string PersistenceName
		{
			get
			{
				return base.GetType().Name;
			}
		}

		protected Module()
		{
		}

		public virtual void Attach()
		{
		}

		public virtual void Detach()
		{
		}
	}
	/// <summary>
	/// Keeps at most one module per exact type and acts as that module's Owner, so a derived
	/// container should itself be a T.
	/// </summary>
	public abstract class ModuleContainer<T> : IDebugGUI, IPersistable where T : class
	{
		private Dictionary<Type, Module<T>> modules = new Dictionary<Type, Module<T>>();

		string IDebugGUI.DisplayName
		{
			get
			{
				return "Modules";
			}
		}

		protected ModuleContainer()
		{
		}

		void IPersistable.Load(JSONObject json)
		{
			LoadModulesFromPersistence(json);
		}

		void IPersistable.Save(JSONObject json)
		{
			SaveModulesToPersistence(json);
		}

		void IPersistable.Init()
		{
		}

		/// <summary>
		/// The key is exactly typeof(MT), so GetModule with a base type does not find a module that
		/// was added under a derived type.
		/// </summary>
		public MT AddModule<MT>() where MT : Module<T>, new()
		{
			Module<T> module = null;
			if (modules.TryGetValue(typeof(MT), out module))
			{
				throw new ArgumentException(string.Format("A module of type {0} already exists in this module container", typeof(MT).Name));
			}
			module = new MT();
			modules.Add(typeof(MT), module);
			// `this as T` gives null when the container is not a T. Owner is assigned before
			// Attach so that Attach can already use it.
			module.Owner = this as T;
			module.Attach();
			return module as MT;
		}

		public MT GetModule<MT>() where MT : Module<T>
		{
			Module<T> module = null;
			modules.TryGetValue(typeof(MT), out module);
			return module as MT;
		}

		/// <summary>
		/// Detaches every module while iterating and clears the dictionary only afterwards, so the
		/// collection is not changed during enumeration.
		/// </summary>
		public void DetachAllModules()
		{
			foreach (KeyValuePair<Type, Module<T>> entry in modules)
			{
				Module<T> module = entry.Value;
				module.Detach();
				module.Owner = (T)null;
			}
			modules.Clear();
		}

		public void RemoveModule<MT>() where MT : Module<T>
		{
			Module<T> module = null;
			modules.TryGetValue(typeof(MT), out module);
			if (module != null)
			{
				module.Detach();
				module.Owner = (T)null;
				modules.Remove(typeof(MT));
			}
		}

		public bool HasModule<MT>() where MT : Module<T>
		{
			return modules.ContainsKey(typeof(MT));
		}

		/// <summary>
		/// A module loads only if its PersistenceName key is present, and it receives the whole
		/// json object rather than the sub-object, so each module reads its own key itself.
		/// </summary>
		protected void LoadModulesFromPersistence(JSONObject json)
		{
			foreach (KeyValuePair<Type, Module<T>> entry in modules)
			{
				Module<T> module = entry.Value;
				IPersistable persistable = module as IPersistable;
				if (persistable != null)
				{
					string persistenceName = module.PersistenceName;
					if (json.ContainsKey(persistenceName))
					{
						persistable.Load(json);
					}
				}
			}
		}

		/// <summary>
		/// Every persistable module writes into the same object, so each must keep to its own key
		/// to avoid overwriting the others.
		/// </summary>
		protected void SaveModulesToPersistence(JSONObject json)
		{
			foreach (KeyValuePair<Type, Module<T>> entry in modules)
			{
				Module<T> module = entry.Value;
				IPersistable persistable = module as IPersistable;
				if (persistable != null)
				{
					persistable.Save(json);
				}
			}
		}

		protected void InitModulesFromPersistence()
		{
			foreach (KeyValuePair<Type, Module<T>> entry in modules)
			{
				Module<T> module = entry.Value;
				IPersistable persistable = module as IPersistable;
				if (persistable != null)
				{
					persistable.Init();
				}
			}
		}

		/// <summary>
		/// Labels each module with its type name and draws that module's own debug GUI when it has
		/// one.
		/// </summary>
		public void DrawGUI()
		{
			foreach (KeyValuePair<Type, Module<T>> module in modules)
			{
				GUILayout.Label(module.Key.Name);
				IDebugGUI debugGUI = module.Value as IDebugGUI;
				if (debugGUI != null)
				{
					debugGUI.DrawGUI();
				}
			}
		}
	}
	/// <summary>
	/// A dictionary whose values are sets, letting one key hold many distinct values.
	/// </summary>
	public class MultiValueDictionary<TKey, TValue> : Dictionary<TKey, HashSet<TValue>>
	{
		public MultiValueDictionary()
		{
		}

		/// <summary>
		/// Creates the set on the first value, or when a null set is stored; a duplicate value is
		/// ignored by the HashSet.
		/// </summary>
		public void Add(TKey key, TValue value)
		{
			HashSet<TValue> values = null;
			if (!TryGetValue(key, out values) || values == null)
			{
				values = new HashSet<TValue>();
				Add(key, values);
			}
			values.Add(value);
		}

		/// <summary>
		/// Removing a key's last value removes the key itself, so ContainsKey is false for any key
		/// left with no values.
		/// </summary>
		public void Remove(TKey key, TValue value)
		{
			HashSet<TValue> values = null;
			if (TryGetValue(key, out values))
			{
				values.Remove(value);
				if (values.Count == 0)
				{
					Remove(key);
				}
			}
		}
	}
	/// <summary>
	/// Tracks a position and bound for a loop over a list that may shrink during iteration; call
	/// OnRemove with an item's index whenever that item is removed.
	/// </summary>
	public class MutableIterator
	{
		private int index;

		private int count;

		public int Index
		{
			get
			{
				return index;
			}
			// The setter only takes effect while index is 0; once Next has moved it, assignments
			// are ignored until Reset or Init.
			set
			{
				if (index == 0)
				{
					index = value;
				}
			}
		}

		public int Count
		{
			get
			{
				return count;
			}
		}

		public MutableIterator()
		{
			Reset();
		}

		public void Reset()
		{
			index = 0;
			count = 0;
		}

		public void Init(int count)
		{
			index = 0;
			this.count = count;
		}

		public void Init(ICollection list)
		{
			index = 0;
			count = list.Count;
		}

		public bool Active()
		{
			return index < count;
		}

		public void Next()
		{
			index++;
		}

		/// <summary>
		/// Example: items a b c d e, count 5, index 2 on c. Removing b (i = 1) gives count 4 and
		/// index 1, which is still c, so Next lands on d. Removing the current item behaves the
		/// same way, and removing an item after index only lowers count. When count is 0, nothing
		/// changes.
		/// </summary>
		public void OnRemove(int i)
		{
			if (count > 0)
			{
				count--;
				if (i <= index)
				{
					index--;
				}
			}
		}
	}
}
