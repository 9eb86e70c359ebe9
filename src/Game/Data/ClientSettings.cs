/*
 * Holds the sound, music and language preferences. They are persisted under a clientSettings JSON
 * object as on/off strings plus a language uid, and sent to the server as a settings command. Load
 * applies a stored language through SetLanguage, which lowercases it and passes any change on to
 * StringData. With no stored language, InitLanguage picks the localization item matching the
 * device's system language, or falls back to en_us. Save and SendSetSettingsCommand write the same
 * three keys, and the send also stores the sound preferences in the audio manager.
 */
using System;
using Boomlagoon.JSON;
using Princess.Game.Player;
using Princess.Game.Server;
using Princess.Game.Server.Commands;
using Princess.Game.Server.Veltanor;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using UnityEngine;

namespace Princess.Game.Data
{
    /// <summary>
    /// Data for game-specific client settings. Should contain both local settings and server settings that get
    /// synced using SYNCCOMMAND. 
    /// </summary>
    class ClientSettings : IPersistable
    {
        #region properties
        public bool soundEnabled { get; set; }
        public bool musicEnabled { get; set; }
        /// <summary>
        /// Stays null until a language is set; always holds the lowercased uid.
        /// </summary>
        private string currentLanguageUID { get; set; }
        /// <summary>
        /// Looks up the uid on every read; returns null when no uid is set or game data has no item
        /// for it.
        /// </summary>
        public Data.Items.LocalizationItem SelectedLanguageItem
        {
            get
            {
                Items.LocalizationItem locItem;
                if (!String.IsNullOrEmpty(currentLanguageUID) && Service.Get<GameData>().TryGetItem<Items.LocalizationItem>(currentLanguageUID, out locItem))
                {
                    return locItem;
                }
                return null;
            }
        }
        #endregion properties
        
        public ClientSettings()
        {
            // Both start enabled and stay so unless Load finds a stored value.
            soundEnabled = true;
            musicEnabled = true;
        }

        #region IPersistable implementation
        void IPersistable.Load(JSONObject json)
        {
            // Only a stored language sets this flag, so a file with sound and music values but no
            // language still falls through to InitLanguage.
            bool loadedClientSettings = false;
            if (json.ContainsKey("clientSettings"))
            {
                JSONObject clientSettings = json["clientSettings"].Obj;
                if (clientSettings != null)
                {
                    string settings_sound = (string)clientSettings["settings_sound"];
                    if (!string.IsNullOrEmpty(settings_sound))
                    {
                        // Any non-empty value other than "on", such as "off" or "yes", disables
                        // sound; a missing or empty value keeps the current setting.
                        soundEnabled = (settings_sound == "on") ? true : false;
                    }
                    
                    string settings_music = (string)clientSettings["settings_music"];
                    if (!string.IsNullOrEmpty(settings_music))
                    {
                        musicEnabled = (settings_music == "on") ? true : false;
                    }
                    
                    string settings_language = (string)clientSettings["settings_language"];
                    if (!string.IsNullOrEmpty(settings_language))
                    {
                        loadedClientSettings = true;
                        SetLanguage(settings_language);
                    }
                }
            }

            if (loadedClientSettings == false)
            {
                InitLanguage();
            }
        }
        
        void IPersistable.Save(JSONObject json)
        {
            //client settings
            Boomlagoon.JSON.JSONObject jsonClientSettings = new Boomlagoon.JSON.JSONObject();
            jsonClientSettings["settings_sound"] = soundEnabled ? "on" : "off";
            jsonClientSettings["settings_music"] = musicEnabled ? "on" : "off";
            // Written as-is, so it is null here if no language was ever set.
            jsonClientSettings["settings_language"] = currentLanguageUID;
            json["clientSettings"] = jsonClientSettings;
        }

        void IPersistable.Init()
        {
        }
        #endregion IPersistable implementation

        #region Language helper methods
        /// <summary>
        /// Lowercasing makes "EN_US" and "en_us" the same uid. StringData is only told when the
        /// lowercased uid differs from the current one, so repeated calls with the same language do
        /// nothing.
        /// </summary>
        public void SetLanguage(string newLanguageUID)
        {
            if (!String.IsNullOrEmpty(newLanguageUID))
            {
                //this allows for us to send Asset filenames and have them work
                newLanguageUID = newLanguageUID.ToLower();
                if (newLanguageUID != currentLanguageUID)
                {
                    currentLanguageUID = newLanguageUID;
                    Service.Get<StringData>().SetLanguage(currentLanguageUID);
                }
            }
            else
            {
                // Null or empty input keeps the current language unchanged.
                Log.Info("Setlanguage was called with no language");
            }
        }
        /// <summary>
        /// Lazily picks a language on first use, so the result is only empty if SetLanguage is
        /// never reached.
        /// </summary>
        public string GetLanguage()
        {
            if (String.IsNullOrEmpty(currentLanguageUID))
            {
                InitLanguage();
            }
            return currentLanguageUID;
        }
        public void InitLanguage()
        {
            string defaultLanguage = "en_us";  //default to this languageUID
            // Gives the SystemLanguage enum name, for example "English", which is compared against
            // each item's SystemLanguage string.
            string sysLanguage = Application.systemLanguage.ToString();  //this returns the language of the device

            bool foundLanguage = false;
            
            if (!String.IsNullOrEmpty(sysLanguage))
            {
                // The first matching item wins; later items with the same system language are
                // ignored.
                foreach (var item in Service.Get<GameData>().GetItemsByType<Items.LocalizationItem>())
                {
                    if (sysLanguage == item.SystemLanguage)
                    {
                        foundLanguage = true;
                        defaultLanguage = item.Uid;
                        break;
                    }
                }
                if (!foundLanguage)
                {
                    Log.Warning("Could not find system language {0} in localization table, defaulting to {1}", sysLanguage, defaultLanguage);
                }
            }
            else
            {
                Log.Warning("System language was null, defaulting to {0}", defaultLanguage);
            }
            // The chosen uid still passes through SetLanguage, so an item uid with capitals is
            // stored lowercased.
            SetLanguage(defaultLanguage);
        }
        #endregion Language helper methods
        
        /// <summary>
        /// Sends the three settings using the same on/off encoding as Save. The callback runs only
        /// when the response status is 0; any other status logs an error and the callback is never
        /// invoked.
        /// </summary>
        public void SendSetSettingsCommand(Action serverCommandCompleteCallback)
        {
            string playerUid = Service.Get<GamePlayer>().PlayerId;
            
            JSONObject settings = new JSONObject();
            settings.Add("settings_sound", soundEnabled ? "on" : "off");
            settings.Add("settings_music", musicEnabled ? "on" : "off");
            settings.Add("settings_language", currentLanguageUID);
            var command = new PlayerClientSettingsSetCommand(settings, playerUid, response =>
            {
                if(response.Status == 0)
                {
                    if (serverCommandCompleteCallback != null)
                        serverCommandCompleteCallback();
                }
                else
                {
                    Log.Error("Server API - Failed to set Language, Music & Sound Settings");
                }
            });
            Service.Get<IServerAPI>().Sync(command);

            // The audio preferences are saved right after the command is handed to Sync, without
            // waiting on or checking the server response.
            Service.Get<Utils.AudioManager>().SaveSoundPreferences(musicEnabled, soundEnabled);
        }
    }
}
