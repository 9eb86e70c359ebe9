/*
 * Wraps a StringsTable for text lookup and localization, and maps Unity system language names to
 * locale codes. "en_us" is treated as the base language and loads no file. Any other code loads
 * the JSON at "Design/Data/Localization/<code>" and applies it through the table's Localize.
 * LocalizeStartupStrings picks the saved preference, or else the system language, and loads it
 * synchronously. SetLanguage loads through a callback and can be refused by GameConfig.
 */
using System.Collections.Generic;
using Princess.Game.Data.Tables;
using Princess.Game.Config;
using Princess.Utils;
using Princess.Utils.MetaData;
using Princess.Utils.Json;
using Princess.Utils.Diagnostics;
using Boomlagoon.JSON;

namespace Princess.Game.Data
{
    public class StringData
    {
        private StringsTable theTable;

        public Dictionary<string, string> LanguageMap;

        public StringData(StringsTable stringsTable)
        {
            var tempMap = new Dictionary<string, string>();
            // The keys are the names of Unity SystemLanguage values, so SetStartupLanguage can
            // look up the system language's name directly.
            tempMap.Add("English", "en_us");
            tempMap.Add("German", "de_de");
            tempMap.Add("Spanish", "es_la");
            tempMap.Add("French", "fr_fr");
            tempMap.Add("Italian", "it_it");
            tempMap.Add("Portuguese", "pt_br");
            tempMap.Add("Russian", "ru_ru");
            LanguageMap = tempMap;
            theTable = stringsTable;
        }
        
        public string SelectedLanguage { get; private set; }
        
        public Dictionary<string, string> TableData
        {
            get { return theTable.Data; }
        }

        public string GetString(string uid)
        {
            // A null or empty uid returns an empty string without touching the table.
            if (string.IsNullOrEmpty(uid))
            {
                return string.Empty;
            }

            return theTable.GetString(uid);
        }
        
        public void MergeData(Catalog catalog)
        {
            theTable.ParseJson(catalog, true);
        }

        public void SetLanguage(string language)
        {
            if (Service.Get<GameConfig>() != null)
            {
                // While language selection is disabled, any language other than "en_us" is ignored
                // and SelectedLanguage keeps its previous value. Without a GameConfig, this gate
                // is skipped.
                if (!Service.Get<GameConfig>().EnableLanguageSelection && language != "en_us")
                {
                    return;
                }
            }

            SelectedLanguage = language;
            if (SelectedLanguage != "en_us")
            {
                string filepath = "Design/Data/Localization/" + SelectedLanguage;
                // A null load result is logged and leaves the table as it was.
                JsonUtils.LoadJsonAsset(filepath, delegate(Boomlagoon.JSON.JSONObject data) {
                    if (data == null)
                    {
                        Log.Error("Unable to load localization file: {0}", SelectedLanguage);
                        return;
                    }
                    theTable.Localize(data, language);
                });
            }
        }

        public void LocalizeStartupStrings()
        {
            var prefs = Service.Get<PrincessPrefs>();
            if (prefs == null)
            {
                return;
            }

            var startLanguage = prefs.SelectedLanguage;
            if (string.IsNullOrEmpty(startLanguage))
            {
                // When no preference is saved, the system language fills startLanguage; it is not
                // written back to the preferences here.
                SetStartupLanguage(out startLanguage);
            }

            if (startLanguage == "en_us")
            {
                return;
            }

            var filepath = "Design/Data/Localization/" + startLanguage;
            // This load is synchronous, so startup strings are localized before the method
            // returns.
            var data = JsonUtils.LoadResourceFile(filepath);

            theTable.Localize(data, startLanguage);
        }

        public void SetStartupLanguage(out string startupLanguageUID)
        {
            // Default to English
            startupLanguageUID = "en_us";

            // Get the system language
            var systemLanguage = UnityEngine.Application.systemLanguage;

            if (!string.IsNullOrEmpty(systemLanguage.ToString()))
            {
                // If the system language exists in the built in map of startup languages, use that language uid
                if (LanguageMap.ContainsKey(systemLanguage.ToString()))
                {
                    startupLanguageUID = LanguageMap[systemLanguage.ToString()];
                }
                else
                {
                    Log.Warning("Could not find system language {0} in startup localization table, defaulting to {1}", systemLanguage, startupLanguageUID);
                }
            }
            else
            {
                Log.Warning("System language was null, defaulting to {0}", startupLanguageUID);
            }
        }

    }
}
