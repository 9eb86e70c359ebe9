// The catalog loader: the half of the partial Catalog (src/Utils/Net.cs) that reads a CMS catalog/patch JSON into sheets of rows.
using System.Collections.Generic;
using Boomlagoon.JSON;

namespace Princess.Utils.MetaData
{
	/// <summary>
	/// Reads catalog JSON of this shape into sheets of rows:
	/// <code>
	/// { "content": {
	///     "Constant": { "objects": [ { "uid": "DEFAULT_LOCATION", "value": "loc_bnb" }, ... ] },
	///     "Strings":  { "objects": { "su_str_ok": { "theString": "OK" } } },
	///     ... } }
	/// </code>
	/// Each member of "content" is a sheet named by its key. Its "objects" is either an array of
	/// row objects, each with a non-empty string "uid", or an object of row objects keyed by uid
	/// (a row without "uid" takes its key; a row whose "uid" differs from its key is refused).
	/// Several files accumulate: a sheet already in the catalog gets the new rows added, and a row
	/// whose uid is already there is patched field by field (Sheet.AddRow), which is how later
	/// patches override earlier ones. With ParseTags set, a sheet may also carry
	/// "columnTags": { "column": ["tag", ...] } (or a single tag string), recorded with
	/// Sheet.AddColumnTag.
	/// Anything else (no text, text that is not JSON, no "content" object, a sheet that is not an
	/// object or lacks "objects", a row that is not an object or has no string uid) is refused
	/// with InvalidCatalogException, and then nothing of that file is added.
	/// </summary>
	public partial class Catalog
	{
		private const string UID_KEY = "uid";

		private const string COLUMN_TAGS_KEY = "columnTags";

		private sealed class PendingSheet
		{
			public string Name;

			public List<JSONObject> Rows = new List<JSONObject>();

			public List<KeyValuePair<string, string>> ColumnTags = new List<KeyValuePair<string, string>>();
		}

		/// <summary>
		/// Loads one catalog file into this catalog (see the class summary for the shape). json null
		/// (a failed asset) or malformed throws InvalidCatalogException and leaves the catalog as it
		/// was.
		/// </summary>
		private void ProcessJson(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				throw new InvalidCatalogException();
			}
			JSONObject root = JSONObject.Parse(json, false);
			if (root == null)
			{
				throw new InvalidCatalogException();
			}
			JSONObject content = ObjectOrNull(root.GetValue(CONTENTS_KEY));
			if (content == null)
			{
				throw new InvalidCatalogException();
			}

			// Everything is checked before anything is added, so a refused file changes nothing.
			List<PendingSheet> pending = new List<PendingSheet>();
			foreach (KeyValuePair<string, JSONValue> sheetPair in content)
			{
				pending.Add(ReadSheet(sheetPair.Key, sheetPair.Value));
			}

			foreach (PendingSheet sheetData in pending)
			{
				Sheet sheet;
				if (!TryGetSheet(sheetData.Name, out sheet))
				{
					sheet = new Sheet(sheetData.Name);
					AddSheet(sheetData.Name, sheet);
				}
				foreach (KeyValuePair<string, string> columnTag in sheetData.ColumnTags)
				{
					sheet.AddColumnTag(columnTag.Key, columnTag.Value);
				}
				foreach (JSONObject row in sheetData.Rows)
				{
					sheet.AddRow(row);
				}
			}
		}

		private PendingSheet ReadSheet(string name, JSONValue sheetValue)
		{
			JSONObject sheetJson = ObjectOrNull(sheetValue);
			if (string.IsNullOrEmpty(name) || sheetJson == null)
			{
				throw new InvalidCatalogException();
			}
			PendingSheet result = new PendingSheet();
			result.Name = name;

			JSONValue objects = sheetJson.GetValue(OBJECTS_KEY);
			if (objects == null)
			{
				throw new InvalidCatalogException();
			}
			if (objects.Type == JSONValueType.Array && objects.Array != null)
			{
				foreach (JSONValue rowValue in objects.Array)
				{
					JSONObject row = ObjectOrNull(rowValue);
					if (row == null || string.IsNullOrEmpty(UidOf(row)))
					{
						throw new InvalidCatalogException();
					}
					result.Rows.Add(row);
				}
			}
			else if (objects.Type == JSONValueType.Object && objects.Obj != null)
			{
				foreach (KeyValuePair<string, JSONValue> rowPair in objects.Obj)
				{
					JSONObject row = ObjectOrNull(rowPair.Value);
					if (row == null || string.IsNullOrEmpty(rowPair.Key))
					{
						throw new InvalidCatalogException();
					}
					if (!row.ContainsKey(UID_KEY))
					{
						row[UID_KEY] = rowPair.Key;
					}
					else if (UidOf(row) != rowPair.Key)
					{
						throw new InvalidCatalogException();
					}
					result.Rows.Add(row);
				}
			}
			else
			{
				throw new InvalidCatalogException();
			}

			if (ParseTags)
			{
				ReadColumnTags(sheetJson.GetValue(COLUMN_TAGS_KEY), result);
			}
			return result;
		}

		private static void ReadColumnTags(JSONValue tagsValue, PendingSheet result)
		{
			if (tagsValue == null || tagsValue.Type == JSONValueType.Null)
			{
				return;
			}
			JSONObject tags = ObjectOrNull(tagsValue);
			if (tags == null)
			{
				throw new InvalidCatalogException();
			}
			foreach (KeyValuePair<string, JSONValue> columnPair in tags)
			{
				JSONValue value = columnPair.Value;
				if (value != null && value.Type == JSONValueType.String && !string.IsNullOrEmpty(value.Str))
				{
					result.ColumnTags.Add(new KeyValuePair<string, string>(columnPair.Key, value.Str));
				}
				else if (value != null && value.Type == JSONValueType.Array && value.Array != null)
				{
					foreach (JSONValue tag in value.Array)
					{
						if (tag == null || tag.Type != JSONValueType.String || string.IsNullOrEmpty(tag.Str))
						{
							throw new InvalidCatalogException();
						}
						result.ColumnTags.Add(new KeyValuePair<string, string>(columnPair.Key, tag.Str));
					}
				}
				else
				{
					throw new InvalidCatalogException();
				}
			}
		}

		private static JSONObject ObjectOrNull(JSONValue value)
		{
			if (value == null || value.Type != JSONValueType.Object)
			{
				return null;
			}
			return value.Obj;
		}

		/// <summary>The row's uid when it is a string, else null.</summary>
		private static string UidOf(JSONObject row)
		{
			JSONValue uid = row.GetValue(UID_KEY);
			if (uid == null || uid.Type != JSONValueType.String)
			{
				return null;
			}
			return uid.Str;
		}
	}
}
