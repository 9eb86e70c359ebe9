/*
 * Holds localized text keyed by uid. The constructor fills it from the "Strings" sheet of a
 * catalog, Localize later overwrites those entries from a language JSON and announces
 * LOCALIZATION_DATA_CHANGED, and GetString reads them. Localization only replaces text for keys
 * the sheet already defined. Keys absent from the JSON keep their current text and are logged as
 * missing.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Princess.Utils.Json;
using Princess.Utils.MetaData;
using Boomlagoon.JSON;

namespace Princess.Game.Data.Tables
{
	public class StringsTable: IJsonSerializable
	{
		#region Fields/Accessors
		public string TableName			{ get { return "Strings"; } }

		protected Dictionary<string, string> data;
		public Dictionary<string, string> Data	{ get { return data; } }
		
		string language = "English";
		#endregion
		
		
		#region Constructor
		/// <summary>
		/// A SheetNotFoundException is rethrown only while the application is playing; otherwise it
		/// is swallowed and the table keeps whatever rows were added before it.
		/// </summary>
		public StringsTable(Catalog jsonData)
		{
			data = new Dictionary<string, string>();
			try
			{
				ParseJson(jsonData);
			}
			catch(SheetNotFoundException e)
			{
				if(Application.isPlaying)
				{
					throw e;
				}
			}
		}
		#endregion
		
		
		#region IJsonSerializable
		/// <summary>
		/// Null input is logged and changes nothing. Keys are copied to a list first because
		/// assigning data[key] while enumerating data.Keys would invalidate the enumerator.
		/// </summary>
		void IJsonSerializable.FromJson(JSONObject json)
		{
			if(json == null)
			{
				Princess.Utils.Diagnostics.Log.Error("Localization JSON is empty! {0}", language);
				return;
			}
			
			List<string> keys = new List<string>(data.Keys);
			for(int i=0;i<keys.Count;i++)
			{
				if(json.ContainsKey(keys[i]))
				{
					data[keys[i]] = (string)json[keys[i]];
				}
				else
				{
					Princess.Utils.Diagnostics.Log.Warning("Localization file {0} is missing a translation for {1}", language, keys[i]);
				}
			}
		}

		JSONObject IJsonSerializable.ToJson()
		{
			return null;
		}
		#endregion
		
		
		#region Load Methods
		/// <summary>
		/// A missing sheet returns quietly with data unchanged. With ignoreDuplicates false, a uid
		/// already present makes Dictionary.Add throw; with true, the existing text is kept and the
		/// new row is ignored.
		/// </summary>
		public void ParseJson(Catalog jsonCatalog, bool ignoreDuplicates = false)
		{
			Sheet currentSheet = null;
			if(!jsonCatalog.TryGetSheet(TableName, out currentSheet))
			{
				return;
			}
			
			Dictionary<string, Row> rows = currentSheet.GetAllRows();
			
			foreach(var kvp in rows)
			{
				if(ignoreDuplicates == false || data.ContainsKey(kvp.Key) == false)
				{
					string result = kvp.Value.TryGetString("theString");
					data.Add(kvp.Key, result);
				}
			}
		}
		#endregion
		
		
		#region Operation Methods
		/// <summary>
		/// On a miss TryGetValue overwrites result with null, so an unknown uid returns null rather
		/// than the empty string.
		/// </summary>
		public string GetString(string uid)
		{
			string result = string.Empty;
			if(data.TryGetValue(uid, out result) == false)
			{
				Princess.Utils.Diagnostics.Log.Warning("String not found: {0}", uid);
			}
			return result;
		}
		
		/// <summary>
		/// The language is stored before FromJson so its log messages name it; the event still
		/// fires when the JSON was null and nothing changed.
		/// </summary>
		public void Localize(JSONObject json, string language)
		{
			this.language = language;
			((IJsonSerializable)this).FromJson(json);
			
			Princess.Game.Events.GameEvents events = Princess.Utils.Service.Get<Princess.Game.Events.GameEvents>();
			if(events != null)
			{
				events.FireEvent(Princess.Game.Events.GameEventType.LOCALIZATION_DATA_CHANGED);
			}
		}
		#endregion
	}
}
