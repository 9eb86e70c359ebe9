/*
 * Holds the game's runtime configuration: environment name, server and CDN settings, GCS
 * certificate, service account and bucket, app identity, feature flags and a keyed set of plugin
 * configurations. FromJson fills the fields from a JSONObject and passes the "plugins" object to
 * LoadPlugins, which builds each entry with a factory that must already be registered through
 * AddPluginConfigCreator. ToJson writes most of the same fields back. The factory registry is
 * static and shared by every GameConfig, while Plugins belongs to one instance; the static
 * Is*Environment properties read the instance registered with Service.
 */
using Princess.Utils.GUI;
using System;
using System.Collections.Generic;
using Boomlagoon.JSON;
using Princess.Game.Plugins.Facebook;
using Princess.Utils;
using Princess.Utils.Diagnostics;
using Princess.Utils.Json;
using UnityEngine;
using Princess.Utils.Plugins.Swrve;

namespace Princess.Game.Config
{
    public class GameConfig : IDebugGUI, IJsonSerializable
    {
        public string Environment;
        public string Codename;

        public string CdnRoot;

        public string ManifestURL;
        public string MappingFile;

        public bool HasLoaded;

        public bool UseConfigContentUrls;

        // The CDN Provider (Akamai only for now)
        public bool UseAkamai;

        public string GcsCertificate;
        public string GcsServiceAccount;
        public string GcsBucket;

        public string BundleId;
        public string GaeClientId;
        public string AppIcon;
        public string AppIconAndroid48;
        public bool DevelopmentBuild;
        public string ServerUrl;
        public bool UseANDI;
        public bool WriteLoggerToLocalFile;

        // Used to enable 'change language' button on the settings menu.
        public bool EnableLanguageSelection;

        public List<string> Patches;

        /// <summary>
        /// Static, so a factory registered through any GameConfig instance is seen by all of them
        /// and stays until ClearPlugins empties it. Keys are plugin names as they appear in the
        /// "plugins" JSON object, and each value constructs an empty PluginConfig subtype that
        /// LoadPlugins then fills.
        /// </summary>
        private static Dictionary<string, Func<PluginConfig>> PluginCreators = new Dictionary<string, Func<PluginConfig>>();

        // Maps a plugin Json name to a PluginConfig.  The config data
        // stored is based on the "name" field of the JSONObject
        // 
        // NOTE: This is a C# Dictionary so that GameConfig can grow
        // the set of Plugins supported without having to create the
        // full set of plugins all the time.  The keys however
        // are still the same
        public Dictionary<string, PluginConfig> Plugins = new Dictionary<string, PluginConfig>();

        public bool LoadLocalAssetsFirst;

        string IDebugGUI.DisplayName
        {
            get { return "Config"; }
        }

        /// <summary>
        /// The patch list goes in a nested box panel whose header shows the count, or 0 when
        /// Patches is null, followed by one indented label per patch.
        /// </summary>
        void IDebugGUI.DrawGUI()
        {
            DebugGUI.BeginPanel();

            DebugGUI.Field("Environment", Environment);
            DebugGUI.Field("Codename", Codename);
            DebugGUI.Field("ManifestURL", ManifestURL);
            DebugGUI.Field("MappingFile", MappingFile);
            DebugGUI.Field("GcsCertificate", GcsCertificate);
            DebugGUI.Field("GcsServiceAccount", GcsServiceAccount);
            DebugGUI.Field("GcsBucket", GcsBucket);
            DebugGUI.Field("BundleId", BundleId);
            DebugGUI.Field("AppIcon", AppIcon);
            DebugGUI.Field("AppIconAndroid48", AppIconAndroid48);
            DebugGUI.Field("ServerUrl", ServerUrl);
            DebugGUI.ToggleField("DevelopmentBuild", DevelopmentBuild);
            DebugGUI.ToggleField("UseFms", UseAkamai);

            DebugGUI.BeginBoxPanel();
            DebugGUI.Label(string.Format("Patches[{0}]", Patches != null ? Patches.Count : 0));
            if (Patches != null)
            {
                foreach (var patch in Patches)
                {
                    DebugGUI.Label("  " + patch);
                }
            }

            // The two EndPanel calls close the box panel and then the outer panel, matching the
            // two Begin calls.
            DebugGUI.EndPanel();
            DebugGUI.EndPanel();
        }

        /// <summary>
        /// Hashes a fixed built-in string by the same ASCII-then-Md5.hash path as the overload
        /// below.
        /// </summary>
        public static string Salt()
        {
            return Salt("1.9.3.231979");
        }

        /// <summary>
        /// ASCII encoding replaces characters outside ASCII with a fallback character, so different
        /// non-ASCII strings can produce the same hash.
        /// </summary>
        public static string Salt( string str )
        {
            return Md5.hash( System.Text.Encoding.ASCII.GetBytes( str ) );
        }

        /// <summary>
        /// Each environment property is false when Service has no GameConfig; otherwise it compares
        /// Environment by exact, case-sensitive match, so "Dev" or a null Environment gives false.
        /// </summary>
        static public bool IsDevEnvironment
        {
            get
            {
                return Service.Get<GameConfig>() != null && Service.Get<GameConfig>().Environment == "dev";
            }
        }

        static public bool IsQaEnvironment
        {
            get
            {
                return Service.Get<GameConfig>() != null && Service.Get<GameConfig>().Environment == "qa";
            }
        }

        static public bool IsQa2Environment
        {
            get
            {
                return Service.Get<GameConfig>() != null && Service.Get<GameConfig>().Environment == "qa2";
            }
        }

        static public bool IsStageEnvironment
        {
            get
            {
                return Service.Get<GameConfig>() != null && Service.Get<GameConfig>().Environment == "stage";
            }
        }

        static public bool IsProductionEnvironment
        {
            get
            {
                return Service.Get<GameConfig>() != null && Service.Get<GameConfig>().Environment == "prod";
            }
        }

        /// <summary>
        /// These defaults hold until FromJson runs: DevelopmentBuild and WriteLoggerToLocalFile
        /// start true, and the icons start as empty strings rather than null.
        /// </summary>
        public GameConfig()
        {
            HasLoaded = false;
            AppIcon = string.Empty;
            AppIconAndroid48 = string.Empty;
            DevelopmentBuild = true;
            UseANDI = false;
            WriteLoggerToLocalFile = true;
            UseConfigContentUrls = false;
        }

        /**
         * Adds a way to deserialize JSON into your own PluginConfig derivative.
         * The plugin names need to match the "tags" in the game_config.json for the
         * "plugins" object.
         */
        public void AddPluginConfigCreator<T>( string name ) where T: PluginConfig, new()
        {
            // Registration is first-wins: a second call with an already registered name returns
            // without replacing the factory, even when T differs.
            if ( PluginCreators.ContainsKey( name ) )
            {
                return;
            }

            PluginCreators.Add( name, delegate()
                                        {
                                            return new T();
                                        } );
        }

        #region Json methods

        /// <summary>
        /// Builds a new JSONObject with one camel-case key per field, then nests each plugin's own
        /// ToJson output under "plugins", keyed by plugin name.
        /// </summary>
        public JSONObject ToJson()
        {
            var json = new JSONObject();

            json["cdnRoot"] = CdnRoot;
            json["environment"] = Environment;
            json["codename"] = Codename;
            json["bundleId"] = BundleId;
            json["gaeClientId"] = GaeClientId;
            json["appIconAndroid48"] = AppIconAndroid48;
            json["developmentBuild"] = DevelopmentBuild;
            json["serverUrl"] = ServerUrl;
            json["useANDI"] = UseANDI;
            json["mappingFile"] = MappingFile;
            json["useAkamai"] = UseAkamai;
            json["gcsCertificate"] = GcsCertificate;
            json["gcsServiceAccount"] = GcsServiceAccount;
            json["gcsBucket"] = GcsBucket;
            json["useConfigContentUrls"] = UseConfigContentUrls;
            json["writeLoggerToLocalFile"] = WriteLoggerToLocalFile;
            json["enableLanguageSelection"] = EnableLanguageSelection;

            // Written only when non-empty, so a null or empty ManifestURL leaves the key absent
            // instead of storing an empty value.
            if ( !String.IsNullOrEmpty( ManifestURL ) )
            {
                json["manifestUrl"] = ManifestURL;
            }

            var plugins = new JSONObject();
            foreach ( var plugin in Plugins )
            {
                plugins[plugin.Key] = plugin.Value.ToJson();
            }

            json["plugins"] = plugins;

            return json;
        }

        /// <summary>
        /// Required keys are read with direct casts, while appIcon, appIconAndroid48 and the three
        /// gcs keys go through GetValue and fall back to an empty string. Plugins are added to the
        /// existing dictionary without clearing it, so a second FromJson on the same instance logs
        /// each repeated name as a duplicate and keeps the earlier config.
        /// </summary>
        public void FromJson( JSONObject json )
        {
            CdnRoot = (string)json["cdnRoot"];
            Environment = (string)json["environment"];
            Codename = (string)json["codename"];
            BundleId = (string)json["bundleId"];
            GaeClientId = (string)json["gaeClientId"];
            DevelopmentBuild = (bool)json["developmentBuild"];
            ServerUrl = (string)json["serverUrl"];
            UseANDI = (bool)json["useANDI"];
            UseConfigContentUrls = (bool)json["useConfigContentUrls"];
            WriteLoggerToLocalFile = (bool)json["writeLoggerToLocalFile"];
            EnableLanguageSelection = (bool)json["enableLanguageSelection"];

            ManifestURL = (string)json["manifestUrl"];
            AppIcon = string.Empty;
            // Each optional field is reset to empty before its lookup, so a value from an earlier
            // load cannot survive when the key is now missing.
            JSONValue jsonValue = json.GetValue("appIcon");
            if ( jsonValue != null )
            {
                AppIcon = jsonValue.Str;
            }
            AppIconAndroid48 = string.Empty;
            jsonValue = json.GetValue("appIconAndroid48");
            if ( jsonValue != null )
            {
                AppIconAndroid48 = jsonValue.Str;
            }

            // LoadPlugins treats a null plugins object as no plugins and returns at once.
            LoadPlugins( (JSONObject)json["plugins"] );

            MappingFile = (string)json["mappingFile"];
            UseAkamai = (bool)json["useAkamai"];

            GcsCertificate = string.Empty;
            jsonValue = json.GetValue("gcsCertificate");
            if ( jsonValue != null )
            {
                GcsCertificate = jsonValue.Str;
            }
            GcsServiceAccount = string.Empty;
            jsonValue = json.GetValue("gcsServiceAccount");
            if ( jsonValue != null )
            {
                GcsServiceAccount = jsonValue.Str;
            }
            GcsBucket = string.Empty;
            jsonValue = json.GetValue("gcsBucket");
            if ( jsonValue != null )
            {
                GcsBucket = jsonValue.Str;
            }
        }

        /**
         * Clear all PluginConfig data.  If overriding the Plugins in an integration test
         * you should always call this first so that any leftover plugin GOs are cleared out.
         */
        public void ClearPlugins()
        {
            // Clears the static factory registry for every GameConfig instance as well as this
            // instance's plugins. Factories must be registered again before the next FromJson, or
            // each plugin entry is skipped with an error.
            PluginCreators.Clear();
            Plugins.Clear();
        }

        // Looks for a plugin creator based on the json tag and then turns the JSONObject into a PluginConfig derivative.
        private void LoadPlugins( JSONObject plugins )
        {
            if ( plugins == null )
            {
                return;
            }

            foreach ( var plugin in plugins )
            {
                var name = plugin.Key;

                // A name already present keeps the config that was loaded first.
                if ( Plugins.ContainsKey( name ) == true )
                {
                    Log.Error( "Duplicate plugin: {0} in game config.", name );
                    continue;
                }

                Func<PluginConfig> creator = null;

                // TryGetValue leaves creator null for an unregistered name, so that plugin is
                // logged and skipped while the others still load.
                PluginCreators.TryGetValue( name, out creator );

                if ( creator == null )
                {
                    Log.Error( "Unable to find class creator for config plugin: {0}", name );
                    continue;
                }

                var pluginConfig = creator();
                // The plugin's FromJson runs before Add, so nothing is stored under the name if it
                // throws.
                pluginConfig.FromJson( (JSONObject)plugin.Value );
                Plugins.Add( name, pluginConfig );
            }
        }
    }
    #endregion
}
